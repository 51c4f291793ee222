/*
 * Records mono 44.1 kHz microphone input with NAudio and stores each recorded chunk as 16-bit
 * samples in a queue. In Update, whenever the AudioSource is idle, it takes the oldest chunk and
 * scales it into the range -volume to +volume. It then builds a clip from it and plays it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NAudio.Wave;

public class NAudioTest : MonoBehaviour {

	[SerializeField]
	private AudioSource source;
	[SerializeField]
	private float volume;

	private WaveIn NAudioRecording = null;
	private List<short[]> buffers = new List<short[]>();
	private bool first;
	private short minValue, maxValue;

	void Start() {
		first = true;
		NAudioRecording = new WaveIn();
		NAudioRecording.WaveFormat = new WaveFormat(44100, 1);
		NAudioRecording.DataAvailable += WaveSource_DataAvailable;
		NAudioRecording.RecordingStopped += WaveSource_RecordingStopped;
		NAudioRecording.StartRecording();
		minValue = short.MaxValue;
		maxValue = short.MinValue;
		minValue = short.MinValue;
		maxValue = short.MaxValue;
	}
	
	void OnDestroy() {
		NAudioRecording.StopRecording();
	}

	private void WaveSource_RecordingStopped(object sender, StoppedEventArgs e) {
		Debug.LogException(e.Exception);
	}

	private void WaveSource_DataAvailable(object sender, WaveInEventArgs e) {
		Debug.Log("NAudio: " + e.BytesRecorded);
		// Two bytes per 16-bit sample, so 882 bytes give 441 samples.
		var length = e.BytesRecorded / 2;
		var shortBuffer = new short[length];
		for (int i = 0; i < length; i++) {
			var buffer = BitConverter.ToInt16(e.Buffer, i * 2);
			if (buffer < minValue) {
				minValue = buffer;
			}
			if (buffer > maxValue) {
				maxValue = buffer;
			}
			shortBuffer[i] = buffer;
		}
		buffers.Add(shortBuffer);
	}

	void Update() {
		if (!source.isPlaying && buffers.Count > 0) {
			// Destroys the clip this component created last time. The first flag keeps it from
			// destroying a clip it didn't create.
			if (source.clip != null && !first) {
				Destroy(source.clip);
			}
			first = false;
			var buffer = buffers[0];
			buffers.RemoveAt(0);
			source.clip = AudioClip.Create("scaled", buffer.Length, 1, 44100, false);
			var realMin = float.MaxValue;
			var realMax = float.MinValue;
			var data = new float[buffer.Length];
			// With minValue -32768 and maxValue 32767, the divisor is 65535. A sample of 0 maps to
			// -volume + 32768 × 2 × volume / 65535, which is about 0.
			var svolume = 2 * volume / (maxValue - minValue);
			for (int i = 0; i < buffer.Length; i++) {
				var entry = -1 * volume + (buffer[i] - minValue) * svolume;
				data[i] = entry;
				if (entry < realMin) {
					realMin = entry;
				}
				if (entry > realMax) {
					realMax = entry;
				}
			}
			source.clip.SetData(data, 0);
			source.Play();
			Debug.LogFormat("Source [{0}-{1}] Data [{2}-{3}]", minValue, maxValue, realMin, realMax);
		}
	}
}

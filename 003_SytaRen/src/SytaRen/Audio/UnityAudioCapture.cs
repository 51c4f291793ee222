/*
 * Records microphone audio into one AudioClip, trying Unity's Microphone first and switching to
 * NAudio's WaveIn when starting Unity's recorder adds to the error count. StartRecording resets
 * state and picks the recorder. While startTime is set, Update copies Unity's looping clip into
 * float chunks, or reports NAudio failures and device loss. NAudio delivers 16-bit samples through
 * its DataAvailable event. StopRecording joins the collected chunks into finalClip, which
 * TryGetAudioClip returns, and each step leaves a timestamped entry that GetLog returns.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using SytaRen;
using SytaRen.Utilities.Extensions;
using System;

using NAudio;
using NAudio.Wave;
using SytaRen.Screen;
using Zenject;

namespace SytaRen.Audio
{
	[RequireComponent (typeof (AudioListener))]
	public class UnityAudioCapture : MonoBehaviour, IAudioCapture
	{

		/// <summary>
		/// Sample rate used by both recorders and by every clip built from their data.
		/// </summary>
		public static int MAX_FREQUENCY = 22050;
		/// <summary>
		/// Unity's looping clip holds twice this many seconds, and a chunk is copied once more than
		/// this many seconds of samples have built up. The write head therefore cannot lap unread
		/// data between copies.
		/// </summary>
		static readonly int CHUNK_LENGTH_SECONDS = 120;

		string device = null;
		AudioClip recordingClip = null;

		AudioClip finalClip = null;
		WaveIn NAudioRecording = null;
		Exception NAudioRecordingException = null;

		/// <summary>
		/// Non-null only while a recording is active. Update and StopRecording do nothing when it
		/// is null.
		/// </summary>
		DateTimeOffset? startTime = null;
		DateTimeOffset? endTime = null;
		List<Tuple<DateTime, string>> recordingEvents = null;

		string audioRecorder = "None";

		/// <summary>
		/// Read position in Unity's looping clip up to which samples have already been copied into
		/// buffers.
		/// </summary>
		int clipPosition = 0;
		List<float[]> buffers;
		List<short[]> nAudioBuffers;
		/// <summary>
		/// Peak absolute 16-bit sample value seen so far. StopRecording uses it to normalise the
		/// NAudio data.
		/// </summary>
		int nAudioVolume;
		int samplesTargetPerChunk;

		bool isAwake = false;
		int lastDeviceCount = 0;

        [Inject]
        private DRASATORRaygun DRASATORRaygun;

        [Inject]
        public IToast Toast { private get; set; }

		void Awake () {
			// StartRecording also calls this, so the lists exist even if recording starts before
			// Unity runs Awake. The flag keeps a second call from replacing them.
			if (!isAwake) {
				recordingEvents = new List<Tuple<DateTime, string>>();
				buffers = new List<float[]>(100);
				nAudioBuffers = new List<short[]>(100);
				isAwake = true;
			}
		}

		void OnDestroy() {
			if (NAudioRecording != null) {
				NAudioRecording.StopRecording();
				NAudioRecording = null;
			}
		}

		void Update() {
			if (startTime != null) {
				if (NAudioRecording != null) {
					// WaveSource_RecordingStopped only stores the exception. It is reported here
					// and the recording is abandoned, so StopRecording then does nothing.
					if (NAudioRecordingException != null) {
                        DRASATORRaygun.SendRaygun(NAudioRecordingException);

						NAudioRecordingException = null;
						Log("Microphone unplugged.");
						Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.lostmicrophone"), false);
						startTime = null;
						endTime = null;
						NAudioRecording.StopRecording();
						NAudioRecording = null;
					}
				} else {
					var deviceCount = Microphone.devices.Length;
					if (deviceCount > 0) {
						CopyMicrophoneBuffer(false);
					} else if (lastDeviceCount > 0) {
						Log("Microphone unplugged.");
						Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.lostmicrophone"), false);
						Microphone.End(device);
						startTime = null;
						endTime = null;
					}
					lastDeviceCount = deviceCount;
				}
			}
		}

		void CopyMicrophoneBuffer(bool lastCopy) {
			int curPos = Microphone.GetPosition(device);
			if (curPos != clipPosition) {
				// Handles wrap-around in the looping clip. With 5,292,000 samples (240 s at 22050
				// Hz), clipPosition 5,200,000 and curPos 100,000 give 5,292,000 − 5,200,000 +
				// 100,000 = 192,000. GetData reading past the clip's end continues from its start.
				var samples = (curPos > clipPosition ? curPos - clipPosition : recordingClip.samples - clipPosition + curPos);
				// The final copy takes whatever remains. Otherwise a copy is made only when more
				// than samplesTargetPerChunk samples are waiting.
				if (lastCopy || samples > samplesTargetPerChunk) {
					var buffer = new float[curPos > clipPosition ? curPos - clipPosition : recordingClip.samples - clipPosition + curPos];
					recordingClip.GetData(buffer, clipPosition);
					clipPosition = curPos;
					buffers.Add(buffer);
				}
			}
		}

		public string GetLog () {
			return recordingEvents.BuildString(t => string.Format("{0}: {1}", t.Item1.ToString(UnityDebug.TIME_FORMAT), t.Item2), "\n");
		}

		public void StartRecording () {
			Awake();
			finalClip = null;
			clipPosition = 0;
			buffers.Clear();
			nAudioBuffers.Clear();
			recordingEvents.Clear();

			lastDeviceCount = Microphone.devices.Length;
			if (lastDeviceCount > 0) {
				device = null; // OPTION: Use this line to use the system default

				int minFreq, maxFreq;
				Microphone.GetDeviceCaps(device, out minFreq, out maxFreq);

				// If Microphone.Start logs an error, the error count changes. That change is the
				// signal to destroy the Unity clip and record through NAudio instead.
				int exceptionCount = DRASATORRaygun.LogErrorCount;
				DRASATORRaygun.HideLogError = 2;
				recordingClip = Microphone.Start(device, true, CHUNK_LENGTH_SECONDS*2, MAX_FREQUENCY);
				DRASATORRaygun.HideLogError = 0;
				if (DRASATORRaygun.LogErrorCount != exceptionCount) {
					UnityEngine.Object.Destroy(recordingClip);
					Log ("NAudio Create!"); 
					audioRecorder = "NAudio";
					nAudioVolume = 0;
					NAudioRecording = new WaveIn ();
					NAudioRecording.WaveFormat = new WaveFormat (MAX_FREQUENCY, 1);//highest quality 44100 as a rate
					NAudioRecording.DataAvailable += WaveSource_DataAvailable;
					NAudioRecording.RecordingStopped += WaveSource_RecordingStopped;
					NAudioRecording.StartRecording ();
				} else {
					audioRecorder = "Unity";
					samplesTargetPerChunk = CHUNK_LENGTH_SECONDS * MAX_FREQUENCY;
					while (Microphone.GetPosition (device) < 1) { } // Wait until the recording has started.
				}
				startTime = DateTimeOffset.Now;
				Log(string.Format("Audio Recording Started (startTime={0}).", startTime));
			} else {
				Log("No microphone found.");
				Toast.Show(SmartLocalization.LanguageManager.Instance.GetTextValue("error.nomicrophone"), true);
			}
		}

		public string GetAudioRecorder () {
			return audioRecorder;
		}

		void WaveSource_RecordingStopped (object sender, StoppedEventArgs e) {
			Log("NAudio: " + e.Exception?.Message);
			NAudioRecordingException = e.Exception;
		}

		void WaveSource_DataAvailable (object sender, WaveInEventArgs e) {
			// Each 16-bit sample is two bytes, so 4,410 bytes give 2,205 samples. The samples are
			// read as consecutive Int16 values.
			int numSamples = e.BytesRecorded / 2;
			short[] buffer = new short[numSamples];
			for (int i = 0; i < numSamples; i++) {
				short val = BitConverter.ToInt16 (e.Buffer, i * 2);
				int absVal = Mathf.Abs(val);
				if (absVal > nAudioVolume) {
					nAudioVolume = absVal;
				}
				buffer [i] = val;
			}
			Log (string.Format("Audio Copied {0} samples into buffer {1}", e.BytesRecorded, nAudioBuffers.Count));
			nAudioBuffers.Add (buffer);
		}

		public void StopRecording () {
			if (startTime != null) {
				if (NAudioRecording != null) {
					NAudioRecording.StopRecording ();
					NAudioRecording = null;
					// Chunks are written back to back at increasing offsets, so finalClip holds
					// one continuous mono stream.
					int numSamples = nAudioBuffers.Sum(b => b.Length);
					if (numSamples > 0) {
						finalClip = AudioClip.Create ("Combined", numSamples, 1, MAX_FREQUENCY, false);

						float min = float.MaxValue;
						float max = float.MinValue;
						Log("NAudio Volume: " + nAudioVolume);
						// Scales the loudest sample to ±1. A peak of 16000 gives a scale of
						// 1/16000. A peak of 5000 is below 7000, so the scale is halved and the
						// output stays within ±0.5. A peak of zero keeps the scale at 1, which
						// avoids a division by zero.
						float scale = nAudioVolume > 0 ? 1.0f / nAudioVolume : 1.0f;
						if (nAudioVolume < 7000) {
							scale *= 0.5f; // Make audio quieter when only recording static.
						}
						int offset = 0;
						foreach (var buf in nAudioBuffers) {
							float[] flBuf = new float[buf.Length];
							for (int i = 0; i < buf.Length; i++) {
								float val = buf [i] * scale;
								flBuf [i] = val;
								if (val < min)
									min = val;
								if (val > max)
									max = val;
							}
							finalClip.SetData (flBuf, offset);
							offset += buf.Length;
						}
						Log (string.Format ("NAudio: [{0} - {1}], samples {2}", min, max, numSamples));
					} else {
						Log(string.Format("NAudio: {0}", numSamples));
					}
					startTime = null;
				} else {
					var samples = Microphone.GetPosition (device);
					// The buffer count is logged plus one to include the final copy made just
					// below.
					Log(string.Format("About to end Recording: cur_samples={0} recording={1} buffers={2}", samples, Microphone.IsRecording(device), buffers.Count + 1));

					// Forces the remaining samples out before Microphone.End stops the device.
					CopyMicrophoneBuffer(true);
					endTime = DateTimeOffset.Now;

					Microphone.End(device);

					device = null;

					int totalLength = buffers.Sum(b => b.Length);
					if (totalLength > 0) {
						// Uses the channel count and frequency of the recording clip, so the
						// joined clip plays at the rate it was captured. The source clip is
						// destroyed only when some data was copied.
						finalClip = AudioClip.Create("Combined", totalLength, recordingClip.channels, recordingClip.frequency, false);
						int j = 0;
						foreach (var buf in buffers) {
							finalClip.SetData(buf, j);
							j += buf.Length;
						}
						UnityEngine.Object.Destroy(recordingClip);
					}

					startTime = null;
				}
			}
		}

		public DateTimeOffset? GetStartTime () {
			return startTime;
		}

		public DateTimeOffset? GetEndTime () {
			return endTime;
		}

		public AudioClip TryGetAudioClip () {
			return finalClip;
		}

		/// <summary>
		/// Joins clips' interleaved sample data in list order and skips null entries. A single clip
		/// is returned as it is. Returns null for an empty or null list, or when there are no
		/// samples. The result takes recordingClip's channel count and frequency.
		/// </summary>
		AudioClip Combine(List<AudioClip> clips) {
			if (clips == null || clips.Count == 0)
				return null;

			if (clips.Count == 1) {
				// no need to do extra stuff, because there's only one clip
				return clips[0];
			}

			// sum up how many samples are needed
			int samples = 0;
			for (int i = 0; i < clips.Count; ++i) {
				if (clips[i] == null)
					continue;

				samples += clips[i].samples * clips[i].channels;
			}

			// put all clips in data buffer
			float[] combinedClipData = new float[samples];
			samples = 0;
			for (int i = 0; i < clips.Count; ++i) {
				if (clips[i] == null)
					continue;

				float[] tmp = new float[clips[i].samples * clips[i].channels];
				clips[i].GetData(tmp, 0);
				tmp.CopyTo(combinedClipData, samples);
				samples += tmp.Length;
			}

			// nothing to combine?
			if (samples == 0)
				return null;

			// create the combined audioclip
			AudioClip combinedClip = AudioClip.Create("Combined", samples, recordingClip.channels, recordingClip.frequency, false);
			combinedClip.SetData(combinedClipData, 0);

			Log(string.Format("Created combined AudioClip from {0} clips with a total length of {1} samples.", clips.Count, samples));

			return combinedClip;
		}

		/// <summary>
		/// Writes to the Unity console and also keeps a timestamped copy, which GetLog joins into
		/// one newline-separated text. StartRecording clears the kept copies.
		/// </summary>
		void Log (string str) {
			Debug.Log(str);
			recordingEvents.Add(new Tuple<DateTime, string>(DateTime.Now, str));
		}
	}
}

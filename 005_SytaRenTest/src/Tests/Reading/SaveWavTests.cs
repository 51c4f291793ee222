/*
 * Converts a two-frame stereo AudioClip to WAV bytes and reads them back with NAudio's
 * WaveFileReader, checking the format, the sizes and the 16-bit sample values.
 */
using System.IO;
using NAudio.Wave;
using SytaRen.Audio;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class SaveWavTests
    {
        [Fact]
        public void ClipBecomesAWavAReaderPlaysAs16BitSamples()
        {
            // Two stereo frames; 2 is out of range and is clipped.
            var samples = new[] { 0.5f, -1f, 2f, 0f };
            // Two frames per channel, two channels, 8000 Hz, not streamed.
            var clip = AudioClip.Create("mic", 2, 2, 8000, false);
            clip.SetData(samples, 0);

            var bytes = SaveWav.ToWavBytes(clip);

            Assert.Equal(SaveWav.ToWavBytes(samples, 8000, 2), bytes);
            // A 44-byte header plus 4 samples × 2 bytes.
            Assert.Equal(44 + 8, bytes.Length);
            using var reader = new WaveFileReader(new MemoryStream(bytes));
            Assert.Equal((8000, 2, 16, WaveFormatEncoding.Pcm), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Encoding));
            Assert.Equal((2L, 8L), (reader.SampleCount, reader.Length));
            var data = new byte[8];
            reader.Read(data, 0, 8);
            var read = new short[4];
            System.Buffer.BlockCopy(data, 0, read, 0, 8);
            // Full scale maps to ±32767, so -1 gives -32767 and the clipped 2 gives 32767; 0.5
            // gives 16384.
            Assert.Equal(new short[] { 16384, -32767, 32767, 0 }, read);
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace SytaRen.Audio
{
    /// <summary>
    /// Encodes audio samples as a WAV file: a 44-byte RIFF header followed by 16-bit PCM.
    /// </summary>
    public static class SaveWav
    {
        const int HeaderSize = 44;
        const int BitsPerSample = 16;

        /// <summary>
        /// Convert an AudioClip clip to a WAV file as a byte array. Reads the clip, so it must
        /// run on the main thread.
        /// </summary>
        public static byte[] ToWavBytes(UnityEngine.AudioClip clip)
        {
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            return ToWavBytes(samples, clip.frequency, clip.channels);
        }

        /// <summary>
        /// Convert samples in -1..1, interleaved by channel, to a WAV file as a byte array. Uses
        /// no engine calls, so it can run on a worker thread.
        /// </summary>
        public static byte[] ToWavBytes(float[] samples, int sampleRate, int channels)
        {
            int bytesPerSample = BitsPerSample / 8;
            int dataSize = samples.Length * bytesPerSample;

            using (var stream = new MemoryStream(HeaderSize + dataSize))
            using (var writer = new BinaryWriter(stream)) {
                // BinaryWriter writes little-endian, as RIFF requires.
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(HeaderSize - 8 + dataSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));

                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1); // PCM
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * bytesPerSample);
                writer.Write((short)(channels * bytesPerSample));
                writer.Write((short)BitsPerSample);

                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);

                foreach (float sample in samples) {
                    // Values outside -1..1 are clipped rather than wrapped around.
                    float clamped = Math.Max(-1f, Math.Min(1f, sample));
                    writer.Write((short)Math.Round(clamped * short.MaxValue));
                }

                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}

// Stands in for the Unity engine: AudioClip, sample data in memory (floats, channels interleaved),
// made by Create, by Resources from a .wav file, or by DownloadHandlerAudioClip from WAV bytes.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            this.channels = channels;
            this.frequency = frequency;
            m_Data = new float[lengthSamples * channels];
        }

        /// <summary>
        /// stream is ignored in this stub and the samples are always kept in memory; Unity's Create
        /// has overloads that take reader callbacks to stream the data instead.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("Length of created clip, channels and frequency must be larger than 0.");
            }
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        public int samples { get { return m_Data.Length / channels; } }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length { get { return (float)samples / frequency; } }

        /// <summary>Fills data from offsetSamples on; reading past the end wraps to the start, as in Unity.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_Data[(start + i) % m_Data.Length];
            }
            // This stub returns true for every clip, while Unity's GetData fails on clips whose
            // samples are compressed or streamed.
            return true;
        }

        /// <summary>Writes data from offsetSamples on; writing past the end wraps to the start, as in Unity.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                m_Data[(start + i) % m_Data.Length] = data[i];
            }
            return true;
        }

        /// <summary>Reads a RIFF/WAVE file (PCM 8/16/24/32 bit or 32-bit float); null if the bytes are not one.</summary>
        internal static AudioClip FromWav(string name, byte[] bytes)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    {
                        return null;
                    }
                    reader.ReadInt32();
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                    {
                        return null;
                    }
                    int format = 0, channelCount = 0, sampleRate = 0, bits = 0;
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        int size = reader.ReadInt32();
                        long next = reader.BaseStream.Position + size + (size & 1);
                        if (chunk == "fmt ")
                        {
                            format = reader.ReadInt16();
                            channelCount = reader.ReadInt16();
                            sampleRate = reader.ReadInt32();
                            reader.ReadInt32();
                            reader.ReadInt16();
                            bits = reader.ReadInt16();
                        }
                        else if (chunk == "data" && channelCount > 0)
                        {
                            int bytesPerSample = bits / 8;
                            int count = Math.Min(size, (int)(reader.BaseStream.Length - reader.BaseStream.Position)) / bytesPerSample;
                            float[] data = new float[count];
                            for (int i = 0; i < count; i++)
                            {
                                data[i] = ReadSample(reader, format, bits);
                            }
                            AudioClip clip = new AudioClip(name, Math.Max(1, count / channelCount), channelCount, sampleRate);
                            Array.Copy(data, clip.m_Data, data.Length);
                            return clip;
                        }
                        reader.BaseStream.Position = next;
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            return null;
        }

        private static float ReadSample(BinaryReader reader, int format, int bits)
        {
            if (format == 3 && bits == 32)
            {
                return reader.ReadSingle();
            }
            switch (bits)
            {
                case 8: return (reader.ReadByte() - 128) / 128f;
                case 16: return reader.ReadInt16() / 32768f;
                case 24:
                    int value = reader.ReadByte() | (reader.ReadByte() << 8) | ((sbyte)reader.ReadByte() << 16);
                    return value / 8388608f;
                default: return reader.ReadInt32() / 2147483648f;
            }
        }
    }
}

/*
 * Encodes audio as OGG Vorbis bytes in two ways. ToOggBytesNAudio turns a clip into 16-bit WAV
 * bytes and runs them through an NAudio format-conversion stream. ToOggBytes builds the Vorbis
 * stream itself with OggVorbisEncoder: it writes the three header packets, then reads the input as
 * 16-bit little-endian samples. It feeds each block of samples to the encoder and writes out each
 * finished Ogg page until the stream reports Finished.
 */
using System.IO;

namespace SytaRen.Audio
{
    /// <summary>
    /// Encodes audio clips and WAV data as OGG Vorbis.
    /// </summary>
    public class SaveOgg
    {
#pragma warning disable 0162
        /// <summary>
        /// This is the number of samples per read block, so each read takes 2048 bytes at 2 bytes
        /// per sample.
        /// </summary>
        const int SampleSize = 1024;

        public static byte[] ToOggBytesNAudio(UnityEngine.AudioClip clip)
        {
            int sampleRate = clip.frequency;
            int channels = clip.channels;
            int bitsPerSample = 16;

            var wavFormat = new NAudio.Wave.WaveFormat(sampleRate, bitsPerSample, channels);
            // The target format is Vorbis1 with the same rate and channels as the clip. Its
            // average rate is set to the 16-bit PCM byte rate, sampleRate × 2 × channels, and its
            // block alignment equals the channel count.
            var ogg = NAudio.Wave.WaveFormat.CreateCustomFormat(NAudio.Wave.WaveFormatEncoding.Vorbis1, sampleRate * channels, 1, sampleRate * 2 * channels, channels , 16);

            using (var srcMemStram = new MemoryStream(SaveWav.ToWavBytes(clip)))
            using (var reader = new NAudio.Wave.WaveFileReader(srcMemStram))
            using (var conversionStream = new NAudio.Wave.WaveFormatConversionStream(ogg, reader)) {
                using (var stream = new MemoryStream()) {
                    conversionStream.CopyTo(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Convert an AudioClip clip to an OGG file as a byte array.
        /// </summary>
        public static byte[] ToOggBytes(UnityEngine.AudioClip clip)
        {
            return ToOggBytes(SaveWav.ToWavBytes(clip), clip.frequency);
        }

        /// <summary>
        /// Convert a byte array of WAV format audio to OGG byte array.
        /// </summary>
        public static byte[] ToOggBytes(byte[] wavBytes, int sampleRate, float baseQuality = 0.6f)
        {
            StopWatch.Start("Ogg Encoder");
            using (var srcMemStram = new MemoryStream(wavBytes)) {
                using (var stream = new MemoryStream()) {
                    int channels = 2;

                    var info = OggVorbisEncoder.VorbisInfo.InitVariableBitRate(channels, sampleRate, baseQuality);

                    // A random serial number labels the logical Ogg stream that the pages belong
                    // to.
                    var serial = new System.Random().Next();
                    var oggStream = new OggVorbisEncoder.OggStream(serial);

                    var infoPacket = OggVorbisEncoder.HeaderPacketBuilder.BuildInfoPacket(info);
                    var commentsPacket = OggVorbisEncoder.HeaderPacketBuilder.BuildCommentsPacket(new OggVorbisEncoder.Comments());
                    var booksPacket = OggVorbisEncoder.HeaderPacketBuilder.BuildBooksPacket(info);
                    // The Vorbis headers must go in this order: identification, comments,
                    // codebooks.
                    oggStream.PacketIn(infoPacket);
                    oggStream.PacketIn(commentsPacket);
                    oggStream.PacketIn(booksPacket);

                    OggVorbisEncoder.OggPage page;

                    // Passing true forces the header packets out as full pages before any audio
                    // page is written.
                    while (oggStream.PageOut(out page, true)) {
                        stream.Write(page.Header, 0, page.Header.Length);
                        stream.Write(page.Body, 0, page.Body.Length);
                    }

                    var state = OggVorbisEncoder.ProcessingState.Create(info);
                    var buffer = new float[info.Channels][];
                    buffer[0] = new float[SampleSize];
                    buffer[1] = new float[SampleSize];

                    int bytesPerSample = 2;
                    byte[] readBuffer = new byte[SampleSize * bytesPerSample];

                    // The loop runs until the Ogg stream reports it is finished, which happens
                    // after end-of-stream has been signalled and its packets have been paged out.
                    while (!oggStream.Finished) {
                        int bytesRead = srcMemStram.Read(readBuffer, 0, readBuffer.Length);

                        if (bytesRead == 0) {
                            // An empty read marks the end of the input, and the encoder then
                            // flushes its last packets.
                            state.WriteEndOfStream();
                        }
                        else {
                            // An odd trailing byte is dropped by the integer division.
                            int sampleCount = bytesRead / bytesPerSample;
                            for (int i = 0; i < sampleCount; i++) {
                                // The low byte comes first. The cast to short restores the sign,
                                // and dividing by 32768 scales the value into [-1, 1). Example:
                                // bytes 0x00, 0x40 give 0x4000 = 16384, which becomes 0.5; bytes
                                // 0xFF, 0xFF give -1, which becomes about -0.00003.
                                float sample = (short)((readBuffer[i * bytesPerSample + 1] << 8) | (0xff & readBuffer[i * bytesPerSample])) / 32768.0f;

                                // The single decoded sample is copied to both channels.
                                buffer[0][i] = sample;
                                buffer[1][i] = sample;
                            }

                            state.WriteData(buffer, sampleCount);
                        }

                        OggVorbisEncoder.OggPacket packet;

                        while (!oggStream.Finished && state.PacketOut(out packet)) {
                            oggStream.PacketIn(packet);

                            // Passing false writes out only pages that are already full, so pages
                            // fill up normally between packets.
                            while (!oggStream.Finished && oggStream.PageOut(out page, false)) {
                                stream.Write(page.Header, 0, page.Header.Length);
                                stream.Write(page.Body, 0, page.Body.Length);
                            }
                        }
                    }

                    var result = stream.ToArray();
                    StopWatch.Stop();
                    return result;
                }
            }
        }

        /// <summary>
        /// Make sure data is in the right format.
        /// </summary>
        static void StripWavHeader(Stream stdin)
        {
            byte[] readBuffer = new byte[6];

            //strip RIFF header
            for (int i = 0; i < 30; i++) { //just in case it is/was incorrect
                if (stdin.Read(readBuffer, 0, 2) <= 0)
                    break;
                if (readBuffer[0] == 'd' && readBuffer[1] == 'a') {
                    stdin.Read(readBuffer, 0, 6);
                    break;
                }
            }
        }
#pragma warning restore 0162
    }
}

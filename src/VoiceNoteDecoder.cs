/*
 * Converts a recorded voice note stream of Opus frames into a mono 16 kHz 16-bit WAV file. The
 * stream opens with six 32-bit fields, and of these only the frame count and a Unix-seconds
 * timestamp are used. Each frame then follows as a 16-bit length and that many bytes. Decoded
 * samples are written after space left for the header, and the header is written last, once the
 * sample total is known.
 */
using System;
using System.IO;

using Concentus.Structs;

namespace pelmeDex
{
    class VoiceNoteDecoder
    {
        private static readonly uint SampleRate = 16000;
        private static readonly int FrameSize = 320;  // 20ms @ 16K Hz

        public static void DecodeToWav(Stream input, string filename, out DateTime timestamp, out TimeSpan duration)
        {
            var inputReader = new BinaryReader(input);

            using (var outputWriter = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                var magic = inputReader.ReadUInt32();
                var version = inputReader.ReadUInt32();
                var frameCount = inputReader.ReadUInt32();
                var timestampUnix = inputReader.ReadUInt32();
                var magic2 = inputReader.ReadUInt32();
                var version2 = inputReader.ReadUInt32();

                // DateTimeOffset.DateTime gives the UTC clock time with Kind Unspecified.
                timestamp = DateTimeOffset.FromUnixTimeSeconds(timestampUnix).DateTime;
                // The duration assumes full frames: for example, 150 frames × 320 / 16000 = 3 s.
                duration = TimeSpan.FromSeconds((double)frameCount * FrameSize / SampleRate);

                // Skips 44 bytes so the samples land after the header, which is filled in at the
                // end.
                outputWriter.Seek((int)WavHeader.Size, SeekOrigin.Begin);

                var decoder = new OpusDecoder((int)SampleRate, 1);

                var pcmSamples = 0u;

                // A stream that ends early makes the reader throw EndOfStreamException before the
                // header is written.
                while (frameCount-- > 0)
                {
                    var length = inputReader.ReadUInt16();
                    var opusFrame = inputReader.ReadBytes(length);

                    var pcmFrame = new short[FrameSize];

                    // Returns the number of samples actually decoded, at most FrameSize (320).
                    var pcmFrameSize = decoder.Decode(opusFrame, 0, opusFrame.Length, pcmFrame, 0, FrameSize, false);

                    // Only the decoded samples are written, so DataSize matches the bytes written.
                    for (var i = 0; i < pcmFrameSize; i++)
                    {
                        outputWriter.Write(pcmFrame[i]);
                    }

                    pcmSamples += (uint)pcmFrameSize;
                }

                outputWriter.Seek(0, SeekOrigin.Begin);

                var wavHeader = new WavHeader()
                {
                    SampleRate = SampleRate,
                    DataSize = (uint)(pcmSamples * sizeof(Int16))
                };

                outputWriter.Write(wavHeader.ToByteArray());
            }
        }

    }
}

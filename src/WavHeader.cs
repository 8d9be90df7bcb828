/*
 * Builds the 44-byte header of a mono 16-bit PCM WAV file: a RIFF chunk, the WAVE tag, a 16-byte
 * fmt chunk and a data chunk header sized by DataSize. DataSize must be set before calling
 * ToByteArray.
 */
using System.IO;

namespace pelmeDex
{
    class WavHeader
    {
        public uint SampleRate = 16000;

        public static readonly uint Size = 44;

        public uint DataSize;

        public byte[] ToByteArray()
        {
            var header = new byte[Size];

            using (var w = new BinaryWriter(new MemoryStream(header)))
            {
                // RIFF size counts everything after its own 8 bytes: 4 for WAVE, 24 for the fmt
                // chunk and 8 for the data header, which is 36 plus the sample bytes.
                WriteChunkHeader(w, "RIFF", DataSize + 36);

                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

                WriteFmtChunk(w);

                WriteChunkHeader(w, "data", DataSize);
            }

            return header;
        }

        private void WriteChunkHeader(BinaryWriter w, string tag, uint size)
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes(tag));
            // The uint is written little-endian in 4 bytes, which is the byte order WAV expects.
            w.Write(size);
        }

        private void WriteFmtChunk(BinaryWriter w)
        {
            WriteChunkHeader(w, "fmt ", 16);

            w.Write((ushort)0x0001); // uncompressed PCM
            w.Write((ushort)0x0001); // 1 channel
            w.Write(SampleRate);
            w.Write(SampleRate * 2);  //SampleRate * ChannelNumber * BitsPerSample/8
            w.Write((ushort)0x0002); // (channels * bits/8)
            w.Write((ushort)16); // 16 bit PCM
        }
    }
}

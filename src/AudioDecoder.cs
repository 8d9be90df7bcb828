/*
 * Copies raw bytes from the input stream into a new file after a header-sized gap, then seeks back
 * and fills that gap with a WAV header. The header carries a fixed sample rate and the number of
 * bytes copied.
 */
using System.IO;

namespace pelmeDex
{
    public static class AudioDecoder
    {
        static readonly uint SampleRate = 20480;

        public static void DecodeToWav(Stream input, string filename)
        {
            using (FileStream output = new FileStream(filename, FileMode.Create))
            {
                // The header is written last because its data size is only known once copying
                // ends.
                output.Seek(WavHeader.Size, SeekOrigin.Begin);

                var buffer = new byte[1024];
                int cnt;
                while ((cnt = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, cnt);
                }

                // For example, with 4000 bytes copied, the file length is 4000 plus the header
                // size, so dataSize is 4000.
                var dataSize = output.Length - WavHeader.Size;
                output.Seek(0, SeekOrigin.Begin);
                var wavHeader = new WavHeader { SampleRate = SampleRate, DataSize = (uint)dataSize };
                output.Write(wavHeader.ToByteArray(), 0, (int)WavHeader.Size);
            }
        }
    }
}

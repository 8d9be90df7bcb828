// Stand-in for alphaLIB.IO.CRC32, an outside library that is not available: the CRC-32 (IEEE)
// that the firmware updater checks images and pages with, handed on to System.IO.Hashing.
using System.IO.Hashing;

namespace alphaLIB.IO
{
    public class CRC32
    {
        private readonly Crc32 crc = new Crc32();

        public void Update(byte value)
        {
            crc.Append(new[] { value });
        }

        public void Update(byte[] data)
        {
            crc.Append(data);
        }

        public uint Get()
        {
            return crc.GetCurrentHashAsUInt32();
        }
    }
}

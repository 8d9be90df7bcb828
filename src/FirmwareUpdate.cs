/*
 * Sends firmware data and queries to a docked dosimeter through the shared manager's dock. An
 * image is read from a stream in 256-byte pages, and WritePage sends each page, accepting it only
 * when the dosimeter replies with a matching CRC32. GetVersionString reads one keyed value in a
 * single connected exchange.
 */
using alphaLIB.IO;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace pelmeDex
{
    public class FirmwareUpdate
    {
        protected DosimeterIdentifier dosimeter;

        public FirmwareUpdate(DosimeterIdentifier dosimeter)
        {
            this.dosimeter = dosimeter;
        }

        protected async Task<string> GetVersionString(string key)
        {
            var dock = DosimeterManager.Instance.Dock;
            return (string)await dock.ConnectAndPerform(dosimeter, token => {
                dock.WriteToDosimeter($"get {key}\r");
                // Splitting only at the first '=' keeps any later '=' in the value. A reply of
                // ver=1.2 to the key ver yields 1.2; a different key, or no '=', yields ?.
                var data = dock.ReadFromDosimeter().TrimEnd('\r').Split(new char[] { '=' }, 2);
                return data.Length == 2 && data[0] == key ? data[1] : "?";
            });
        }

        protected bool WriteImage(string command, Stream stream, int size, UpdateProgress progress)
        {
            int page = 0;
            int imageSize = size;
            while (imageSize > 0)
            {
                var pageData = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    // Pre-filling with 255 pads the final short page: with size 600, pages 0 and 1
                    // are full, and page 2 holds 88 image bytes followed by 168 bytes of 255.
                    pageData[i] = 255;
                }
                if (imageSize > 256)
                {
                    stream.Read(pageData, 0, 256);
                    imageSize -= 256;
                }
                else
                {
                    stream.Read(pageData, 0, imageSize);
                    imageSize = 0;
                }
                if (!WritePage(command, page, pageData))
                {
                    return false;
                }
                // Reported before page is incremented, so for size 600 the values are 0, about
                // 42.7 and about 85.3.
                progress.Percent = 100.0 * page * 256 / size;

                page++;
            }
            return true;
        }

        protected bool WritePage(string command, int page, byte[] data)
        {
            var dock = DosimeterManager.Instance.Dock;
            var crc32 = new CRC32();
            crc32.Update(data);
            // COBS output holds no zero bytes, so after the XOR with 13 no byte sent equals 13,
            // the code of the '\r' written after the data.
            var pageData = COBS.Stuff(data.ToList()).Select(b => (byte)(b ^ 13));
            dock.WriteToDosimeter($"{command} {page} ");
            dock.WriteToDosimeter(pageData.ToArray());
            dock.WriteToDosimeter("\r\n");
            var reply = dock.ReadFromDosimeter().TrimEnd('\r');
            if (!reply.StartsWith("crc="))
            {
                return false;
            }
            var crc = System.Convert.ToUInt32(reply.Substring(4), 16);
            return crc == crc32.Get();
        }
    }
}

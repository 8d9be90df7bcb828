/*
 * Updates a docked dosimeter's main firmware from an image stream. A four-byte tag and a CRC-32
 * trailer are checked first; then, inside one dock connection, the device is erased, sent the
 * image and told to start it. Apply reports through UpdateProgress, which goes from InProgress to
 * Failure or Success. The checks and the write share the stream's position, so each step seeks
 * before reading.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using alphaLIB.IO;

namespace pelmeDex
{
	public class MainFirmwareUpdate : FirmwareUpdate
	{
		private static readonly int HeaderSize = 4;
		private static readonly int CRCSize = 4;

		public MainFirmwareUpdate(DosimeterIdentifier dosimeter) : base(dosimeter)
		{
		}

		public async Task<string> GetVersion()
		{
			return await GetVersionString("version");
		}

		public async Task Apply(Stream stream, UpdateProgress progress)
		{
			progress.Status = UpdateStatus.InProgress;
			progress.Percent = 0;

			// Both checks run before connecting, so a rejected file leaves the device unerased.
			if (!CheckHeader(stream))
			{
				Console.WriteLine("Header check failed");
				progress.Status = UpdateStatus.Failure;

				return;
			}
			if (!CheckCRC(stream))
			{
				Console.WriteLine("CRC failed");
				progress.Status = UpdateStatus.Failure;

				return;
			}

			var dock = DosimeterManager.Instance.Dock;
			try
			{
				await dock.ConnectAndPerform(
					dosimeter,
					token =>
					{
						Console.WriteLine("Erasing");
						dock.WriteToDosimeter("fw erase\r");
						Thread.Sleep(500);
						var line = dock.ReadFromDosimeter().TrimEnd('\r');
						if (line != "erase=done")
						{
							Console.WriteLine("Erase failed ({0})", line);
							progress.Status = UpdateStatus.Failure;

							return null;
						}

						// CheckCRC left the position at the end. Sending restarts just after the
						// tag, and the CRC trailer is included in the length sent.
						stream.Seek(HeaderSize, SeekOrigin.Begin);
						Console.WriteLine("Writing image");
						if (!WriteImage("fw w", stream, (int)stream.Length - HeaderSize, progress))
						{
							progress.Status = UpdateStatus.Failure;

							return null;
						}
						Console.WriteLine("Trigger");
						dock.WriteToDosimeter($"fw trigger {stream.Length - HeaderSize}\r");
						// Waits ten seconds after the trigger before reporting success and the
						// device reset.
						Thread.Sleep(10000);

						progress.Status = UpdateStatus.Success;
						dock.OnDosimeterReset();

						return null;
					});
			}
			catch (Dock.ConnectFailedException)
			{
				Console.WriteLine("Connect failed");
				progress.Status = UpdateStatus.Failure;

				return;
			}
		}

		private bool CheckHeader(Stream stream)
		{
			if (stream.Length < HeaderSize)
			{
				return false;
			}

			stream.Seek(0, SeekOrigin.Begin);
			var header = new byte[HeaderSize];
			stream.Read(header, 0, header.Length);

			return (header[0] == 'S' && header[1] == 'K' && header[2] == 'C' && header[3] == 'N');
		}

		private bool CheckCRC(Stream stream)
		{
			if (stream.Length < HeaderSize + CRCSize)
			{
				return false;
			}

			stream.Seek(HeaderSize, SeekOrigin.Begin);

			CRC32 crc = new CRC32();
			long length = stream.Length - HeaderSize - CRCSize;

			while (length-- > 0)
			{
				crc.Update((byte)stream.ReadByte());
			}

			// For example, a 1,004-byte file hashes bytes 4 to 999, then reads bytes 1000 to 1003
			// as a little-endian uint to compare.
			return new BinaryReader(stream).ReadUInt32() == crc.Get();
		}
	}
}

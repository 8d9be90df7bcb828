/*
 * Runs a Bluetooth firmware update on a dosimeter through the shared dock, inside one
 * ConnectAndPerform session. The steps go in order: erase, check the erase reply, write the image
 * with the base class's WriteImage, send the update command with the image length, then poll the
 * status. The shared UpdateProgress reports the outcome: each failed step and a failed connect set
 * Failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace pelmeDex
{
    public class BleFirmwareUpdate : FirmwareUpdate
    {
        public BleFirmwareUpdate(DosimeterIdentifier dosimeter) : base(dosimeter)
        {
        }

        public async Task<string> GetVersion()
        {
            return await GetVersionString("bt_version");
        }

        public async Task Apply(Stream stream, UpdateProgress progress)
        {
            progress.Status = UpdateStatus.InProgress;
            progress.Percent = 0;

            var dock = DosimeterManager.Instance.Dock;

            try
            {
                // Each path in the callback returns null; the result is passed back only through
                // progress.Status.
                await dock.ConnectAndPerform(dosimeter, token =>
                {
                    dock.WriteToDosimeter("bt erase\r");
                    Thread.Sleep(500);

                    // Any reply other than "erase=done" stops the update before anything is
                    // written.
                    var result = dock.ReadFromDosimeter().TrimEnd('\r');
                    if (result != "erase=done")
                    {
                        Console.WriteLine("Erase failed ({0})", result);
                        progress.Status = UpdateStatus.Failure;
                        return null;
                    }

                    // Rewinding means the whole image is sent even if the stream was read before.
                    // The same length is then used for both the write and the update command.
                    stream.Seek(0, SeekOrigin.Begin);
                    if (!WriteImage("bt w", stream, (int)stream.Length, progress))
                    {
                        progress.Status = UpdateStatus.Failure;
                        return null;
                    }

                    dock.WriteToDosimeter(string.Format("bt update {0}\r", (int)stream.Length));

                    if (CheckForSuccessfulUpdate())
                    {
                        progress.Status = UpdateStatus.Success;
                    }
                    else
                    {
                        progress.Status = UpdateStatus.Failure;
                    }

                    return null;
                });
            }
            catch (Dock.ConnectFailedException)
            {
                // This catch makes a failed connection report Failure instead of throwing to the
                // caller.
                progress.Status = UpdateStatus.Failure;
            }
        }

        bool CheckForSuccessfulUpdate()
        {
            var dock = DosimeterManager.Instance.Dock;
            string result = dock.ReadFromDosimeter().TrimEnd('\r');

            // The status is polled every 100 ms while the reply is "status=updating". Any other
            // reply ends the loop, and only "status=success" counts as success.
            while (result == "status=updating")
            {
                Thread.Sleep(100);
                dock.WriteToDosimeter("bt status\r\n");
                result = dock.ReadFromDosimeter().TrimEnd('\r');
            }
            Console.WriteLine(result);
            return result == "status=success";
        }
    }
}

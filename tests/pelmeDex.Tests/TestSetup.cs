using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelmeDex.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// HistoryManager keeps runs under the local application-data folder, which is
        /// XDG_DATA_HOME on Linux: point it at a fresh temporary folder before anything uses it.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var folder = Path.Combine(Path.GetTempPath(), "pelmeDex.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        /// <summary>
        /// A 256-byte device page holding the given fields in order, little-endian, as
        /// HistoryManager reads them (byte, sbyte, ushort, uint, float or byte[]).
        /// </summary>
        public static byte[] Page(params object[] fields)
        {
            var page = new byte[256];
            var writer = new BinaryWriter(new MemoryStream(page));
            foreach (var field in fields)
            {
                writer.Write((dynamic)field);
            }
            return page;
        }

        public static uint Unix(DateTime time)
        {
            return (uint)new DateTimeOffset(time, TimeSpan.Zero).ToUnixTimeSeconds();
        }

        static int nextRun;

        /// <summary>
        /// A new run stored in history, with one virtual dosimeter per setting given.
        /// </summary>
        public static HistoryEntry NewEntry(DateTime start, TimeSpan runtime, params VirtualDosimeter[] settings)
        {
            var entry = new HistoryEntry
            {
                SerialNumber = "SN1",
                DeviceName = "Test",
                RunId = (uint)++nextRun,
                StartTime = start,
                StopTime = start + runtime,
                Runtime = runtime,
                VirtualDosimeters = new System.Collections.Generic.List<HistoryVirtualDosimeter>(),
            };
            foreach (var s in settings)
            {
                entry.VirtualDosimeters.Add(new HistoryVirtualDosimeter { Settings = s, Runtime = runtime });
            }
            HistoryManager.Instance.Add(entry);
            return entry;
        }

        public static VirtualDosimeter Osha()
        {
            return new VirtualDosimeter("OSHA - PEL", 'A', 'S', 90, 115, 5, 90, 0);
        }
    }
}

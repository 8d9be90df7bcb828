/*
 * Checks the dosimeter arithmetic, the COBS framing, offset-zone placement, log loading, settings
 * validation, virtual-dosimeter ordering and firmware image checks. Records are built by hand with
 * a helper that prices one minute at a fixed level, then combined or offset and compared with
 * hand-worked values. Zone and log tests store runs through the shared HistoryManager.Instance,
 * with NewEntry from TestSetup, which points storage at a fresh temporary folder and turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using alphaLIB.IO;
using Xunit;
using static pelmeDex.Tests.TestSetup;

namespace pelmeDex.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// CriterionTime is multiplied by 3600, so it is in hours: with 8 hours, a minute at the
        /// criterion level adds 60/28800 = 1/480 of the dose, and every Exchange decibels above it
        /// doubles that share.
        /// </summary>
        static VirtualDosimeterDetailRecordV2 Minute(VirtualDosimeter settings, double level)
        {
            // One minute at a constant level: its share of the criterion dose and its exposure.
            return new VirtualDosimeterDetailRecordV2
            {
                RawDose = 60 / (settings.CriterionTime * 3600) * Math.Pow(2, (level - settings.CriterionLevel) / settings.Exchange),
                RawExposure = settings.ReferenceSquared * Math.Pow(10, level / 10) * 60,
                Lmax = level,
                Lmin = level,
                Interval = 60,
                Dosimeter = settings,
            };
        }

        [Fact]
        public void CombiningEightHoursAt90dBUnderOshaGivesFullDose()
        {
            var osha = Osha();
            // 480 one-minute records make eight hours, so Interval sums to 28800 seconds and each
            // level stays at the constant 90.
            var run = VirtualDosimeterDetailRecordV2.Combine(Enumerable.Range(0, 480).Select(_ => Minute(osha, 90)).ToList(), osha);

            Assert.Equal(100, run.Dose, 6);
            Assert.Equal(90, run.TWA, 6);
            Assert.Equal(90, run.Lavg, 6);
            Assert.Equal(90, run.Leq, 6);
            Assert.Equal(90, run.Lepd, 6);
            // At 90 dB the expected exposure points are 100 times the square root of 10, about
            // 316.23.
            Assert.Equal(100 * Math.Pow(10, 0.5), run.ExposurePoints, 6);
            Assert.Equal(28800, run.Interval);

            // C-A is an energy quantity: the loud interval outweighs the quiet one.
            var quiet = Minute(osha, 60);
            quiet.CMinusA = 20;
            // Energy weights are 10^(100/10) = 1e10 for the loud minute and 1e6 for the quiet one,
            // whose C-A of 20 dB scales its weight by 100; 10·log10(1.01e10/1.0001e10) is about
            // 0.043 dB, nowhere near the quiet minute's 20.
            Assert.Equal(10 * Math.Log10((1e10 + 1e6 * 100) / (1e10 + 1e6)), VirtualDosimeterDetailRecordV2.Combine(new List<VirtualDosimeterDetailRecordV2> { Minute(osha, 100), quiet }, osha).CMinusA, 9);

            // A run that a zone excludes entirely combines to no records.
            var none = VirtualDosimeterDetailRecordV2.Combine(new List<VirtualDosimeterDetailRecordV2>(), osha);
            // With no records every sum is zero, so these values must come out finite rather than
            // NaN or infinite from a division by zero.
            Assert.All(new[] { none.Dose, none.TWA, none.Lavg, none.Leq, none.ProjectedDose, none.ProjectedTWA, none.ExposurePointsPerHour, none.CMinusA }, v => Assert.True(double.IsFinite(v)));
        }

        [Fact]
        public void OffsetRaisesEveryLevelByItsDecibels()
        {
            var osha = Osha();
            var minute = Minute(osha, 85);

            // Under a 5 dB exchange rate, 5 dB more doubles the dose, and the untouched minute's
            // Lmax shows that Offset returns a new record.
            var raised = minute.Offset(5);

            Assert.Equal(minute.Dose * 2, raised.Dose, 9);
            Assert.Equal(minute.TWA + 5, raised.TWA, 9);
            Assert.Equal(90, raised.Lavg, 9);
            Assert.Equal(90, raised.Leq, 9);
            Assert.Equal(90, raised.Lmax);
            Assert.Equal(85, minute.Lmax);
        }

        [Fact]
        public void CobsStuffingRemovesZerosAndUnstuffingRestoresThem()
        {
            var withZeros = new List<byte> { 0, 1, 0, 0, 2, 3 };
            // Each code byte counts itself plus the non-zero bytes before the next zero: 1 for the
            // leading zero, 2 for [1], 1 for the empty gap, 3 for [2,3].
            Assert.Equal(new byte[] { 1, 2, 1, 1, 3, 2, 3 }, COBS.Stuff(withZeros));
            Assert.Equal(withZeros, COBS.Unstuff(COBS.Stuff(withZeros)));

            // 254 non-zero bytes fill a block, so it gets code 255 with no implied zero, followed
            // by a code 1 for the empty final block.
            var run = Enumerable.Repeat((byte)7, 254).ToList();
            var stuffed = COBS.Stuff(run);
            Assert.Equal(new byte[] { 255 }.Concat(run).Append((byte)1), stuffed);
            Assert.Equal(run, COBS.Unstuff(stuffed));

            // An empty input still stuffs to a single code byte, and unstuffing that byte gives
            // nothing back.
            Assert.Equal(new byte[] { 1 }, COBS.Stuff(new List<byte>()));
            Assert.Empty(COBS.Unstuff(new List<byte> { 1 }));
        }

        [Fact]
        public void OffsetZonesAreClippedTrimmedAndKeptInOrder()
        {
            // The run lasts 100 seconds, which sets the upper clip for every zone added below.
            var entry = NewEntry(new DateTime(2024, 4, 1, 8, 0, 0), TimeSpan.FromSeconds(100), Osha());
            var mgr = HistoryManager.Instance;
            OffsetZone Zone(int start, int end) => new OffsetZone { Start = TimeSpan.FromSeconds(start), End = TimeSpan.FromSeconds(end), Offset = 1 };

            mgr.AddOffsetZone(entry, Zone(50, 150));   // clipped to the runtime
            mgr.AddOffsetZone(entry, Zone(-10, 20));   // clipped to the start
            mgr.AddOffsetZone(entry, Zone(40, 60));    // trimmed against the zone at 50
            mgr.AddOffsetZone(entry, Zone(10, 30));    // trimmed against the zone before it
            mgr.AddOffsetZone(entry, Zone(25, 90));    // encloses the zone at 40: dropped
            mgr.AddOffsetZone(entry, Zone(100, 120));  // starts at the end: dropped

            Assert.Equal(new[] { (0, 20), (20, 30), (40, 50), (50, 100) }, entry.OffsetZones.Select(z => (z.StartSeconds, z.EndSeconds)));
        }

        [Fact]
        public void LogLoadFailsForAMissingFolderOrAMalformedFile()
        {
            var entry = NewEntry(new DateTime(2024, 5, 1, 8, 0, 0), TimeSpan.FromMinutes(1), Osha());
            // The run's folder is taken from the directory of its voice-note path.
            var folder = Path.GetDirectoryName(HistoryManager.Instance.GetVoiceNotePath(entry));
            var log = new DosimeterLog();

            Assert.False(log.Load(Path.Combine(folder, "missing"), entry));
            // An existing folder with no log file loads successfully.
            Assert.True(log.Load(folder, entry));

            // Writing a short line into the log for virtual dosimeter 0 makes the same load fail.
            File.WriteAllText(Path.Combine(folder, "virtual dosimeter 0 log.csv"), "60,1,2,3,4\n");
            Assert.False(log.Load(folder, entry));
        }

        [Fact]
        public void SettingsReportValuesOutOfRange()
        {
            // The indexer returns an empty string for a valid property and a message otherwise; 0
            // is accepted for AutoRecordThreshold but 79 is not.
            var settings = new DosimeterSettings { AutoRecordThreshold = 0, AlertThreshold = 256, CULThreshold = 80, CULInterval = 9, ProjectedCriterionTime = 24 };
            Assert.Equal("", settings["AutoRecordThreshold"]);
            Assert.NotEqual("", settings["AlertThreshold"]);
            Assert.Equal("", settings["CULThreshold"]);
            Assert.NotEqual("", settings["CULInterval"]);
            Assert.Equal("", settings["ProjectedCriterionTime"]);
            settings.AutoRecordThreshold = 79;
            Assert.NotEqual("", settings["AutoRecordThreshold"]);

            var dosimeter = new VirtualDosimeter("x", 'A', 'S', 70, 141, 4, 79, 0);
            Assert.Equal("", dosimeter["Threshold"]);
            Assert.NotEqual("", dosimeter["UpperLimit"]);
            Assert.Equal("", dosimeter["Exchange"]);
            Assert.NotEqual("", dosimeter["CriterionLevel"]);
            dosimeter.Exchange = 6;
            Assert.NotEqual("", dosimeter["Exchange"]);
        }

        [Fact]
        public void ClearedVirtualDosimetersMoveToTheEnd()
        {
            var settings = new DosimeterSettings();
            foreach (var name in new[] { "a", "b", "c", "d" })
            {
                settings.VirtualDosimeters.Add(new VirtualDosimeter(name));
            }

            // Clearing a name moves that dosimeter to the end, and the others keep their relative
            // order.
            settings.VirtualDosimeters[1].Name = "";

            Assert.Equal(new[] { "a", "c", "d", "" }, settings.VirtualDosimeters.Select(v => v.Name));
        }

        [Fact]
        public async System.Threading.Tasks.Task FirmwareFileWithABadMagicOrChecksumFailsBeforeTheDock()
        {
            var body = new byte[] { 1, 2, 3, 4 };
            var crc = new CRC32();
            crc.Update(body);
            // An image is the four ASCII magic bytes, the body, and the CRC32 of the body alone in
            // native byte order.
            byte[] Image(string magic, uint checksum) => Encoding.ASCII.GetBytes(magic).Concat(body).Concat(BitConverter.GetBytes(checksum)).ToArray();
            var update = new MainFirmwareUpdate(new DosimeterIdentifier(0, "dosimeter", "SN1"));

            // Each image has exactly one fault: a changed magic with a correct checksum, or the
            // right magic with the checksum's lowest bit flipped.
            foreach (var image in new[] { Image("SKCX", crc.Get()), Image("SKCN", crc.Get() ^ 1) })
            {
                var progress = new UpdateProgress();
                await update.Apply(new MemoryStream(image), progress);
                Assert.Equal(UpdateStatus.Failure, progress.Status);
            }
        }
    }
}

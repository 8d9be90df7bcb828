/*
 * Drives HistoryManager.Instance the way a dock download does and checks what LoadLog,
 * BuildReport, CombineReports, the exports and a fresh Load give back. Log pages go through
 * StartLogDownload, AddLogPage and FinishLogDownload; note, audio and voice-note pages follow.
 * Page payloads are field lists whose raw numbers the assertions trace, such as tenths of a dB
 * loading as 95.0. Every test shares the one manager, so Load rereads stored runs from disk and
 * Find then returns a new object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Concentus;
using Concentus.Enums;
using Xunit;
using static pelmeDex.Tests.TestSetup;

namespace pelmeDex.Tests
{
    public class HistoryJobTests
    {
        readonly HistoryManager mgr = HistoryManager.Instance;
        /// <summary>
        /// A fixed start, so expected wall-clock times are built as Start plus seconds.
        /// </summary>
        static readonly DateTime Start = new DateTime(2024, 3, 1, 9, 0, 0);

        static byte[] Bands(int count)
        {
            // Produces count 16-bit values 600, 601 and so on, as BitConverter bytes. Read as
            // tenths they become 60.0, 60.1 and so on, as the band assertions expect. Bands(100)
            // is 200 bytes.
            return Enumerable.Range(0, count).SelectMany(j => BitConverter.GetBytes((ushort)(600 + j))).ToArray();
        }

        /// <summary>
        /// Downloads a two-minute run as the dock does: log pages of every kind (virtual dosimeter
        /// 0 in V2 form, 1 in V1 form), a note page, one audio recording and, last, voice-note pages.
        /// </summary>
        HistoryEntry DownloadFullRun(out int voiceFrames)
        {
            // Two sets of settings: the pages below send virtual dosimeter 0 in V2 form and
            // dosimeter 1 in V1 form.
            var entry = NewEntry(Start, TimeSpan.FromSeconds(120), Osha(), new VirtualDosimeter("ACGIH", 'A', 'S', 80, 115, 3, 85, 1));
            mgr.StartLogDownload();
            // Two detail records 60 s apart. Peaks 1200 and 1305 are tenths and load as 120.0 and
            // 130.5 dB.
            mgr.AddLogPage(entry, Page((byte)LogRecordType.Detail, 0u, 60u, (byte)60, (byte)2, (byte)0x1, (byte)0, (ushort)1200, (byte)0x6, (byte)128, (ushort)1305));
            // V2 records carry raw dose and exposure as floats, Lmax and Lmin in tenths (950
            // becomes 95.0) and C-A as a float (1.5).
            mgr.AddLogPage(entry, Page((byte)LogRecordType.VirtualDosimeterDetailV2, 0u, 60u, (byte)0, (byte)60, (byte)2,
                0.25f, 24f, (ushort)950, (ushort)700, 1.5f, 0.5f, 48f, (ushort)990, (ushort)720, 2.5f));
            // V1 records carry Lmax, the average and C-A all in tenths. 950, 880 and 15 load as
            // 95.0, 88.0 and 1.5, and the average goes to Leq.
            mgr.AddLogPage(entry, Page((byte)LogRecordType.VirtualDosimeterDetailV1, 0u, 60u, (byte)1, (byte)60, (byte)2,
                (ushort)950, (ushort)880, (ushort)15, (ushort)990, (ushort)900, (ushort)25));
            mgr.AddLogPage(entry, Page((byte)LogRecordType.Octave, 0u, 60u, (byte)60, (byte)1, Bands(10)));
            mgr.AddLogPage(entry, Page((byte)LogRecordType.ThirdOctave, 0u, 60u, (byte)60, (byte)1, Bands(30)));
            // A pause at 90 s and a resume at 390 s make a 300 s pause. The export test sees it as
            // a 300 s shift of later wall-clock times.
            mgr.AddLogPage(entry, Page((byte)LogRecordType.Event, 0u, (byte)2,
                (byte)EventType.Pause, Unix(Start.AddSeconds(90)), (byte)EventType.Resume, Unix(Start.AddSeconds(390))));
            // Battery 3700 loads as 3.7 and temperature is signed (-5). Pressure 1013 comes back
            // unchanged.
            mgr.AddLogPage(entry, Page((byte)LogRecordType.Battery, 0u, 60u, (byte)60, (byte)1, (ushort)3700, (sbyte)-5, (ushort)1013));
            mgr.FinishLogDownload();

            // A text note at 20 s, with its five-byte length ahead of the text.
            mgr.AddNotePage(entry, Page(0u, Unix(Start.AddSeconds(20)), (byte)5, Encoding.UTF8.GetBytes("hello")));

            // Pages = 2 matches the two AddAudioPage calls below.
            var audio = new AudioRecord { TimeStamp = Start.AddSeconds(100), Pages = 2 };
            entry.AudioRecords.Add(audio);
            mgr.AddAudioPage(entry, audio, Page(Bands(100)));
            mgr.AddAudioPage(entry, audio, Page(Bands(100)));

            // A voice note: six header words, then length-prefixed Opus frames of 20 ms at 16 kHz.
            var encoder = OpusCodecFactory.CreateEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            var voice = new MemoryStream();
            var writer = new BinaryWriter(voice);
            voiceFrames = 5;
            // The frame count sits in the third word and the note time in the fourth. The test
            // expects Start + 30 s back as VoiceNoteTimestamp.
            writer.Write(new uint[] { 0, 1, (uint)voiceFrames, Unix(Start.AddSeconds(30)), 0, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
            for (int f = 0; f < voiceFrames; f++)
            {
                // The index runs as f × 320 + i, so the phase carries on across frames and the
                // five frames form one continuous tone.
                var pcm = Enumerable.Range(0, 320).Select(i => (short)(8000 * Math.Sin((f * 320 + i) * 0.2))).ToArray();
                var frame = new byte[400];
                // 400 bytes is the most Encode may use. Only the returned length is written, after
                // its ushort prefix.
                int length = encoder.Encode(pcm, 320, frame, frame.Length);
                writer.Write((ushort)length);
                writer.Write(frame, 0, length);
            }
            // The last 256-byte chunk is shorter and is padded with zeros below, so every page
            // passed in is full length.
            var voicePages = voice.ToArray().Chunk(256).ToList();
            // The page count must be set before the pages arrive and must match the number passed
            // in.
            entry.VoiceNotePages = voicePages.Count;
            foreach (var page in voicePages)
            {
                mgr.AddVoiceNotePage(entry, page.Concat(new byte[256 - page.Length]).ToArray());
            }

            return entry;
        }

        [Fact]
        public void DownloadedRunLoadsBackEveryRecordAndItsRecordings()
        {
            var entry = DownloadFullRun(out int voiceFrames);
            var log = mgr.LoadLog(entry);

            Assert.True(log.IsComplete);
            Assert.Equal(new[] { 60.0, 120.0 }, log.DetailRecords.Select(r => r.ElapsedTime.TotalSeconds));
            // Status 0x1 and 0x6 come back as 1 and 6. The second record's motion byte 128 is
            // expected as motion 1 with Max G 2.0, the first's 0 as zeros.
            Assert.Equal(new[] { (1, 0, 120.0, 0.0), (6, 1, 130.5, 2.0) }, log.DetailRecords.Select(r => ((int)r.Status, (int)r.Motion, r.Peak, r.MaxG)));

            var v2 = log.VirtualDosimeterDetailRecords[0].Cast<VirtualDosimeterDetailRecordV2>().ToList();
            Assert.Equal(new[] { (0.25, 24.0, 95.0, 70.0, 1.5, 60), (0.5, 48.0, 99.0, 72.0, 2.5, 60) },
                v2.Select(r => (r.RawDose, r.RawExposure, r.Lmax, r.Lmin, r.CMinusA, r.Interval)));
            // Each V2 record is linked to its dosimeter's settings, which every derived level
            // reads.
            Assert.Equal(entry.VirtualDosimeters[0].Settings, v2[0].Dosimeter);

            var v1 = log.VirtualDosimeterDetailRecords[1].Cast<VirtualDosimeterDetailRecordV1>().ToList();
            // The V1 dosimeter's settings make its average a Leq. That flag must be set before the
            // record is loaded.
            Assert.All(v1, r => Assert.True(r.HasLeq && !r.HasLavg));
            Assert.Equal(new[] { (95.0, 88.0, 1.5), (99.0, 90.0, 2.5) }, v1.Select(r => (r.Lmax, r.Leq, r.CMinusA)));

            Assert.Equal(Enumerable.Range(0, 10).Select(j => (600 + j) / 10.0), log.OctaveRecords.Single().Bands);
            Assert.Equal(Enumerable.Range(0, 30).Select(j => (600 + j) / 10.0), log.ThirdOctaveRecords.Single().Bands);
            Assert.Equal(new[] { (EventType.Pause, Start.AddSeconds(90)), (EventType.Resume, Start.AddSeconds(390)) },
                log.EventRecords.Select(e => (e.Type, e.Timestamp)));
            var battery = log.BatteryRecords.Single();
            Assert.Equal((3.7, -5, 1013), (battery.Battery, battery.Temperature, battery.Pressure));

            // The decoded voice note is a 44-byte header plus 16-bit mono samples: 5 × 320 × 2 =
            // 3200 bytes, 3244 in all.
            Assert.Equal(44 + voiceFrames * 320 * 2, new FileInfo(mgr.GetVoiceNotePath(entry)).Length);
            Assert.Equal(Start.AddSeconds(30), entry.VoiceNoteTimestamp);
            // Rereading from disk shows the voice-note time and its 100 ms length (5 × 20 ms) were
            // stored, not only set in memory.
            mgr.Load();
            var stored = mgr.Find(entry.SerialNumber, entry.RunId);
            Assert.Equal((Start.AddSeconds(30), TimeSpan.FromMilliseconds(20 * voiceFrames)), (stored.VoiceNoteTimestamp, stored.VoiceNoteDuration));
            // Two audio pages at 256 bytes each after the 44-byte header: 556 bytes.
            Assert.Equal(44 + 2 * 256, new FileInfo(mgr.GetAudioPath(entry, Start.AddSeconds(100))).Length);
        }
    
        /// <summary>
        /// Downloads the detail and V2 pages of a run with one virtual dosimeter: count records
        /// of 60 s, each with the raw dose and exposure given and a peak of 100 dB.
        /// </summary>
        void DownloadLevels(HistoryEntry entry, int count, float rawDose, float rawExposure)
        {
            var detail = new List<object> { (byte)LogRecordType.Detail, 0u, 60u, (byte)60, (byte)count };
            var levels = new List<object> { (byte)LogRecordType.VirtualDosimeterDetailV2, 0u, 60u, (byte)0, (byte)60, (byte)count };
            for (int i = 0; i < count; i++)
            {
                // Each detail record has status 0, motion 0 and a peak of 1000 tenths, which is
                // 100 dB.
                detail.AddRange(new object[] { (byte)0, (byte)0, (ushort)1000 });
                // Lmax and Lmin are 900 tenths, 90 dB, and C-A is 0.
                levels.AddRange(new object[] { rawDose, rawExposure, (ushort)900, (ushort)900, 0f });
            }
            mgr.StartLogDownload();
            mgr.AddLogPage(entry, Page(detail.ToArray()));
            mgr.AddLogPage(entry, Page(levels.ToArray()));
            mgr.FinishLogDownload();
        }

        [Fact]
        public void SummaryListsTheRunsEventsInTimeOrder()
        {
            // The expected order: pre-cal at -5 min, start, note at 10, pause at 20, resume at 25,
            // voice note at 30, stop at 60 and post-cal at 65.
            var entry = NewEntry(Start, TimeSpan.FromHours(1), Osha());
            entry.PreCalValid = true;
            entry.PreCalTimestamp = Start.AddMinutes(-5);
            entry.PostCalValid = true;
            entry.PostCalTimestamp = Start.AddMinutes(65);
            // Both counts are set, so the voice note counts as fully downloaded and is listed.
            entry.VoiceNotePages = entry.VoiceNotePagesDownloaded = 1;
            entry.VoiceNoteTimestamp = Start.AddMinutes(30);
            mgr.AddNote(entry, new TextNote { Timestamp = Start.AddMinutes(10), Text = "note" });
            mgr.StartLogDownload();
            mgr.AddLogPage(entry, Page((byte)LogRecordType.Event, 0u, (byte)2,
                (byte)EventType.Pause, Unix(Start.AddMinutes(20)), (byte)EventType.Resume, Unix(Start.AddMinutes(25))));
            mgr.FinishLogDownload();

            var events = mgr.BuildReport(entry).Events;

            Assert.Equal(new[] { typeof(Report.PreCalEvent), typeof(Report.StartEvent), typeof(Report.TextNoteEvent), typeof(Report.PauseEvent),
                typeof(Report.ResumeEvent), typeof(Report.VoiceNoteEvent), typeof(Report.StopEvent), typeof(Report.PostCalEvent) },
                events.Select(e => e.GetType()));
            // The pause's elapsed time runs from the start. The resume carries the pause length,
            // 25 - 20 = 5 min.
            Assert.Equal(TimeSpan.FromMinutes(20), events.OfType<Report.PauseEvent>().Single().ElapsedTime);
            Assert.Equal(TimeSpan.FromMinutes(5), events.OfType<Report.ResumeEvent>().Single().Duration);
            Assert.Equal(TimeSpan.FromHours(1), events.OfType<Report.StopEvent>().Single().ElapsedTime);
        }

        [Fact]
        public void NotesAreAddedEditedAndDeletedWithoutOverwritingOlderOnes()
        {
            var entry = NewEntry(Start, TimeSpan.FromHours(1), Osha());
            mgr.AddNote(entry, new TextNote { Timestamp = Start.AddMinutes(1), Text = "first" });
            mgr.AddNote(entry, new TextNote { Timestamp = Start.AddMinutes(2), Text = "second" });
            var first = mgr.BuildReport(entry).Events.OfType<Report.TextNoteEvent>().First();
            first.Note = "edited";
            // The edit is made on the report event and written back through UpdateNote.
            mgr.UpdateNote(entry, first);

            // After a restart the run is read back from disk; its summary is built before a note
            // can be added.
            mgr.Load();
            entry = mgr.Find(entry.SerialNumber, entry.RunId);
            mgr.BuildReport(entry);
            // The third note must join the two stored ones, not replace one, so the list still
            // holds "edited" and "second".
            mgr.AddNote(entry, new TextNote { Timestamp = Start.AddMinutes(3), Text = "third" });
            var notes = mgr.BuildReport(entry).Events.OfType<Report.TextNoteEvent>().ToList();
            Assert.Equal(new[] { "edited", "second", "third" }, notes.Select(n => n.Note));

            // Deleting the middle note leaves the other two in order.
            mgr.DeleteNote(entry, notes[1]);
            Assert.Equal(new[] { "edited", "third" }, mgr.BuildReport(entry).Events.OfType<Report.TextNoteEvent>().Select(n => n.Note));
            Assert.True(entry.HasNotes);
            mgr.DeleteNote(entry, notes[0]);
            mgr.DeleteNote(entry, notes[2]);
            // HasNotes turns false only once the last note is gone.
            Assert.False(entry.HasNotes);
        }

        [Fact]
        public void ZonesChangeTheModifiedReadings()
        {
            // Ten minutes at 90 dB under OSHA settings: each minute takes 60/28800 of the dose.
            var entry = NewEntry(Start, TimeSpan.FromMinutes(10), Osha());
            // Each record holds 24 Pa²s over 60 s, a mean square of 0.4 Pa², which is 90 dB re 20
            // µPa.
            DownloadLevels(entry, 10, 60f / 28800, 24f);
            var log = mgr.LoadLog(entry);
            // This zone has no Offset set. The run time of 420 s asserted below leaves these first
            // 180 s out.
            mgr.AddOffsetZone(entry, new OffsetZone { Start = TimeSpan.Zero, End = TimeSpan.FromMinutes(3) });
            mgr.AddOffsetZone(entry, new OffsetZone { Start = TimeSpan.FromMinutes(3), End = TimeSpan.FromMinutes(10), Offset = 10 });

            // The result is read from entry.ModifiedVirtualDosimeters, not from the log.
            log.CalculateModifications(entry);

            var modified = entry.ModifiedVirtualDosimeters[0];
            Assert.Equal(420, modified.RuntimeSeconds);
            // Every level lands 10 dB above what was logged: 90 becomes 100 for the averages and
            // Lmax, and the 100 dB peak becomes 110.
            Assert.Equal(100, modified.Lavg, 3);
            Assert.Equal(100, modified.Leq, 3);
            Assert.Equal(100, modified.Lmax, 3);
            Assert.Equal(110, modified.Peak, 3);
        }

        [Fact]
        public void CombinedRunSpansAllRunsAndSumsTheirDoses()
        {
            var first = NewEntry(Start, TimeSpan.FromMinutes(2), Osha());
            first.PreCalValid = true;
            first.PreCalTimestamp = Start.AddMinutes(-5);
            // PostCalValid stays false here. The combined run takes its post-cal time from the
            // second run.
            first.PostCalTimestamp = Start.AddHours(5);
            DownloadLevels(first, 2, 0.25f, 24f);
            var second = NewEntry(Start.AddHours(2), TimeSpan.FromMinutes(3), Osha());
            second.PreCalValid = true;
            second.PreCalTimestamp = Start.AddHours(2).AddMinutes(-5);
            second.PostCalValid = true;
            second.PostCalTimestamp = Start.AddHours(2).AddMinutes(5);
            DownloadLevels(second, 3, 0.5f, 24f);

            // The reports are passed newest first, yet the combined history still starts with the
            // earlier run.
            var combined = mgr.CombineReports(new[] { mgr.BuildReport(second), mgr.BuildReport(first) }).History;

            Assert.Equal((first.StartTime, second.StopTime), (combined.StartTime, combined.StopTime));
            Assert.Equal((first.PreCalTimestamp, second.PostCalTimestamp), (combined.PreCalTimestamp, combined.PostCalTimestamp));
            // The doses add: 2 × 25 % + 3 × 50 % = 200 %.
            Assert.Equal(100 * (2 * 0.25 + 3 * 0.5), combined.VirtualDosimeters[0].Dose, 6);
            // Runtime sums the runs' 2 and 3 minutes, not the two hours between them.
            Assert.Equal(TimeSpan.FromMinutes(5), combined.Runtime);
        }

        [Fact]
        public void ExportedCsvFollowsTheHasFlagsAndShiftsTimesAfterAPause()
        {
            var entry = DownloadFullRun(out _);
            var log = mgr.LoadLog(entry);
            var file = Path.GetTempFileName();

            log.Export(entry.StartTime, 2, file);
            var lines = File.ReadAllLines(file);
            // That makes 24 columns: five detail columns, the 15 readings dosimeter 1 (V2) has
            // flags for, the three of dosimeter 2 (V1) and Max G. Dosimeter numbering starts at 1.
            Assert.Equal("\"Timestamp\",\"Run Time\",\"Overload\",\"Motion\",\"Peak\",\"TWA 1\",\"Dose 1\",\"Lavg 1\",\"Leq 1\",\"Exposure 1\",\"Lmax 1\","
                + "\"Lmin 1\",\"SEL 1\",\"pTWA 1\",\"pDose 1\",\"C-A 1\",\"Lepd 1\",\"Lex 1\",\"Exposure Points 1\",\"Exposure Points/hr 1\","
                + "\"Leq 2\",\"Lmax 2\",\"C-A 2\",\"Max G\"", lines[0]);
            Assert.StartsWith($"\"{Start.AddSeconds(60)}\",\"00:01:00\",\"1\"", lines[1]);
            // The 120 s record comes after the 300 s pause, so its wall-clock time is Start + 420
            // s while Run Time stays 00:02:00.
            Assert.StartsWith($"\"{Start.AddSeconds(120 + 300)}\",\"00:02:00\",\"0\"", lines[2]);
            Assert.All(lines, l => Assert.Equal(24, l.Split(',').Length));

            log.ExportOctaveBands(entry.StartTime, file);
            lines = File.ReadAllLines(file);
            Assert.Equal("\"Timestamp\",\"Runtime\",\"31.5 Hz\",\"63 Hz\",\"125 Hz\",\"250 Hz\",\"500 Hz\",\"1000 Hz\",\"2000 Hz\",\"4000 Hz\",\"8000 Hz\"", lines[0]);
            // Each data row has as many fields as the header.
            Assert.Equal(11, lines[1].Split(',').Length);
        }

        [Fact]
        public void DeletedRunLosesItsFolderAndEntry()
        {
            var entry = NewEntry(Start, TimeSpan.FromMinutes(2), Osha());
            // The run's folder, the one holding its voice note, already exists right after
            // NewEntry.
            var folder = Path.GetDirectoryName(mgr.GetVoiceNotePath(entry));
            Assert.True(Directory.Exists(folder));

            mgr.DeleteEntry(entry);

            Assert.False(Directory.Exists(folder));
            Assert.Null(mgr.Find(entry.SerialNumber, entry.RunId));
        }

        [Fact]
        public void StoredRunLoadsBackWithItsRuntimeAndZones()
        {
            // A fractional runtime, to show that the half second survives storage.
            var entry = NewEntry(Start, TimeSpan.FromSeconds(5400.5), Osha());
            mgr.AddOffsetZone(entry, new OffsetZone { Start = TimeSpan.FromMinutes(10), End = TimeSpan.FromMinutes(20), Offset = -3 });

            mgr.Load();

            var loaded = mgr.Find(entry.SerialNumber, entry.RunId);
            Assert.NotSame(entry, loaded);
            Assert.Equal(TimeSpan.FromSeconds(5400.5), loaded.Runtime);
            Assert.Equal(entry.VirtualDosimeters[0].Settings, loaded.VirtualDosimeters[0].Settings);
            var zone = loaded.OffsetZones.Single();
            // Zone bounds read back in seconds: 10 and 20 min become 600 and 1200.
            Assert.Equal((600, 1200, -3.0), (zone.StartSeconds, zone.EndSeconds, zone.Offset));
        }
}
}

/*
 * Holds one recording's log in memory as lists of records, one list per kind, and moves them
 * between a folder of CSV files and those lists. Load clears every list and then reads each file,
 * so a missing file just leaves its list empty. Element i of DetailRecords and element i of each
 * virtual dosimeter list describe the same interval: IsComplete checks this, and Export and
 * BuildModifiedRecords rely on it. CalculateModifications applies an entry's offset zones through
 * BuildModifiedRecords and folds the kept records into summary values. Export timestamps come from
 * BuildTimestamps, which reads pause and resume pairs from EventRecords, so events must be loaded
 * before exporting.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace pelmeDex {

    public class DosimeterLog {

        // The log supports multiple virtual dosimeters - however, each has the same detail
        // record interval.
        //
        // The number of elements in detail records is the same as the length of the log (seconds).
        // Each virtual dosimeter receives the same list of detail records.
        // We want to be able to determine if the log supports zone files (allow changes by individual virtual
        // dosimeters).
        // Version 1 of the log supported a single virtual dosimeter (no zone files).
        // The virtual dosimeter list may have a count of zero for some operations, which would mean
        // that the log as-loaded does not support zone files.
        // If a virtual dosimeter has a count for version two and the list has more than one element,
        // then the log does support zone files.
        //
        public bool SupportsZones {
            // True only when the log is complete, the first virtual dosimeter has more than one
            // record, and its first record was read from the seven-field (V2) format. Only index 0
            // is inspected; the other dosimeters are assumed to match it.
            get {
                return IsComplete && VirtualDosimeterDetailRecords[0].Count > 1 && VirtualDosimeterDetailRecords[0][0] is VirtualDosimeterDetailRecordV2;
            }
        }

        public bool IsComplete {
            get {
                // With fewer than two detail records the log counts as incomplete, whatever the
                // dosimeter lists hold.
                if (DetailRecords.Count < 2) return false;
                for (int i = 0; i < VirtualDosimeterDetailRecords.Length; i++) {
                    // Empty lists are skipped, because Load only fills the dosimeters the entry
                    // has. Example: three lists of 100 records, a fourth empty list and 100 detail
                    // records gives true; one list of 99 gives false.
                    if (VirtualDosimeterDetailRecords[i].Count == 0) continue;
                    if (VirtualDosimeterDetailRecords[i].Count != DetailRecords.Count) return false;
                }
                return true;
            }
        }

        public List<OctaveRecord> OctaveRecords { get; set; } = new List<OctaveRecord>();
        public List<ThirdOctaveRecord> ThirdOctaveRecords { get; set; } = new List<ThirdOctaveRecord>();
        /// <summary>
        /// The array size comes from MaxVirtualDosimeters, but the initializer lists four elements.
        /// C# requires the two counts to match, so changing the constant also means changing the
        /// number of lists here.
        /// </summary>
        public List<IVirtualDosimeterRecord>[] VirtualDosimeterDetailRecords { get; set; } = new List<IVirtualDosimeterRecord>[DosimeterSettings.MaxVirtualDosimeters] { new List<IVirtualDosimeterRecord>(), new List<IVirtualDosimeterRecord>(), new List<IVirtualDosimeterRecord>(), new List<IVirtualDosimeterRecord>() };
        public List<DetailRecord> DetailRecords { get; set; } = new List<DetailRecord>();
        public List<BatteryRecord> BatteryRecords { get; set; } = new List<BatteryRecord>();
        public List<EventRecord> EventRecords { get; set; } = new List<EventRecord>();
        /// <summary>
        /// Holds 27 third-octave centre frequencies from 25 Hz to 10 kHz. The octave export takes
        /// every third entry from index 1, which gives 31.5, 63, 125, 250, 500, 1000, 2000, 4000
        /// and 8000 Hz.
        /// </summary>
        private readonly List<double> third_octave_band_midpoints = new List<double> { 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000 };

        /// <summary>
        /// Lists are emptied in place rather than replaced, so any reference to them held elsewhere
        /// sees the cleared contents.
        /// </summary>
        public void Clear() {
            OctaveRecords.Clear();
            ThirdOctaveRecords.Clear();
            foreach (List<IVirtualDosimeterRecord> list in VirtualDosimeterDetailRecords) list.Clear();
            DetailRecords.Clear();
            EventRecords.Clear();
            BatteryRecords.Clear();
        }

        /// <summary>
        /// Walks one dosimeter's records alongside the detail records at the same index, and makes
        /// one forward pass over the entry's offset zones. Zones must be in ascending time order,
        /// or later zones are never reached. Records in a normal zone become offset copies, records
        /// in an exclusion zone are dropped, and all others are kept. Each kept record raises peak
        /// to the maximum detail peak seen, and adds its Interval to upperLimit when its level is
        /// above the limit. Every record is cast to V2, so this needs a log in the seven-field
        /// format.
        /// </summary>
        public List<VirtualDosimeterDetailRecordV2> BuildModifiedRecords(HistoryEntry entry, int virtualDosimeter, ref double peak, ref int upperLimit) {
            List<VirtualDosimeterDetailRecordV2> records = new List<VirtualDosimeterDetailRecordV2>();

            // We need to blend and/or delete records based on overlapping zones of various types.
            IEnumerator<OffsetZone> en = entry.OffsetZones.GetEnumerator();
            en.MoveNext();
            OffsetZone currentZone = en.Current;

            for (int i = 0; i < VirtualDosimeterDetailRecords[virtualDosimeter].Count; i++) {
                VirtualDosimeterDetailRecordV2 record = (VirtualDosimeterDetailRecordV2)VirtualDosimeterDetailRecords[virtualDosimeter][i];
                DetailRecord dr = DetailRecords[i];

                // Does the current record's end time exceed the current zone?
                while (currentZone != null && currentZone.End < record.ElapsedTime) {
                    currentZone = en.MoveNext() ? en.Current : null;
                }
                if (currentZone != null && currentZone.Start < record.ElapsedTime) {
                    // Current record is withing the current insertion zone.
                    if (!currentZone.IsExclusionZone) {
                        // The zone's offset shifts both the record's levels and the detail peak.
                        // The upper-limit test still uses the limit from the entry's original
                        // dosimeter settings.
                        records.Add(record.Offset(currentZone.Offset));

                        if (dr.Peak + currentZone.Offset > peak) peak = dr.Peak + currentZone.Offset;
                        if (record.Lavg + currentZone.Offset > entry.VirtualDosimeters[virtualDosimeter].Settings.UpperLimit) upperLimit += record.Interval;
                    }
                }
                else {
                    records.Add(record);

                    if (dr.Peak > peak) peak = dr.Peak;
                    if (record.Lavg > entry.VirtualDosimeters[virtualDosimeter].Settings.UpperLimit) upperLimit += record.Interval;
                }
            }

            return records;
        }

        /// <summary>
        /// Fills ModifiedVirtualDosimeters with copies first, so an entry with no zones reports its
        /// original values. With zones, each dosimeter's kept records are merged by Combine, and
        /// the summary fields are copied from the result.
        /// </summary>
        public void CalculateModifications(HistoryEntry entry) {
            entry.ModifiedVirtualDosimeters.Clear();
            foreach (HistoryVirtualDosimeter vd in entry.VirtualDosimeters) {
                entry.ModifiedVirtualDosimeters.Add(vd.Copy());
            }

            if (entry.OffsetZones.Count > 0) {
                for (int i = 0; i < entry.VirtualDosimeters.Count; i++) {
                    // Peak starts at 0, so if every record is excluded the modified peak is 0.
                    double peak = 0;
                    int upperLimit = 0;

                    // Index i in entry.VirtualDosimeters must match index i in
                    // VirtualDosimeterDetailRecords, so the log must already be loaded for this
                    // entry.
                    VirtualDosimeterDetailRecordV2 r = VirtualDosimeterDetailRecordV2.Combine(BuildModifiedRecords(entry, i, ref peak, ref upperLimit), entry.VirtualDosimeters[i].Settings);

                    HistoryVirtualDosimeter dest = entry.ModifiedVirtualDosimeters[i];
                    dest.TWA = r.TWA;
                    dest.Dose = r.Dose;
                    dest.Lavg = r.Lavg;
                    dest.Leq = r.Leq;
                    dest.Exposure = r.Exposure;
                    dest.Lmin = r.Lmin;
                    dest.Lmax = r.Lmax;
                    dest.Peak = peak;
                    dest.UpperLimitSeconds = upperLimit;
                    dest.SEL = r.SEL;
                    dest.ProjectedTWA = r.ProjectedTWA;
                    dest.ProjectedDose = r.ProjectedDose;
                    dest.CMinusA = r.CMinusA;
                    dest.LEPd = r.Lepd;
                    dest.LEx = r.Lex;
                    dest.ExposurePoints = r.ExposurePoints;
                    dest.ExposurePointsPerHour = r.ExposurePointsPerHour;
                    // Runtime is the combined record's interval, so excluded records shorten the
                    // modified runtime.
                    dest.RuntimeSeconds = r.Interval;
                }
            }
            // Raised on every call, including when there are no zones, so listeners refresh after
            // the copy step too.
            entry.OnPropertyChanged("ModifiedRuntime");
        }

        public void Export(DateTime startTime, int virtualDosimeterCount, string filename) {
            for (int i = 0; i < virtualDosimeterCount; i++) {
                // Bails out before creating the file, so an incomplete or empty log leaves any
                // existing export untouched. virtualDosimeterCount must not exceed 4.
                if (VirtualDosimeterDetailRecords[i].Count != DetailRecords.Count || DetailRecords.Count == 0) {
                    Console.WriteLine("Incomplete or invalid log");
                    return;
                }
            }

            // Timestamps are built from the detail records, and the rows below pair them by the
            // same index.
            List<DateTime> timestamps = BuildTimestamps(startTime, DetailRecords);

            using (StreamWriter file = new StreamWriter(filename, false)) {
                List<string> fields = new List<string>();
                fields.Add("Timestamp");
                fields.Add("Run Time");
                fields.Add("Overload");
                fields.Add("Motion");
                fields.Add("Peak");
                for (int i = 0; i < virtualDosimeterCount; i++) {
                    // Header columns come from the first record's Has flags, while each row uses
                    // its own record's flags. Columns line up only when every record of a
                    // dosimeter has the same flags.
                    if (VirtualDosimeterDetailRecords[i][0].HasTWA) fields.Add(string.Format("TWA {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasDose) fields.Add(string.Format("Dose {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLavg) fields.Add(string.Format("Lavg {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLeq) fields.Add(string.Format("Leq {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasExposure) fields.Add(string.Format("Exposure {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLmax) fields.Add(string.Format("Lmax {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLmin) fields.Add(string.Format("Lmin {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasSEL) fields.Add(string.Format("SEL {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasProjectedTWA) fields.Add(string.Format("pTWA {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasProjectedDose) fields.Add(string.Format("pDose {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasCMinusA) fields.Add(string.Format("C-A {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLepd) fields.Add(string.Format("Lepd {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasLex) fields.Add(string.Format("Lex {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasExposurePoints) fields.Add(string.Format("Exposure Points {0}", i + 1));
                    if (VirtualDosimeterDetailRecords[i][0].HasExposurePointsPerHour) fields.Add(string.Format("Exposure Points/hr {0}", i + 1));

                }
                fields.Add("Max G");
                // Each field is wrapped in double quotes, and the fields are joined with commas
                // into one CSV line.
                file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));

                for (int i = 0; i < DetailRecords.Count; i++) {
                    fields.Clear();
                    fields.Add(timestamps[i].ToString());
                    fields.Add(DetailRecords[i].ElapsedTime.ToString(@"hh\:mm\:ss"));
                    // Only bit 0 of Status is exported, written as the Overload column.
                    fields.Add((DetailRecords[i].Status & 0x01) != 0 ? "1" : "0");
                    fields.Add(DetailRecords[i].Motion.ToString());
                    fields.Add(DetailRecords[i].Peak.ToString("0.0"));
                    for (int j = 0; j < virtualDosimeterCount; j++) {
                        List<IVirtualDosimeterRecord> lst = VirtualDosimeterDetailRecords[j];
                        if (lst[i].HasTWA) fields.Add(lst[i].TWA.ToString("0.0"));
                        if (lst[i].HasDose) fields.Add(lst[i].Dose.ToString());
                        if (lst[i].HasLavg) fields.Add(lst[i].Lavg.ToString("0.0"));
                        if (lst[i].HasLeq) fields.Add(lst[i].Leq.ToString("0.0"));
                        if (lst[i].HasExposure) fields.Add(lst[i].Exposure.ToString());
                        if (lst[i].HasLmax) fields.Add(lst[i].Lmax.ToString("0.0"));
                        if (lst[i].HasLmin) fields.Add(lst[i].Lmin.ToString("0.0"));
                        if (lst[i].HasSEL) fields.Add(lst[i].SEL.ToString("0.0"));
                        if (lst[i].HasProjectedTWA) fields.Add(lst[i].ProjectedTWA.ToString("0.0"));
                        if (lst[i].HasProjectedDose) fields.Add(lst[i].ProjectedDose.ToString("0.0"));
                        if (lst[i].HasCMinusA) fields.Add(lst[i].CMinusA.ToString("0.0"));
                        if (lst[i].HasLepd) fields.Add(lst[i].Lepd.ToString("0.0"));
                        if (lst[i].HasLex) fields.Add(lst[i].Lex.ToString("0.0"));
                        if (lst[i].HasExposurePoints) fields.Add(lst[i].ExposurePoints.ToString("0.0"));
                        if (lst[i].HasExposurePointsPerHour) fields.Add(lst[i].ExposurePointsPerHour.ToString("0.0"));
                    }
                    fields.Add(DetailRecords[i].MaxG.ToString());
                    file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));
                }
            }
        }

        /// <summary>
        /// Octave data is exported if there is any; third-octave data is used only when there are
        /// no octave records. When both lists are empty the file is still created, and left empty.
        /// </summary>
        public void ExportOctaveBands(DateTime startTime, string filename) {
            using (StreamWriter file = new StreamWriter(filename, false)) {
                List<string> fields = new List<string>();

                if (OctaveRecords.Count > 0) {
                    fields.Add("Timestamp");
                    fields.Add("Runtime");
                    for (int i = 0; i < third_octave_band_midpoints.Count / 3; i++) {
                        fields.Add(third_octave_band_midpoints[i * 3 + 1].ToString() + " Hz");
                    }
                    file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));

                    List<DateTime> timestamps = BuildTimestamps(startTime, OctaveRecords);
                    for (int i = 0; i < OctaveRecords.Count; i++) {
                        fields.Clear();
                        fields.Add(timestamps[i].ToString());
                        fields.Add(OctaveRecords[i].ElapsedTime.ToString(@"hh\:mm\:ss"));
                        // Writes every band value except the last, one value under each of the
                        // nine octave header columns.
                        for (int j = 0; j < OctaveRecords[i].Bands.Length - 1; j++) {
                            fields.Add(OctaveRecords[i].Bands[j].ToString("0.0"));
                        }
                        file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));
                    }
                }
                else if (ThirdOctaveRecords.Count > 0) {
                    fields.Add("Timestamp");
                    fields.Add("Runtime");
                    for (int i = 0; i < third_octave_band_midpoints.Count; i++) {
                        fields.Add(third_octave_band_midpoints[i].ToString() + " Hz");
                    }
                    file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));

                    List<DateTime> timestamps = BuildTimestamps(startTime, ThirdOctaveRecords);
                    for (int i = 0; i < ThirdOctaveRecords.Count; i++) {
                        fields.Clear();
                        fields.Add(timestamps[i].ToString());
                        fields.Add(ThirdOctaveRecords[i].ElapsedTime.ToString(@"hh\:mm\:ss"));
                        // Writes every band value except the last three, under the 27 third-octave
                        // headers.
                        for (int j = 0; j < ThirdOctaveRecords[i].Bands.Length - 3; j++) {
                            fields.Add(ThirdOctaveRecords[i].Bands[j].ToString("0.0"));
                        }
                        file.WriteLine(string.Join(",", Array.ConvertAll(fields.ToArray(), x => "\"" + x + "\"")));
                    }
                }
            }
        }

        public bool Load(string folder, HistoryEntry entry) {
            // Clearing happens before the folder check, so a failed load never leaves the previous
            // log in memory. It may leave the lists read before an error, though.
            Clear();
            if (!Directory.Exists(folder)) return false;

            try {
                LoadList<OctaveRecord>(OctaveRecords, Path.Combine(folder, "octave bands.csv"));
                LoadList<ThirdOctaveRecord>(ThirdOctaveRecords, Path.Combine(folder, "third octave bands.csv"));
                // Only dosimeters below the entry's count are read; the rest stay empty, which
                // IsComplete allows. File names count from 0.
                for (int i = 0; i < VirtualDosimeterDetailRecords.Length; i++) {
                    if (i < entry.VirtualDosimeters.Count) {
                        LoadList(VirtualDosimeterDetailRecords[i], Path.Combine(folder, string.Format("virtual dosimeter {0} log.csv", i)), entry.VirtualDosimeters[i].Settings, entry.ProjectedCriterionTime);
                    }
                }

                // A missing file yields an empty list, because each LoadList ignores
                // FileNotFoundException. Other errors, such as a row with an unexpected field
                // count, reach the catch below and make Load return false.
                LoadList<DetailRecord>(DetailRecords, Path.Combine(folder, "log.csv"));
                LoadList<EventRecord>(EventRecords, Path.Combine(folder, "events.csv"));
                LoadList<BatteryRecord>(BatteryRecords, Path.Combine(folder, "battery log.csv"));
                return true;
            }
            catch (Exception e) {
                Console.WriteLine("Failed to load log: {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes all four dosimeter files even when some lists are empty, which produces empty
        /// files that load back as empty lists. The folder must exist, and exceptions from
        /// StreamWriter are not caught here.
        /// </summary>
        public void Save(string folder) {
            SaveList(OctaveRecords, Path.Combine(folder, "octave bands.csv"));
            SaveList(ThirdOctaveRecords, Path.Combine(folder, "third octave bands.csv"));
            for (int i = 0; i < VirtualDosimeterDetailRecords.Length; i++) {
                // A List of records is accepted as IEnumerable of ICSVSerializable through
                // interface covariance, since the record types are reference types.
                SaveList(VirtualDosimeterDetailRecords[i], Path.Combine(folder, string.Format("virtual dosimeter {0} log.csv", i)));
            }
            SaveList(DetailRecords, Path.Combine(folder, "log.csv"));
            SaveList(EventRecords, Path.Combine(folder, "events.csv"));
            SaveList(BatteryRecords, Path.Combine(folder, "battery log.csv"));
        }

        /// <summary>
        /// Picks the record type for each row by its field count. Four fields give a V1 record,
        /// which reports Lavg when the dosimeter's Leq setting is 0 and Leq otherwise. Seven fields
        /// give a V2 record bound to the dosimeter settings and the projected criterion time. Any
        /// other count throws, which aborts the whole Load.
        /// </summary>
        void LoadList(List<IVirtualDosimeterRecord> list, string filename, VirtualDosimeter dosimeter, double ProjectedCriterionTime) {
            try {
                using (StreamReader file = new StreamReader(filename)) {
                    while (!file.EndOfStream) {
                        CsvRecord record = new CsvRecord();
                        record.Load(file);
                        IVirtualDosimeterRecord t;
                        if (record.Fields.Count == 4) {
                            t = new VirtualDosimeterDetailRecordV1() {
                                HasLavg = dosimeter.Leq == 0,
                                HasLeq = dosimeter.Leq != 0
                            };
                        }
                        else if (record.Fields.Count == 7) {
                            t = new VirtualDosimeterDetailRecordV2() {
                                Dosimeter = dosimeter,
                                ProjectedCriterionTime = ProjectedCriterionTime
                            };
                        }
                        else {
                            throw new Exception("Unexpected field count");
                        }
                        t.Load(record);
                        list.Add(t);
                    }
                }
            }
            catch (FileNotFoundException) { }
        }

        /// <summary>
        /// Each CSV row becomes one new T, filled by its own Load method, which is why T needs a
        /// parameterless constructor.
        /// </summary>
        void LoadList<T>(List<T> list, string filename) where T : ICSVSerializable, new() {
            try {
                using (StreamReader file = new StreamReader(filename)) {
                    while (!file.EndOfStream) {
                        CsvRecord record = new CsvRecord();
                        record.Load(file);
                        T t = new T();
                        t.Load(record);
                        list.Add(t);
                    }
                }
            }
            catch (FileNotFoundException) { }
        }

        void SaveList(IEnumerable<ICSVSerializable> list, string filename) {
            using (StreamWriter file = new StreamWriter(filename, false)) {
                foreach (ICSVSerializable t in list) {
                    CsvRecord rec = new CsvRecord();
                    t.Save(rec);
                    rec.Save(file);
                }
            }
        }

        /// <summary>
        /// Duration stays zero until a Resume event sets End.
        /// </summary>
        class Pause {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public TimeSpan Duration { get { return End - Start; } }
        }

        // Create a list of timestamps corresponding to each record. 
        // Reason: Pauses cause Runtime (TimeSpan) value of the resumed record to jump forward
        // but its timestamp should reflect the pause time as well.
        List<DateTime> BuildTimestamps(DateTime startTime, IEnumerable<IElapsedTime> records) {
            // Create a list of pauses
            List<Pause> pauses = new List<Pause>();
            // Events must be in time order: each Resume closes the most recently opened pause.
            foreach (EventRecord e in EventRecords) {
                if (e.Type == EventType.Pause) {
                    pauses.Add(new Pause() {
                        Start = e.Timestamp,
                        End = e.Timestamp
                    });
                }
                else if (e.Type == EventType.Resume) {
                    pauses[pauses.Count - 1].End = e.Timestamp;
                }
            }

            // Take the records and combine with the Timestamp class.
            List<DateTime> timestamps = new List<DateTime>();
            foreach (IElapsedTime elapsed in records) {
                // Before adjustment a timestamp is just the start time plus the record's elapsed
                // runtime, which does not count paused time.
                timestamps.Add(startTime + elapsed.ElapsedTime);
            }

            // Adjust the records by timestamps to account for pauses.
            // Not really efficient, but we don't expect many pauses.
            foreach (Pause p in pauses) {
                // Every timestamp at or after a pause start moves forward by that pause's
                // duration. Pauses are applied in order, so earlier shifts have already turned
                // later timestamps into wall-clock times before they are compared with the next
                // pause. Example: start 08:00, paused 08:10 to 08:15; a record at 00:12 of runtime
                // gives 08:12, which is at or after 08:10 and so becomes 08:17.
                for (int i = 0; i < timestamps.Count; i++) {
                    if (timestamps[i] >= p.Start) timestamps[i] += p.Duration;
                }
            }

            // Returns one timestamp per record, in the same order as the records passed in.
            return timestamps;
        }
    }
}

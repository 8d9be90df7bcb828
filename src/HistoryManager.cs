/*
 * Stores and retrieves dosimeter run histories under a per-user folder tree, one folder per run,
 * keyed by start year, start month, serial number and run id. A download session calls
 * StartLogDownload, then AddLogPage once per 256-byte page, then FinishLogDownload. During that
 * session the parsed log is cached in loadedLog and written to disk every thousand pages or when
 * the entry changes. Voice notes, audio recordings and text notes are also fed in page by page and
 * stored as files beside history.json. BuildReport and CombineReports read those files back to
 * produce Report objects, and Archive and Extract move run folders in and out of zip archives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using C = System.Console;
using DateTime = System.DateTime;
using SearchOption = System.IO.SearchOption;
using Sd = System.Collections.Generic.SortedDictionary<string, uint>;
using Json = System.Text.Json;
using Stopwatch = System.Diagnostics.Stopwatch;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, uint>;
using MemoryStream = System.IO.MemoryStream;
using BinaryReader = System.IO.BinaryReader;
using ObservableCollection = System.Collections.ObjectModel.ObservableCollection<pelmeDex.HistoryEntry>;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipFileExtensions = System.IO.Compression.ZipFileExtensions;
using XmlWriter = System.Xml.XmlWriter;
using XmlWriterSettings = System.Xml.XmlWriterSettings;
using XmlNodeType = System.Xml.XmlNodeType;
using XmlReader = System.Xml.XmlReader;
using TextNoteEvent = pelmeDex.Report.TextNoteEvent;
namespace pelmeDex {
	internal class HistoryManager {
		/// <summary>
		/// Single shared instance; the constructor is private, so every caller works on the same
		/// entry list and the same download cache.
		/// </summary>
		public static HistoryManager instance = new HistoryManager();

		public static HistoryManager Instance {
			get { return instance; }
		}

		/// <summary>
		/// In-memory list of runs. Load fills it, Add appends to it, and DeleteEntry removes from
		/// it.
		/// </summary>
		public ObservableCollection HistoryEntries = new ObservableCollection();
		/// <summary>
		/// Counts pages parsed since the cached log was last written, so AddLogPage can flush
		/// periodically.
		/// </summary>
		int pagesDownloadedWithoutSave;

		/// <summary>
		/// entryForLoadedLog and loadedLog form the download cache: the entry whose log is being
		/// filled and its parsed log. StartLogDownload clears both.
		/// </summary>
		HistoryEntry entryForLoadedLog;
		DosimeterLog loadedLog;
		Stopwatch stopwatch = new Stopwatch();

		string localDataFolder;
		string velvevioFolder;
		string dataTracFolder;
		string noiseChekFolder;
		string runsFolder;

		Sd runIds;

		/// <summary>
		/// Resolves the runs root. If DataTrac holds a NoiseCHEK.txt file, its first line replaces
		/// the default NoiseCHEK folder path. The Runs subfolder is created on start so later
		/// enumerations do not fail.
		/// </summary>
		HistoryManager() {
			localDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			velvevioFolder = Path.Combine(localDataFolder, "VELVEVIO");

			dataTracFolder = Path.Combine(velvevioFolder, "DataTrac");
			if (File.Exists(Path.Combine(dataTracFolder, "NoiseCHEK.txt"))) {
				noiseChekFolder = File.ReadLines(Path.Combine(dataTracFolder, "NoiseCHEK.txt")).First();
			} else {
				noiseChekFolder = Path.Combine(dataTracFolder, "NoiseCHEK");
			}

			runsFolder = Path.Combine(noiseChekFolder, "Runs");
			if (!Directory.Exists(runsFolder)) {
				Directory.CreateDirectory(runsFolder);
			}
		}

		/// <summary>
		/// Reads dosimeters.xml into an id-to-last map. A missing file yields an empty map. A
		/// dosimeter element without an id, or with a "last" value that does not parse, is skipped.
		/// </summary>
		Sd LoadLastRuns(string path) {
			Sd ret = new Sd();

			try {
				using (XmlReader reader = XmlReader.Create(Path.Combine(path, "dosimeters.xml"))) {
					while (reader.Read() && (reader.NodeType != XmlNodeType.Element || reader.LocalName != "dosimeters")) { };

					while (reader.Read() && (reader.NodeType != XmlNodeType.EndElement || reader.LocalName != "dosimeters")) {
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "dosimeter") {
							try {
								string id = reader["id"];
								if (id == null) {
									throw new FormatException();
								}
								// A repeated id overwrites the earlier value, so the last
								// occurrence wins.
								ret[id] = uint.Parse(reader["last"]);
							} catch (Exception) {
							}
						}
					}
				}
			} catch (FileNotFoundException) {
			}

			return ret;
		}

		/// <summary>
		/// Writes the map back in the same element and attribute layout that LoadLastRuns reads.
		/// The sorted dictionary keeps the ids in order.
		/// </summary>
		void SaveLastRuns(Sd d, string path) {
			XmlWriterSettings settings = new XmlWriterSettings {
				Indent = true
			};
			using (XmlWriter writer = XmlWriter.Create(Path.Combine(path, "dosimeters.xml"), settings)) {
				writer.WriteStartElement("dosimeters");
				foreach (KeyValuePair pair in d) {
					writer.WriteStartElement("dosimeter");
					writer.WriteAttributeString("id", pair.Key);
					writer.WriteAttributeString("last", pair.Value.ToString());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Ignores an entry already in the list, as judged by the entry's own Equals. A new entry
		/// is saved straight away, so Load re-saves each history.json it reads.
		/// </summary>
		public void Add(HistoryEntry e) {
			if (!HistoryEntries.Contains(e)) {
				HistoryEntries.Add(e);
				Save(e);
			}
		}

		/// <summary>
		/// Appends each page to a temporary file and saves the updated page count after every page.
		/// Once the count reaches VoiceNotePages, the whole file is decoded to voice note.wav, the
		/// timestamp and duration are stored, and the temporary file is deleted.
		/// </summary>
		public void AddVoiceNotePage(HistoryEntry entry, byte[] page) {
			if (page.Length != 256) {
				throw new ArgumentException("Page size must be 256 bytes");
			}

			string filename = Path.Combine(GetFolder(entry), "voice note.tmp");

			using (var f = new FileStream(filename, FileMode.Append, FileAccess.Write)) {
				f.Write(page, 0, page.Length);
			}

			entry.VoiceNotePagesDownloaded++;
			Save(entry);

			if (entry.VoiceNotePagesDownloaded == entry.VoiceNotePages) {
				using (var inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
					DateTime timestamp;
					TimeSpan duration;
					VoiceNoteDecoder.DecodeToWav(inputStream, GetVoiceNotePath(entry), out timestamp, out duration);
					entry.VoiceNoteTimestamp = timestamp;
					entry.VoiceNoteDuration = duration;
				}
				Save(entry);
				File.Delete(filename);
			}
		}

		/// <summary>
		/// Must be called before a new download so that AddLogPage does not flush a stale log into
		/// another entry's folder.
		/// </summary>
		public void StartLogDownload() {
			loadedLog = null;
			entryForLoadedLog = null;
			pagesDownloadedWithoutSave = 0;
		}

		/// <summary>
		/// Writes out whatever the cached log holds at the end of a download. Nothing happens if no
		/// page arrived.
		/// </summary>
		public void FinishLogDownload() {
			if (entryForLoadedLog != null) {
				loadedLog.Save(GetFolder(entryForLoadedLog));
				Save(entryForLoadedLog);
				pagesDownloadedWithoutSave = 0;
			}
		}

		/// <summary>
		/// Parses one log page into the cached log for the entry. Byte 0 is the record type and the
		/// next four bytes are skipped. Most types then carry a start time in seconds, an interval
		/// byte and a count byte, so record i is at time + i * interval. For example, time 120,
		/// interval 60 and i = 2 give 240 seconds. BinaryReader reads the values little-endian.
		/// </summary>
		public void AddLogPage(HistoryEntry entry, byte[] page) {
			if (page.Length != 256) {
				throw new ArgumentException("Page size must be 256 bytes");
			}

			if (!stopwatch.IsRunning) {
				stopwatch.Start();
			}

			// The flush runs when the entry changes or when the counter was exactly 1000 before
			// its post-increment, which is on the 1001st page since the last reset. When the entry
			// changes, || short-circuits so the counter is not incremented, but it is reset to 0
			// either way. On the first page entryForLoadedLog is null, so only the counter test
			// applies.
			if ((entryForLoadedLog != null && !entry.Equals(entryForLoadedLog)) || pagesDownloadedWithoutSave++ == 1000) {
				C.WriteLine($"{pagesDownloadedWithoutSave} pages in {stopwatch.ElapsedMilliseconds}");
				loadedLog.Save(GetFolder(entryForLoadedLog));
				Save(entryForLoadedLog);
				stopwatch.Restart();
				pagesDownloadedWithoutSave = 0;
			}

			// Reuses the cached log for the same entry. For a different entry it loads that
			// entry's log from disk, so new pages are added to the records already saved.
			DosimeterLog log = LoadLogForDownload(entry);

			BinaryReader reader = new BinaryReader(new MemoryStream(page));

			LogRecordType type = (LogRecordType)reader.ReadByte();
			reader.ReadUInt32();

			if (type == LogRecordType.Octave) {
				uint time = reader.ReadUInt32();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					OctaveRecord record = new OctaveRecord { ElapsedTime = TimeSpan.FromSeconds(time + i * interval) };

					for (int j = 0; j < record.Bands.Length; j++) {
						// Each band is an unsigned 16-bit value in tenths; for example, 853
						// becomes 85.3.
						record.Bands[j] = reader.ReadUInt16() / 10.0;
					}

					log.OctaveRecords.Add(record);
				}
			} else if (type == LogRecordType.ThirdOctave) {
				uint time = reader.ReadUInt32();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					ThirdOctaveRecord record = new ThirdOctaveRecord { ElapsedTime = TimeSpan.FromSeconds(time + i * interval) };

					for (int j = 0; j < record.Bands.Length; j++) {
						record.Bands[j] = reader.ReadUInt16() / 10.0;
					}

					log.ThirdOctaveRecords.Add(record);
				}
			} else if (type == LogRecordType.Detail) {
				uint time = reader.ReadUInt32();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					TimeSpan elapsed = TimeSpan.FromSeconds(time + i * interval);
					byte status = reader.ReadByte();
					byte motion;
					double maxG;
					// If status bit 0x2 is set, motion comes from bit 0x4 and the next byte
					// divided by 64 is maxG (128 gives 2.0). Otherwise the next byte is the motion
					// value and maxG is 0.
					if ((status & 0x2) == 0x2) {
						if ((status & 0x4) == 0x4) {
							motion = 1;
						}
						else {
							motion = 0;
						}
						maxG = reader.ReadByte() / 64.0;
					}
					else {
						motion = reader.ReadByte();
						maxG = 0;
					}
					double peak = reader.ReadUInt16() / 10.0;

					log.DetailRecords.Add(new DetailRecord { ElapsedTime = elapsed, Status = status, Motion = motion, Peak = peak, MaxG = maxG });
				}
			} else if (type == LogRecordType.VirtualDosimeterDetailV1) {
				uint time = reader.ReadUInt32();
				int dosimeterId = reader.ReadByte();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				// V1 records carry one average field. The dosimeter's Leq setting decides whether
				// it is stored as Leq or as Lavg. dosimeterId indexes both the entry's dosimeters
				// and the log's record lists.
				var leq = entry.VirtualDosimeters[dosimeterId].Settings.Leq != 0;

				for (int i = 0; i < count; i++) {
					double lmax = reader.ReadUInt16() / 10.0;
					double lravg = reader.ReadUInt16() / 10.0;
					double cma = reader.ReadUInt16() / 10.0;

					var record = new VirtualDosimeterDetailRecordV1 {
						ElapsedTime = TimeSpan.FromSeconds(time + i * interval),
						Lmax = lmax,
						CMinusA = cma
					};

					if (leq) {
						record.HasLeq = true;
						record.Leq = lravg;
					} else {
						record.HasLavg = true;
						record.Lavg = lravg;
					}

					log.VirtualDosimeterDetailRecords[dosimeterId].Add(record);
				}
			} else if (type == LogRecordType.VirtualDosimeterDetailV2) {
				uint time = reader.ReadUInt32();
				int dosimeterId = reader.ReadByte();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					float rawDose = reader.ReadSingle();
					float rawExposure = reader.ReadSingle();
					double lmax = reader.ReadUInt16() / 10.0;
					double lmin = reader.ReadUInt16() / 10.0;
					double cma = reader.ReadSingle();
					// V2 records keep a reference to the dosimeter settings and the interval,
					// which CombineReports later uses to sum seconds above the upper limit.
					var v = entry.VirtualDosimeters[dosimeterId];
					var record = new VirtualDosimeterDetailRecordV2 {
						ElapsedTime = TimeSpan.FromSeconds(time + i * interval),
						RawDose = rawDose,
						RawExposure = rawExposure,
						Lmax = lmax,
						Lmin = lmin,
						CMinusA = cma,
						Dosimeter=v.Settings,
						Interval=interval,
					};
					log.VirtualDosimeterDetailRecords[dosimeterId].Add(record);
				}

			} else if (type == LogRecordType.Event) {
				// Event pages have no start-time header. Each event is a type byte followed by a
				// Unix time in seconds.
				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					log.EventRecords.Add(new EventRecord {
						Type = (EventType)reader.ReadByte(),
						Timestamp = DateTimeOffset.FromUnixTimeSeconds(reader.ReadUInt32()).DateTime
					});
				}
			} else if (type == LogRecordType.Battery) {
				uint time = reader.ReadUInt32();
				int interval = reader.ReadByte();

				int count = reader.ReadByte();

				for (int i = 0; i < count; i++) {
					log.BatteryRecords.Add(new BatteryRecord {
						ElapsedTime = TimeSpan.FromSeconds(time + i * interval),
						Battery = reader.ReadUInt16() / 1000.0,
						Temperature = reader.ReadSByte(),
						Pressure = reader.ReadUInt16()
					});
				}
			}
		}

		/// <summary>
		/// Writes the note as "note N.json" using the entry's next index, then advances that index
		/// and saves the entry, so the file names stay unique within the run.
		/// </summary>
		public void AddNote(HistoryEntry entry, TextNote note) {
			string json = Json.JsonSerializer.Serialize(note);
			File.WriteAllText(Path.Combine(GetFolder(entry), $"note {entry.NextNoteIndex}.json"), json);
			entry.NextNoteIndex++;
			entry.HasNotes = true;
			Save(entry);
		}

		/// <summary>
		/// After deleting the file, HasNotes is recomputed from whatever note files remain in the
		/// folder.
		/// </summary>
		public void DeleteNote(HistoryEntry entry, TextNoteEvent note) {
			File.Delete(Path.Combine(GetFolder(entry), $"note {note.Index}.json"));

			entry.HasNotes = false;
			foreach (var path in Directory.EnumerateFiles(GetFolder(entry), "note *.json")) {
				entry.HasNotes = true;
				break;
			}
		}

		/// <summary>
		/// Rewrites the existing file for the note's index in place; the entry itself is not
		/// changed.
		/// </summary>
		public void UpdateNote(HistoryEntry entry, TextNoteEvent note) {
			TextNote newNote = new TextNote { Text = note.Note, Timestamp = note.Timestamp };
			string json = Json.JsonSerializer.Serialize(newNote);
			File.WriteAllText(Path.Combine(GetFolder(entry), $"note {note.Index}.json"), json);
		}

		/// <summary>
		/// The page holds four skipped bytes, a Unix timestamp, a length byte and that many UTF-8
		/// bytes of text.
		/// </summary>
		public void AddNotePage(HistoryEntry entry, byte[] page) {
			if (page.Length != 256) {
				throw new ArgumentException("Page size must be 256 bytes");
			}

			BinaryReader reader = new BinaryReader(new MemoryStream(page));
			reader.ReadUInt32();
			AddNote(entry, new TextNote {
				Timestamp = DateTimeOffset.FromUnixTimeSeconds(reader.ReadUInt32()).DateTime,
				Text = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()))
			});
			entry.NotePagesDownloaded++;
		}

		/// <summary>
		/// Works like AddVoiceNotePage but per recording, with the temporary name built from the
		/// record. The finished WAV is named from the record's timestamp through GetAudioPath.
		/// </summary>
		public void AddAudioPage(HistoryEntry entry, AudioRecord record, byte[] page) {
			if (page.Length != 256) {
				throw new ArgumentException("Page size must be 256 bytes");
			}

			string filename = Path.Combine(GetFolder(entry), $"audio recording {record}.tmp");

			using (var f = new FileStream(filename, FileMode.Append, FileAccess.Write)) {
				f.Write(page, 0, page.Length);
			}
			record.PagesDownloaded++;
			Save(entry);

			if (record.PagesDownloaded == record.Pages) {
				using (var inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
					AudioDecoder.DecodeToWav(inputStream, GetAudioPath(entry, record.TimeStamp));
				}
				File.Delete(filename);
			}
		}

		/// <summary>
		/// Collects start, stop, calibration, voice-note, text-note and logged pause, resume and
		/// recording events into one report, then sorts them by timestamp.
		/// </summary>
		public Report BuildReport(HistoryEntry entry) {
			Report report = new Report { DeviceName = entry.DeviceName, SerialNumber = entry.SerialNumber, History = entry };

			report.Events.Add(new Report.StartEvent { Timestamp = entry.StartTime });
			report.Events.Add(new Report.StopEvent { Timestamp = entry.StopTime, ElapsedTime = entry.StopTime - entry.StartTime });

			if (entry.PreCalValid) {
				report.Events.Add(new Report.PreCalEvent { Timestamp = entry.PreCalTimestamp });
			}
			if (entry.PostCalValid) {
				report.Events.Add(new Report.PostCalEvent { Timestamp = entry.PostCalTimestamp, Difference = entry.GetCalDifference() });
			}

			// The voice note is listed only once all of its pages have been downloaded.
			if (entry.VoiceNotePages > 0 && entry.VoiceNotePages == entry.VoiceNotePagesDownloaded) {
				report.Events.Add(new Report.VoiceNoteEvent { Timestamp = entry.VoiceNoteTimestamp, Duration = entry.VoiceNoteDuration });
			}

			foreach (string path in Directory.EnumerateFiles(GetFolder(entry), "note *.json")) {
				string filename = Path.GetFileName(path);
				// Strips the five-character "note " prefix and the five-character ".json" suffix.
				// For "note 7.json" the length is 11, so Substring(5, 1) gives "7".
				int index = int.Parse(filename.Substring(5, filename.Length - 10));
				TextNote n = (TextNote)Json.JsonSerializer.Deserialize(File.ReadAllText(path), typeof(TextNote));
				report.Events.Add(new TextNoteEvent { Timestamp = n.Timestamp, Note = n.Text, Index = index });
				// Raises NextNoteIndex above the highest index found, so a later AddNote does not
				// overwrite an existing file.
				if (index + 1 > entry.NextNoteIndex) {
					entry.NextNoteIndex = index + 1;
				}
			}

			DosimeterLog log = LoadLog(entry);
			DateTime pausedTime = new DateTime();
			foreach (EventRecord record in log.EventRecords) {
				if (record.Type == EventType.AudioRecording) {
					// Marks the recording as available only if an audio record has exactly the
					// logged timestamp.
					report.Events.Add(new Report.AutomaticRecordEvent { Available = entry.AudioRecords.FindIndex(r => r.TimeStamp == record.Timestamp) != -1, Timestamp = record.Timestamp });
				} else if (record.Type == EventType.Pause) {
					pausedTime = record.Timestamp;
					report.Events.Add(new Report.PauseEvent { Timestamp = record.Timestamp, ElapsedTime = record.Timestamp - entry.StartTime });
				} else if (record.Type == EventType.Resume) {
					// The pause length is measured from the most recent Pause event seen before
					// this one in log order.
					report.Events.Add(new Report.ResumeEvent { Timestamp = record.Timestamp, ElapsedTime = record.Timestamp - entry.StartTime, Duration = record.Timestamp - pausedTime });
				}
			}

			report.Events.Sort((Report.Event a, Report.Event b) => { return a.Timestamp.CompareTo(b.Timestamp); });
			return report;
		}

		/// <summary>
		/// Merges several reports into one. reports must not be empty, because the first report
		/// seeds the device, serial number, times and calibration values and defines how many
		/// virtual dosimeters there are. The merged run spans the earliest start to the latest
		/// stop. It keeps the earliest valid pre-calibration and the latest valid post-calibration.
		/// </summary>
		public Report CombineReports(IEnumerable<Report> reports) {

			Report report = new Report {
				History = new HistoryEntry {
					StartTime = reports.First().History.StartTime,
					StopTime = reports.First().History.StopTime,
					PreCalTimestamp = reports.First().History.PreCalTimestamp,
					PreCalValue = reports.First().History.PreCalValue,
					PreCalValid = reports.First().History.PreCalValid,
					PostCalTimestamp = reports.First().History.PostCalTimestamp,
					PostCalValue = reports.First().History.PostCalValue,
					PostCalValid = reports.First().History.PostCalValid
				},
				DeviceName = reports.First().DeviceName,
				SerialNumber = reports.First().SerialNumber
			};

			foreach (Report report2 in reports) {
				if (report2.History.StartTime < report.History.StartTime) {
					report.History.StartTime = report2.History.StartTime;
				}
				if (report2.History.StopTime > report.History.StopTime) {
					report.History.StopTime = report2.History.StopTime;
				}

				if (report2.History.PreCalValid) {
					if (!report.History.PreCalValid || report2.History.PreCalTimestamp < report.History.PreCalTimestamp) {
						report.History.PreCalTimestamp = report2.History.PreCalTimestamp;
						report.History.PreCalValid = report2.History.PreCalValid;
						report.History.PreCalValue = report2.History.PreCalValue;
					}
				}

				if (report2.History.PostCalValid) {
					if (!report.History.PostCalValid || report2.History.PostCalTimestamp > report.History.PostCalTimestamp) {
						report.History.PostCalTimestamp = report2.History.PostCalTimestamp;
						report.History.PostCalValid = report2.History.PostCalValid;
						report.History.PostCalValue = report2.History.PostCalValue;
					}
				}

			}

			report.History.VirtualDosimeters = new List<HistoryVirtualDosimeter>();
			report.History.ModifiedVirtualDosimeters = new ObservableCollection<HistoryVirtualDosimeter>();

			// For each dosimeter index of the first report, gathers every report's V2 records for
			// that index. Each log is loaded from disk and attached to its report. Cast throws if
			// a list holds records of another type.
			for (var j = 0; j < reports.First().History.VirtualDosimeters.Count; j++) {

				VirtualDosimeter d = reports.First().History.VirtualDosimeters[j].Settings;
				var allDetails = new List<DetailRecord>();
				var allVirtuals = new List<VirtualDosimeterDetailRecordV2>();
				var allModifiedVirtuals = new List<VirtualDosimeterDetailRecordV2>();

				double peak = 0;
				int totalSeconds = 0;
				double modifiedPeak = 0;
				int modifiedTotalSeconds = 0;

				foreach (Report report2 in reports) {
					report2.Log = LoadLog(report2.History);
					allVirtuals.AddRange(report2.Log.VirtualDosimeterDetailRecords[j].Cast<VirtualDosimeterDetailRecordV2>());
					allDetails.AddRange(report2.Log.DetailRecords);

					foreach (DetailRecord record in report2.Log.DetailRecords) {
						if (record.Peak > peak) {
							peak = record.Peak;
						}
					}

					foreach (VirtualDosimeterDetailRecordV2 record in report2.Log.VirtualDosimeterDetailRecords[j]) {
						// Adds a record's interval whenever its Lavg exceeds the dosimeter's upper
						// limit, giving the total seconds spent above the limit.
						if (record.Lavg > d.UpperLimit) {
							totalSeconds += record.Interval;
						}
					}

					// Runs with offset zones take their modified records, and the matching peak
					// and seconds, from BuildModifiedRecords. Runs without zones use their
					// unmodified records.
					if (report2.History.OffsetZones.Count > 0) {
						allModifiedVirtuals.AddRange(report2.Log.BuildModifiedRecords(report2.History, j, ref modifiedPeak, ref modifiedTotalSeconds));
					} else {
						allModifiedVirtuals.AddRange(report2.Log.VirtualDosimeterDetailRecords[j].Cast<VirtualDosimeterDetailRecordV2>());
						foreach (DetailRecord record in allDetails) {
							if (record.Peak > modifiedPeak) {
								modifiedPeak = record.Peak;
							}
						}
						foreach (VirtualDosimeterDetailRecordV2 record in report2.Log.VirtualDosimeterDetailRecords[j]) {
							if (record.Lavg > d.UpperLimit) {
								modifiedTotalSeconds += record.Interval;
							}
						}
					}
				}

				VirtualDosimeterDetailRecordV2 combined = VirtualDosimeterDetailRecordV2.Combine(allVirtuals, d);
				report.History.VirtualDosimeters.Add(new HistoryVirtualDosimeter {
					Settings = d, 
					TWA = combined.TWA, 
					Dose = combined.Dose, 
					Lavg = combined.Lavg, 
					Leq = combined.Leq,
					Exposure = combined.Exposure, 
					Lmin = combined.Lmin, 
					Lmax = combined.Lmax, 
					Peak = peak, 
					UpperLimitSeconds = totalSeconds, 
					SEL = combined.SEL,
					ProjectedTWA = combined.ProjectedTWA, 
					ProjectedDose = combined.ProjectedDose,
					CMinusA = combined.CMinusA, 
					LEPd = combined.Lepd, 
					LEx = combined.Lex, 
					ExposurePoints = combined.ExposurePoints,
					ExposurePointsPerHour = combined.ExposurePointsPerHour, 
					RuntimeSeconds = combined.Interval
				});

				{
					VirtualDosimeterDetailRecordV2 mcombined = VirtualDosimeterDetailRecordV2.Combine(allModifiedVirtuals, d);
					report.History.ModifiedVirtualDosimeters.Add(new HistoryVirtualDosimeter {
						Settings = d,
						TWA = mcombined.TWA,
						Dose = mcombined.Dose,
						Lavg = mcombined.Lavg,
						Leq = mcombined.Leq,
						Exposure = mcombined.Exposure,
						Lmin = mcombined.Lmin,
						Lmax = mcombined.Lmax,
						Peak = modifiedPeak,
						UpperLimitSeconds = modifiedTotalSeconds,
						SEL = mcombined.SEL,
						ProjectedTWA = mcombined.ProjectedTWA,
						ProjectedDose = mcombined.ProjectedDose,
						CMinusA = mcombined.CMinusA,
						LEPd = mcombined.Lepd,
						LEx = mcombined.Lex,
						ExposurePoints = mcombined.ExposurePoints,
						ExposurePointsPerHour = mcombined.ExposurePointsPerHour,
						RuntimeSeconds = mcombined.Interval
					});
				}
			}

			// The merged runtime is taken from the first dosimeter, so at least one dosimeter must
			// exist.
			report.History.Runtime = report.History.VirtualDosimeters[0].Runtime;

			return report;
		}

		/// <summary>
		/// A run is identified by serial number and run id together.
		/// </summary>
		public bool Exists(string serialNumber, uint runId) {
			return HistoryEntries.Any(x => x.SerialNumber == serialNumber && x.RunId == runId);
		}

		public HistoryEntry Find(string serialNumber, uint runId) {
			try {
				return HistoryEntries.FirstOrDefault(x => x.SerialNumber == serialNumber && x.RunId == runId);
			} catch (InvalidOperationException) {
				return null;
			}
		}

		/// <summary>
		/// The timestamp format contains no colons, so it is usable in a file name.
		/// </summary>
		public string GetAudioPath(HistoryEntry entry, DateTime timestamp) {
			return Path.Combine(GetFolder(entry), $"audio recording {timestamp:yyyy-MM-ddTHHmmss}.wav");
		}

		public string GetVoiceNotePath(HistoryEntry entry) {
			return Path.Combine(GetFolder(entry), "voice note.wav");
		}

		/// <summary>
		/// Rebuilds the list from every history.json under the runs root. Each entry's HasNotes is
		/// set from the presence of note files in its folder.
		/// </summary>
		public void Load() {
			HistoryEntries.Clear();
			foreach (string path in Directory.EnumerateFiles(runsFolder, "history.json", SearchOption.AllDirectories)) {
				HistoryEntry entry = (HistoryEntry)Json.JsonSerializer.Deserialize(File.ReadAllText(path), typeof(HistoryEntry));
				foreach (string notePath in Directory.EnumerateFiles(GetFolder(entry), "note *.json")) {
					entry.HasNotes = true;
					break;
				}
				Add(entry);
			}
		}

		private DosimeterLog LoadLogForDownload(HistoryEntry entry) {
			if (entryForLoadedLog == null || !entry.Equals(entryForLoadedLog)) {
				loadedLog = new DosimeterLog();
				loadedLog.Load(GetFolder(entry), entry);
				entryForLoadedLog = entry;
			}
			return loadedLog;
		}

		public DosimeterLog LoadLog(HistoryEntry entry) {
			var log = new DosimeterLog();
			log.Load(GetFolder(entry), entry);
			return log;
		}

		/// <summary>
		/// Creates the run folder on first save; the folder location depends on StartTime,
		/// SerialNumber and RunId.
		/// </summary>
		public void Save(HistoryEntry entry) {
			Directory.CreateDirectory(GetFolder(entry));
			string json = Json.JsonSerializer.Serialize(entry);
			File.WriteAllText(Path.Combine(GetFolder(entry), "history.json"), json);
		}

		/// <summary>
		/// Adds a zone clamped to between 0 and the runtime and trimmed so it does not overlap the
		/// existing zones. For example, with an existing zone from 10 to 20 s, a new zone from 15
		/// to 30 becomes 20 to 30, and one from 5 to 15 becomes 5 to 10.
		/// </summary>
		public void AddOffsetZone(HistoryEntry entry, OffsetZone zone) {
			// Don't bother processing zones that are outside the runtime
			if (zone.Start >= entry.Runtime || zone.End.TotalSeconds <= 0) {
				return;
			}

			// Don't let zones extend before 0 or after the end
			if (zone.Start.TotalSeconds < 0) {
				zone.Start = new TimeSpan(0);
			}

			if (zone.End > entry.Runtime) {
				zone.End = entry.Runtime;
			}

			foreach (OffsetZone existing in entry.OffsetZones) {
				// Trim new zone if it overlaps with an existing zone
				if (zone.Start >= existing.Start && zone.Start < existing.End) {
					zone.Start = existing.End;
				}

				if (zone.End >= existing.Start && zone.End < existing.End) {
					zone.End = existing.Start;
				}

				// Don't bother processing new zone if it encloses an existing zone
				if (zone.Start < existing.Start && zone.End > existing.End) {
					return;
				}
			}

			// Don't bother processing new zone if trimming resulted in a 0 or negative length
			if (zone.Start >= zone.End) {
				return;
			}

			// Insert zone in order by start time
			int index = 0;
			// Finds the first zone that starts later. Because the zones are kept sorted this way,
			// later searches stay valid.
			for (; index < entry.OffsetZones.Count; index++) {
				if (zone.Start < entry.OffsetZones[index].Start) {
					break;
				}
			}
			entry.OffsetZones.Insert(index, zone);
			Save(entry);
		}

		public void DeleteZone(HistoryEntry entry, OffsetZone zone) {
			entry.OffsetZones.Remove(zone);
			Save(entry);
		}

		/// <summary>
		/// Removes the run from the list and deletes its whole folder recursively.
		/// </summary>
		public void DeleteEntry(HistoryEntry entry) {
			HistoryEntries.Remove(entry);
			Directory.Delete(GetFolder(entry), true);
		}

		public void SetLogo(HistoryEntry entry, string path) {
			// Copying is skipped when the source is already the run's logo file, and it overwrites
			// any existing logo.
			if (path != Path.Combine(GetFolder(entry), "logo")) {
				if (File.Exists(path)) {
					File.Copy(path, Path.Combine(GetFolder(entry), "logo"), true);
				}
			}
		}

		public string GetLogo(HistoryEntry entry) {
			return Path.Combine(GetFolder(entry), "logo");
		}

		/// <summary>
		/// Builds a path of the form runsFolder/year/month/serial/runId. The year and month come
		/// from StartTime, so changing any of these fields moves the run's folder.
		/// </summary>
		string GetFolder(HistoryEntry entry) {
			DateTime start = entry.StartTime;
			return Path.Combine(new string[] { runsFolder, start.ToString("yyyy"), start.ToString("MM"), entry.SerialNumber, entry.RunId.ToString("d") });
		}

		/// <summary>
		/// Uses the same layout as GetFolder under a fixed root inside the zip, so Extract can map
		/// entries back under runsFolder.
		/// </summary>
		string GetArchiveFolder(HistoryEntry entry) {
			DateTime start = entry.StartTime;
			return Path.Combine(new string[] { "DataTracV2", start.ToString("yyyy"), start.ToString("MM"), entry.SerialNumber, entry.RunId.ToString("d") });
		}

		public void Archive(HistoryEntry entry, ZipArchive archive) {
			string folder = GetArchiveFolder(entry);
			// Only the files directly in the run folder are archived; subfolders are not. On
			// Windows, Path.Combine joins with backslashes, which produces the "DataTracV2\"
			// prefix that Extract looks for.
			foreach (string path in Directory.EnumerateFiles(GetFolder(entry))) {
				ZipFileExtensions.CreateEntryFromFile(archive, path, Path.Combine(folder, Path.GetFileName(path)));
			}
		}

		public void Extract(ZipArchive archive) {
			foreach (ZipArchiveEntry entry in archive.Entries) {
				// Entries outside the expected prefix are ignored.
				if (entry.FullName.StartsWith("DataTracV2\\")) {
					string suffix = entry.FullName.Substring("DataTracV2\\".Length);
					string path = Path.Combine(runsFolder, suffix);
					C.WriteLine("Full name: {0}", entry.FullName);
					C.WriteLine("Suffix: {0}", suffix);
					try {
						// Skips any entry whose resolved path would fall outside runsFolder. A
						// failing entry, including one whose file already exists, is logged and
						// skipped. Load then runs to pick up the extracted runs.
						if (!IsInsideFolder(path, runsFolder)) {
							continue;
						}
						path = Path.GetFullPath(path);
						C.WriteLine("Extracting {0}", path);
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						ZipFileExtensions.ExtractToFile(entry, path);
					} catch (Exception ex) {
						C.WriteLine("Extract Exception: {0}", ex.Message);
					}
				}
			}

			Load();
		}

		private static bool IsInsideFolder(string path, string folder) {
			string root = Path.GetFullPath(folder);
			// The trailing separator stops a sibling folder whose name merely starts with the root
			// name from matching. The comparison ignores case.
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) {
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}

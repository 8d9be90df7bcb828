/*
 * Drives a docked dosimeter over a line-based text protocol. Each request is a command ending in a
 * carriage return, and its reply is read back before the next one is sent. The exception is the
 * page pipelines, which queue several requests and then collect the replies in order. The public
 * async operations run their work inside Dock.ConnectAndPerform, whose callback returns an object
 * that the caller casts back to the expected type. Text replies are parsed as key=value pairs or
 * comma-separated key=value lists. Binary pages are XOR-decoded and then COBS-unstuffed.
 * GetHistory merges the device's runs into the HistoryManager singleton and then downloads each
 * run's voice, note, log and audio pages, saving progress per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTD2XX_NET;
using System.Globalization;
using System.Windows;
using System.Threading.Tasks;

namespace pelmeDex
{
    /// <summary>
    /// Holds the one Dock that every operation talks through. The reply-per-command protocol
    /// depends on commands and reads staying paired on that Dock.
    /// </summary>
    public class DosimeterManager : IDisposable
    {
        /// <summary>
        /// Singleton instance of the DosimeterManager class.
        /// </summary>
        public static DosimeterManager Instance { get; } = new DosimeterManager();
        /// <summary>
        /// Shared by every method in this class and released by Dispose, so nothing should use the
        /// manager after disposal.
        /// </summary>
        public Dock Dock { get; } = new Dock();

        /// <summary>
        /// Private so that Instance is the only object of this class.
        /// </summary>
        private DosimeterManager()
        {
        }

        /// <summary>
        /// Checks if a dosimeter is present at a given dock position
        /// </summary>
        /// <param name="dockPosition">the index of the dock to check</param>
        /// <returns>a DosimeterIdentifier if there is a dosimeter, otherwise a null</returns>
        public DosimeterIdentifier CheckPresence(int dockPosition)
        {
            try
            {
                // A bare carriage return is sent and its reply read and dropped first, so the name
                // and serial queries that follow each read their own reply.
                Dock.WriteToDosimeter("\r");
                Dock.ReadFromDosimeter();
                // C# evaluates arguments left to right, so the name is queried before the serial.
                // GetName and GetSerialNumber throw ParseException when the reply key is not the
                // one asked for.
                return new DosimeterIdentifier(dockPosition, GetName(), GetSerialNumber());
            }
            catch (TimeoutException)
            {
                // A read timeout is taken to mean no dosimeter answered at this position.
                return null;
            }
            catch (ParseException) // if we see gibberish
            {
                return null;
            }
        }

        /// <summary>
        /// Frees the driver handles.
        /// </summary>
        public void Dispose()
        {
            Dock.Dispose();
        }

        /// <summary>
        /// Thrown only by GetName and GetSerialNumber when a reply's key does not match, and caught
        /// in CheckPresence to report no dosimeter.
        /// </summary>
        private class ParseException : Exception
        {
            public ParseException()
            {

            }
        }

        /// <summary>
        /// Erases the stored history, logs, notes and voice recordings, then the flash, on one
        /// connection. Each command's reply is read before the next is sent.
        /// </summary>
        public async Task EraseHistory(DosimeterIdentifier id)
        {
            await Dock.ConnectAndPerform(id, (t) =>
            {
                SendCommand("history erase");
                SendCommand("log erase");
                SendCommand("note erase");
                SendCommand("voice erase");

                // Written directly rather than through SendCommand so that its single reply can be
                // read with the explicit long timeout below instead of the default read.
                Dock.WriteToDosimeter("flash erase\r");

                // this one takes a while
                Dock.ReadFromDosimeterWithTimeout(233000);

                // The ConnectAndPerform callback must return an object; nothing here uses it.
                return null;
            });
        }

        public async Task<(int TimeFormat, int DateFormat)> GetDateTime(DosimeterIdentifier id)
        {
            // The callback returns a boxed tuple, and this cast unboxes it. The lambda's tuple
            // must stay exactly (int, int), or the cast throws InvalidCastException at runtime.
            return ((int, int))await Dock.ConnectAndPerform(id, (t) =>
            {
                int timeFormat = int.Parse(Get("get time_format").Value, CultureInfo.InvariantCulture);
                int dateFormat = int.Parse(Get("get date_format").Value, CultureInfo.InvariantCulture);

                return (timeFormat, dateFormat);
            });
        }

        /// <summary>
        /// Works in three phases on one connection. First it merges the device's run summaries into
        /// HistoryManager, then it totals the pages still missing into progress, then it downloads
        /// each run's pages. Cancellation is checked between phases and between pages.
        /// </summary>
        public async Task GetHistory(DosimeterIdentifier id, DownloadProgress progress)
        {
            await Dock.ConnectAndPerform(id, (token) =>
            {
                // Updates id first, so runs are looked up and created under the serial of the
                // device actually docked.
                CheckForSwap(id);

                // count the number of pages we have to download

                progress.TotalPages = 0;
                // Both counters restart at zero; TotalPages is rebuilt from the remaining pages of
                // every kept run below.
                progress.PagesDownloaded = 0;

                HistoryManager mgr = HistoryManager.Instance;

                // Runs are addressed on the device by their position 0..count-1. The run id inside
                // each summary is what keys the local entry.
                int count = int.Parse(Get("history count").Value, CultureInfo.InvariantCulture);
                List<uint> runIds = new List<uint>();
                for (int i = 0; i < count; i++)
                {
                    Dictionary<string, string> entry = GetDict(string.Format("history get {0} summary", i));

                    uint runId = uint.Parse(entry["id"], CultureInfo.InvariantCulture);
                    runIds.Add(runId);

                    // A run already known locally is matched by serial and run id, and only its
                    // post-calibration may be filled in.
                    HistoryEntry mgrEntry = mgr.Find(id.SerialNumber, runId);
                    if (mgrEntry != null)
                    {
                        // Post-calibration is re-read only while it is still invalid, so a run is
                        // revisited until the device reports a value other than "nan".
                        if (mgrEntry.PostCalValid == false)
                        {
                            try
                            {
                                // "nan" means the device has no post-calibration yet. A summary
                                // without post_val or post_ts throws KeyNotFoundException, which
                                // is caught below and leaves the entry as it was.
                                if (entry["post_val"] != "nan")
                                {
                                    mgrEntry.PostCalTimestamp = DateTime.Parse(entry["post_ts"], CultureInfo.InvariantCulture);
                                    mgrEntry.PostCalValue = double.Parse(entry["post_val"], CultureInfo.InvariantCulture);
                                    mgrEntry.PostCalValid = true;
                                    mgr.Save(mgrEntry);
                                }
                            }
                            catch (KeyNotFoundException)
                            {
                                // doesn't have any post cal
                            }
                        }

                        // we've already downloaded this run, move on
                        continue;
                    }

                    // Any summary key missing below throws KeyNotFoundException. That drops the
                    // whole run from runIds, so it is neither added nor downloaded.
                    HistoryEntry newEntry = new HistoryEntry
                    {
                        SerialNumber = id.SerialNumber,
                        DeviceName = id.Name,
                    };

                    try
                    {
                        KeyValuePair<string, string> response;

                        newEntry.RunId = uint.Parse(entry["id"], CultureInfo.InvariantCulture);

                        newEntry.StartTime = DateTime.Parse(entry["start"], CultureInfo.InvariantCulture);
                        newEntry.StopTime = DateTime.Parse(entry["stop"], CultureInfo.InvariantCulture);

                        newEntry.PreCalTimestamp = DateTime.Parse(entry["pre_ts"], CultureInfo.InvariantCulture);
                        // "nan" marks a missing pre-calibration. The entry then stores invalid
                        // with value 0 rather than failing to parse.
                        if (entry["pre_val"] == "nan")
                        {
                            newEntry.PreCalValid = false;
                            newEntry.PreCalValue = 0;
                        }
                        else
                        {
                            newEntry.PreCalValid = true;
                            newEntry.PreCalValue = double.Parse(entry["pre_val"], CultureInfo.InvariantCulture);
                        }

                        newEntry.PostCalTimestamp = DateTime.Parse(entry["post_ts"], CultureInfo.InvariantCulture);
                        if (entry["post_val"] == "nan")
                        {
                            newEntry.PostCalValid = false;
                            newEntry.PostCalValue = 0;
                        }
                        else
                        {
                            newEntry.PostCalValid = true;
                            newEntry.PostCalValue = double.Parse(entry["post_val"], CultureInfo.InvariantCulture);
                        }

                        // The run length is sent as seconds, so "3600" becomes one hour.
                        newEntry.Runtime = TimeSpan.FromSeconds(double.Parse(entry["run"], CultureInfo.InvariantCulture));

                        // Only the first character of the peak weighting reply is kept.
                        newEntry.PeakWeighting = entry["peak"][0];

                        // Any nonzero overload value sets the latch.
                        newEntry.OverloadLatch = (int.Parse(entry["ol"]) != 0);

                        // Older summaries may lack pct; 8 is used then, the same default
                        // GetSettings uses.
                        if (entry.ContainsKey("pct"))
                        {
                            newEntry.ProjectedCriterionTime = int.Parse(entry["pct"]);
                        }
                        else
                        {
                            newEntry.ProjectedCriterionTime = 8;
                        }

                        // Virtual dosimeter queries address the run by its history position i. The
                        // voice, note, log and audio commands further down use RunId instead.
                        int vdCount = int.Parse(entry["vd_count"], CultureInfo.InvariantCulture);
                        newEntry.VirtualDosimeters = new List<HistoryVirtualDosimeter>();
                        for (int j = 0; j < vdCount; j++)
                        {
                            response = Get(string.Format("history get {0} vd {1} name", i, j));
                            string name = response.Value;

                            Dictionary<string, string> settings = GetDict(string.Format("history get {0} vd {1} settings", i, j));
                            Dictionary<string, string> readings = GetDict(string.Format("history get {0} vd {1} readings", i, j));

                            // Every settings and readings key except cul must be present, or the
                            // KeyNotFoundException skips the whole run.
                            HistoryVirtualDosimeter vd = new HistoryVirtualDosimeter
                            {
                                Settings = new VirtualDosimeter
                                {
                                    Name = name,
                                    RMS = settings["rms"][0],
                                    Response = settings["rsp"][0],
                                    Threshold = int.Parse(settings["thr"], CultureInfo.InvariantCulture),
                                    UpperLimit = int.Parse(settings["ul"], CultureInfo.InvariantCulture),
                                    Exchange = int.Parse(settings["exc"], CultureInfo.InvariantCulture),
                                    CriterionLevel = int.Parse(settings["cl"], CultureInfo.InvariantCulture),
                                    Leq = int.Parse(settings["leq"], CultureInfo.InvariantCulture),
                                },
                                Runtime = TimeSpan.FromSeconds(double.Parse(readings["run"], CultureInfo.InvariantCulture)),
                                TWA = double.Parse(readings["twa"], CultureInfo.InvariantCulture),
                                Dose = double.Parse(readings["dose"], CultureInfo.InvariantCulture),
                                Lavg = double.Parse(readings["Lavg"], CultureInfo.InvariantCulture),
                                Leq = double.Parse(readings["Leq"], CultureInfo.InvariantCulture),
                                Exposure = double.Parse(readings["exp"], CultureInfo.InvariantCulture),
                                Lmax = double.Parse(readings["max"], CultureInfo.InvariantCulture),
                                Lmin = double.Parse(readings["min"], CultureInfo.InvariantCulture),
                                Peak = double.Parse(readings["peak"], CultureInfo.InvariantCulture),
                                UpperLimit = TimeSpan.FromSeconds(uint.Parse(readings["ul"], CultureInfo.InvariantCulture)),
                                SEL = double.Parse(readings["sel"], CultureInfo.InvariantCulture),
                                ProjectedTWA = double.Parse(readings["ptwa"], CultureInfo.InvariantCulture),
                                ProjectedDose = double.Parse(readings["pdose"], CultureInfo.InvariantCulture),
                                CMinusA = double.Parse(readings["ca"], CultureInfo.InvariantCulture),
                                LEPd = double.Parse(readings["lepd"], CultureInfo.InvariantCulture),
                                LEx = double.Parse(readings["lex"], CultureInfo.InvariantCulture),
                                ExposurePoints = double.Parse(readings["pts"], CultureInfo.InvariantCulture),
                                ExposurePointsPerHour = double.Parse(readings["pph"], CultureInfo.InvariantCulture),
                            };

                            // cul is optional in readings and defaults to 0.
                            if (readings.ContainsKey("cul"))
                            {
                                vd.ContinuousUpperLimit = int.Parse(readings["cul"], CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                vd.ContinuousUpperLimit = 0;
                            }

                            newEntry.VirtualDosimeters.Add(vd);
                        }
                        
                        // The page counts are stored with downloaded counters at zero, so the
                        // download phase fetches everything for a new run.
                        response = Get(string.Format("voice count {0}", newEntry.RunId));
                        newEntry.VoiceNotePages = int.Parse(response.Value, CultureInfo.InvariantCulture);
                        newEntry.VoiceNotePagesDownloaded = 0;

                        response = Get(string.Format("note count {0}", newEntry.RunId));
                        newEntry.NotePages = int.Parse(response.Value, CultureInfo.InvariantCulture);
                        newEntry.NotePagesDownloaded = 0;
                        // Set to one past the page count, so 3 note pages gives 4.
                        newEntry.NextNoteIndex = newEntry.NotePages + 1;

                        response = Get(string.Format("log count {0}", newEntry.RunId));
                        newEntry.LogPages = int.Parse(response.Value, CultureInfo.InvariantCulture);
                        newEntry.LogPagesDownloaded = 0;

                        // One AudioRecord is created per header. Each is given the same fixed page
                        // count rather than a count read from the device.
                        response = Get(string.Format("audio count {0}", newEntry.RunId));
                        int audioCount = int.Parse(response.Value, CultureInfo.InvariantCulture);
                        for (int j = 0; j < audioCount; j++)
                        {
                            Dictionary<string, string> audioHeader = GetDict(string.Format("audio get {0} {1} header", newEntry.RunId, j));
                            newEntry.AudioRecords.Add(new AudioRecord
                            {
                                TimeStamp = DateTime.Parse(audioHeader["ts"], CultureInfo.InvariantCulture),
                                Pages = 1791,
                                PagesDownloaded = 0,
                            });
                        }
                    }           
                    catch (KeyNotFoundException)
                    {
                        // don't handle this run
                        runIds.Remove(runId);
                        // The run has already left runIds, so the counting and download loops
                        // never look it up.
                        continue;
                    }

                    // Dispatcher.Invoke runs the add on the UI thread and waits for it. The entry
                    // therefore exists before the counting loop below calls Find.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        mgr.Add(newEntry);
                    }));
                }

                // add up the count
                foreach (uint runId in runIds)
                {
                    // A run skipped above for a missing key was taken out of runIds, so every
                    // run left here has a local entry.
                    HistoryEntry entry = mgr.Find(id.SerialNumber, runId);

                    // Adds what is still missing of each kind. For example, 4 voice pages with 1
                    // downloaded adds 3.
                    progress.TotalPages += entry.VoiceNotePages - entry.VoiceNotePagesDownloaded;
                    progress.TotalPages += entry.NotePages - entry.NotePagesDownloaded;
                    progress.TotalPages += entry.LogPages - entry.LogPagesDownloaded;
                    for (int i = 0; i < entry.AudioRecords.Count; i++)
                    {
                        progress.TotalPages += entry.AudioRecords[i].Pages - entry.AudioRecords[i].PagesDownloaded;
                    }
                }

                // A cancel here stops before any page request is sent.
                token.ThrowIfCancellationRequested();

                // download runs (in pipelined mode)
                // here, we maintain 2 invariants:
                //   1) there are always LOG_TEASE pages left in the pipeline
                //   2) every page we download gets parsed and saved

                foreach (uint runId in runIds)
                {
                    // The finally below saves this entry however the block exits, including on
                    // cancellation, so the downloaded counters persist.
                    HistoryEntry hEntry = mgr.Find(id.SerialNumber, runId);

                    try
                    {
                        // right parts of the run
                        KeyValuePair<string, string> response;
                        // The count is asked again. Pages are fetched only if it still equals the
                        // stored count; otherwise voice is skipped for this run on this pass.
                        if (hEntry.VoiceNotePages > 0 && hEntry.VoiceNotePages > hEntry.VoiceNotePagesDownloaded)
                        {
                            response = Get(string.Format("voice count {0}", hEntry.RunId));
                            int actual = int.Parse(response.Value, CultureInfo.InvariantCulture);

                            if (actual == hEntry.VoiceNotePages)
                            {
                                while (hEntry.VoiceNotePagesDownloaded < hEntry.VoiceNotePages)
                                {
                                    // The page index is VoiceNotePagesDownloaded, and this loop
                                    // never advances it. The loop therefore relies on
                                    // AddVoiceNotePage advancing that counter, or it would request
                                    // the same page forever.
                                    byte[] page = GetPage(string.Format("voice get {0} {1}", hEntry.RunId, hEntry.VoiceNotePagesDownloaded));
                                    mgr.AddVoiceNotePage(hEntry, page);

                                    progress.PagesDownloaded++;

                                    token.ThrowIfCancellationRequested();
                                }
                            }
                        }

                        // Same count check as for voice. The loop depends on AddNotePage advancing
                        // NotePagesDownloaded.
                        if (hEntry.NotePages > 0 && hEntry.NotePages > hEntry.NotePagesDownloaded)
                        {
                            response = Get(string.Format("note count {0}", hEntry.RunId));
                            int actual = int.Parse(response.Value, CultureInfo.InvariantCulture);

                            if (actual == hEntry.NotePages)
                            {
                                while (hEntry.NotePagesDownloaded < hEntry.NotePages)
                                {
                                    byte[] page = GetPage(string.Format("note get {0} {1}", hEntry.RunId, hEntry.NotePagesDownloaded));
                                    mgr.AddNotePage(hEntry, page);

                                    progress.PagesDownloaded++;

                                    token.ThrowIfCancellationRequested();
                                }
                            }
                        }

                        // Up to this many log requests are outstanding at once, so the device can
                        // work ahead of the parser.
                        int logPipelineSize = 8;
                        if (hEntry.LogPages > 0 && hEntry.LogPages > hEntry.LogPagesDownloaded)
                        {
                            response = Get(string.Format("log count {0}", hEntry.RunId));
                            int actual = int.Parse(response.Value, CultureInfo.InvariantCulture);

                            if (actual == hEntry.LogPages)
                            {
                                try
                                {
                                    // Paired with FinishLogDownload in the finally below, so it is
                                    // closed on every exit path.
                                    mgr.StartLogDownload();

                                    // fill the pipeline
                                    for (int i = 0; i < logPipelineSize; i++)
                                    {
                                        // Sends requests for the next pages without reading. For
                                        // example, with 5 pages and 0 downloaded, only pages 0 to
                                        // 4 are requested.
                                        if (hEntry.LogPagesDownloaded + i < hEntry.LogPages)
                                        {
                                            StartPipelineDownload(string.Format("log get {0} {1}", hEntry.RunId, hEntry.LogPagesDownloaded + i));
                                        }
                                    }

                                    // Replies come back in request order. Each GetPage therefore
                                    // sends the request for page Downloaded+8 and reads the reply
                                    // for page Downloaded. With 20 pages, the fill sends 0 to 7,
                                    // this loop sends 8 to 19 while reading 0 to 11, and the drain
                                    // reads 12 to 19. With 8 pages or fewer, the bound is zero or
                                    // negative and this loop is skipped.
                                    while (hEntry.LogPagesDownloaded < hEntry.LogPages - logPipelineSize)
                                    {
                                        byte[] page = GetPage(string.Format("log get {0} {1}", hEntry.RunId, hEntry.LogPagesDownloaded + logPipelineSize));
                                        try
                                        {
                                            // A page that fails to parse is only logged. The
                                            // counter still advances so that the page index keeps
                                            // matching the replies already consumed.
                                            mgr.AddLogPage(hEntry, page);
                                        }
                                        catch (Exception)
                                        {
                                            Console.WriteLine("Error adding page {0} {1}", hEntry.RunId, hEntry.LogPagesDownloaded);
                                        }
                                        hEntry.LogPagesDownloaded++;

                                        progress.PagesDownloaded++;

                                        token.ThrowIfCancellationRequested();
                                    }

                                    // Drains the replies still queued by the fill or steady loop
                                    // without sending new requests.
                                    while (hEntry.LogPagesDownloaded < hEntry.LogPages)
                                    {
                                        try
                                        {
                                            mgr.AddLogPage(hEntry, FinishPipelineDownload());
                                        }
                                        catch (Exception)
                                        {
                                            Console.WriteLine("Error adding page {0} {1}", hEntry.RunId, hEntry.LogPagesDownloaded);
                                        }

                                        hEntry.LogPagesDownloaded++;
                                        progress.PagesDownloaded++;
                                    }
                                }
                                catch (OperationCanceledException error)
                                {
                                    // Cancellation is thrown only from the steady loop, where
                                    // exactly eight requests are outstanding. Eight reads empty
                                    // the pipeline, so no stale page reaches the next command on
                                    // this connection.
                                    for (int i = 0; i < logPipelineSize; i++)
                                    {
                                        FinishPipelineDownload();
                                    }
                                    throw error;
                                }
                                finally
                                {
                                    mgr.FinishLogDownload();
                                }
                            }
                        }

                        // Audio is downloaded only if the device still reports as many records as
                        // are stored locally.
                        response = Get(string.Format("audio count {0}", hEntry.RunId));
                        int audioCount = int.Parse(response.Value, CultureInfo.InvariantCulture);
                        if (audioCount == hEntry.AudioRecords.Count)
                        {
                            for (int i = 0; i < hEntry.AudioRecords.Count; i++)
                            {
                                AudioRecord record = hEntry.AudioRecords[i];

                                // Same pipelining as the log download, with the record index in
                                // every command.
                                int audioPipelineSize = 8;

                                try
                                {
                                    // fill the pipeline
                                    for (int j = 0; j < audioPipelineSize; j++)
                                    {
                                        if (record.PagesDownloaded + j < record.Pages)
                                        {
                                            // Requests the next pages of record i without reading;
                                            // indices at or past record.Pages are not sent.
                                            StartPipelineDownload(string.Format("audio get {0} {1} {2}", hEntry.RunId, i, record.PagesDownloaded + j));
                                        }
                                    }

                                    // don't start downloading again at the very end if we don't have to
                                    while (record.PagesDownloaded < record.Pages - audioPipelineSize)
                                    {
                                        // Sends the request for page PagesDownloaded+8 and reads
                                        // the reply for page PagesDownloaded. The loop relies on
                                        // AddAudioPage advancing record.PagesDownloaded.
                                        byte[] page = GetPage(string.Format("audio get {0} {1} {2}", hEntry.RunId, i, record.PagesDownloaded + audioPipelineSize));
                                        mgr.AddAudioPage(hEntry, hEntry.AudioRecords[i], page);
                                        progress.PagesDownloaded++;
                                        token.ThrowIfCancellationRequested();
                                    }

                                    while (record.PagesDownloaded < record.Pages)
                                    {
                                        // Collects the last queued replies in order; this also
                                        // relies on AddAudioPage advancing the counter.
                                        mgr.AddAudioPage(hEntry, hEntry.AudioRecords[i], FinishPipelineDownload());
                                        progress.PagesDownloaded++;
                                    }
                                }
                                catch (OperationCanceledException error)
                                {
                                    // As with the log download, eight reads clear the requests
                                    // still outstanding when cancellation was thrown.
                                    for (int j = 0; j < audioPipelineSize; j++)
                                    {
                                        FinishPipelineDownload();
                                    }
                                    throw error;
                                }
                            }
                        }
                    }
                    finally
                    {
                        mgr.Save(hEntry);
                    }
                }
                // The callback's result is unused; the downloaded data lives in HistoryManager.
                return null;
            });
        }

        /// <summary>
        /// Reads the auto start and stop settings. A nonzero flag means enabled, and the times are
        /// parsed with the invariant culture.
        /// </summary>
        public async Task<DosimeterSchedule> GetSchedule(DosimeterIdentifier id)
        {
            return (DosimeterSchedule)await Dock.ConnectAndPerform(id, (CancellationToken) =>
            {
                DosimeterSchedule schedule = new DosimeterSchedule();

                schedule.AutoStartEnabled = int.Parse(Get("get auto_start").Value, CultureInfo.InvariantCulture) != 0;
                schedule.AutoStart = DateTime.Parse(Get("get auto_start_time").Value, CultureInfo.InvariantCulture);
                schedule.AutoStopEnabled = int.Parse(Get("get auto_stop").Value, CultureInfo.InvariantCulture) != 0;
                schedule.AutoStop = DateTime.Parse(Get("get auto_stop_time").Value, CultureInfo.InvariantCulture);

                return schedule;
            });
        }

        /// <summary>
        /// Builds a new DosimeterSettings from a series of get commands on one connection.
        /// </summary>
        public async Task<DosimeterSettings> GetSettings(DosimeterIdentifier id)
        {
            return (DosimeterSettings)await Dock.ConnectAndPerform(id, (token) =>
            {
                DosimeterSettings settings = new DosimeterSettings();

                Console.WriteLine("Reading settings");

                // Mark the display options whose values appear in the device's comma-separated
                // lists.
                GetLiveReadings(settings);
                GetHistoryReadings(settings);

                settings.PIN = GetPin();
                settings.AutoLock = GetAutoLock();
                settings.DisplayOctaveBands = GetDisplayOctaveBands();
                settings.LogOctaveBands = GetLogOctaveBands();
                settings.LogInterval = GetLogInterval();
                settings.AutoRecordThreshold = GetAutoRecordThreshold();
                settings.AlertThreshold = GetAlertThreshold();
                settings.PeakWeighting = GetPeakWeighting();
                settings.DisableVoiceRecord = GetDisableVoiceRecord();
                settings.DisableBluetooth = GetDisableBluetooth();
                settings.DisableAudioRecord = GetDisableAudioRecord();

                // Older or smaller models answer "?" for the CUL setting; defaults are used then.
                if (GetHasCUL())
                {
                    settings.CULInterval = GetCULInterval();
                    settings.CULThreshold = GetCULThreshold();
                }
                else
                {
                    // if there's no CUL (only the super model has CUL), use the defaults
                    settings.CULInterval = 30;
                    settings.CULThreshold = 115;
                }

                if (GetHasProjectedCriterionTime())
                {
                    settings.ProjectedCriterionTime = GetProjectedCriterionTime();
                }
                else
                {
                    settings.ProjectedCriterionTime = 8;
                }

                settings.VirtualDosimeters.Clear();
                // Reads every slot. A slot with an empty name keeps its default settings, because
                // GetVirtualDosimeter only queries named slots.
                for (int i = 0; i < DosimeterSettings.MaxVirtualDosimeters; i++)
                {
                    settings.VirtualDosimeters.Add(GetVirtualDosimeter(i));
                }

                return settings;
            });
        }

        /// <summary>
        /// id.Name changes only after the device has accepted both the rename and the save without
        /// an exception.
        /// </summary>
        public async Task Rename(DosimeterIdentifier id, string name)
        {
            await Dock.ConnectAndPerform(id, (token) =>
            {
                Set("set name", name);
                SendCommand("settings save");

                id.Name = name;
                return null;
            });
        }

        public async Task SetDateTime(DosimeterIdentifier id, int timeFormat, int dateFormat)
        {
            await Dock.ConnectAndPerform(id, (token) =>
            {
                // The formats are saved before the clock is set. The clock receives the PC's local
                // time in the same text form SetSchedule uses, and no save follows it.
                Set("set time_format", timeFormat.ToString());
                Set("set date_format", dateFormat.ToString());
                SendCommand("settings save");
                Set("set rtc", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                return null;
            });
        }

        /// <summary>
        /// Each time is sent only when its feature is enabled; a disabled feature leaves the
        /// device's stored time unchanged.
        /// </summary>
        public async Task SetSchedule(DosimeterIdentifier id, DosimeterSchedule schedule)
        {
            await Dock.ConnectAndPerform(id, (token) =>
            {
                CheckForSwap(id);

                Set("set auto_start", schedule.AutoStartEnabled ? "1" : "0");
                if (schedule.AutoStartEnabled)
                {
                    Set("set auto_start_time", schedule.AutoStart.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
                Set("set auto_stop", schedule.AutoStopEnabled ? "1" : "0");
                if (schedule.AutoStopEnabled)
                {
                    Set("set auto_stop_time", schedule.AutoStop.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
                SendCommand("settings save");
                return null;
            });
        }

        /// <summary>
        /// Writes every setting, then saves once at the end.
        /// </summary>
        public async Task SetSettings(DosimeterIdentifier id, DosimeterSettings settings)
        {
            await Dock.ConnectAndPerform(id, (token) =>
            {
                CheckForSwap(id);

                if (settings.DisableBluetooth)
                {
                    // With Bluetooth disabled, auto lock follows the PIN: {1,2,3,4} turns it on,
                    // while any zero digit, as in {0,2,3,4}, turns it off. This changes the
                    // caller's settings object.
                    settings.AutoLock = settings.PIN.All(x => x != 0);
                }

                SetLiveReadings(settings);
                SetHistoryReadings(settings);

                SetPin(settings.PIN);
                SetAutoLock(settings.AutoLock);
                SetDisplayOctaveBands(settings.DisplayOctaveBands);
                SetLogOctaveBands(settings.LogOctaveBands);
                SetLogInterval(settings.LogInterval);
                SetAutoRecordThreshold(settings.AutoRecordThreshold);
                SetAlertThreshold(settings.AlertThreshold);
                SetPeakWeighting(settings.PeakWeighting);
                SetDisableVoiceRecord(settings.DisableVoiceRecord);

                // The CUL and projected criterion time values are sent only to devices that
                // recognise them; otherwise they are not sent.
                if (GetHasCUL())
                {
                    SetCULInterval(settings.CULInterval);
                    SetCULThreshold(settings.CULThreshold);
                }

                if (GetHasProjectedCriterionTime())
                {
                    SetProjectedCriterionTime(settings.ProjectedCriterionTime);
                }

                // Slot 0 must hold a dosimeter; an unnamed slot 0 is given the preset below before
                // writing.
                if (settings.VirtualDosimeters[0].Name == "")
                {
                    // set the OSHA HC threshold

                    VirtualDosimeter v = settings.VirtualDosimeters[0];
                    v.Name = "OSHA - HC";
                    v.RMS = 'A';
                    v.Response = 'S';
                    v.Threshold = 80;
                    v.UpperLimit = 115;
                    v.Exchange = 5;
                    v.CriterionLevel = 90;
                    v.Leq = 0;
                }

                // SetVirtualDosimeter always writes the name but writes settings only for named
                // slots.
                for (int i = 0; i < DosimeterSettings.MaxVirtualDosimeters; i++)
                {
                    SetVirtualDosimeter(i, settings.VirtualDosimeters[i]);
                }

                Set("set test_mode", "0");

                // Sent last, so every set above is persisted by this one save.
                SendCommand("settings save");

                return null;
            });
        }

        /// <summary>
        /// Check if the dosimeter's serial number has changed
        /// </summary>
        /// <param name="id"></param>
        private void CheckForSwap(DosimeterIdentifier id)
        {
            // The name is re-read only when the serial differs. Both are written into the caller's
            // identifier.
            string serial = GetSerialNumber();
            if (serial != id.SerialNumber)
            {
                id.SerialNumber = serial;
                id.Name = GetName();
            }
        }

        /// <summary>
        /// Splits only at the first '=', so "name=A=B" gives key "name" and value "A=B". A reply
        /// with no '=' throws IndexOutOfRangeException at data[1], which the GetDisable methods
        /// catch to detect unsupported settings.
        /// </summary>
        private KeyValuePair<string, string> Get(string command)
        {
            Dock.WriteToDosimeter(command + "\r");
            string[] data = Dock.ReadFromDosimeter().TrimEnd().Split(new char[] { '=' }, 2);
            return new KeyValuePair<string, string>(data[0], data[1]);
        }

        /// <summary>
        /// Parses a one-line reply of comma-separated key=value pairs, such as "id=5,run=60". A
        /// value cannot contain a comma, a pair without '=' throws IndexOutOfRangeException, and a
        /// repeated key throws ArgumentException.
        /// </summary>
        private Dictionary<string, string> GetDict(string command)
        {
            Dock.WriteToDosimeter(command + "\r");
            string[] entry = Dock.ReadFromDosimeter().TrimEnd().Split(new char[] { ',' });

            Dictionary<string, string> dictionaryEntry = new Dictionary<string, string>();
            foreach (string pair in entry)
            {
                string[] keyValue = pair.Split(new char[] { '=' }, 2);
                dictionaryEntry.Add(keyValue[0], keyValue[1]);
            }
            return dictionaryEntry;
        }

        private int GetAlertThreshold()
        {
            return int.Parse(Get("get alert_threshold").Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any nonzero value reads as true, the same as in the other flag getters.
        /// </summary>
        private bool GetAutoLock()
        {
            return int.Parse(Get("get lock_enabled").Value, CultureInfo.InvariantCulture) != 0;
        }

        private int GetAutoRecordThreshold()
        {
            return int.Parse(Get("get auto_record_threshold").Value, CultureInfo.InvariantCulture);
        }

        private int GetCULInterval()
        {
            return int.Parse(Get("get cul_interval").Value, CultureInfo.InvariantCulture);
        }

        private int GetCULThreshold()
        {
            return int.Parse(Get("get cul_threshold").Value, CultureInfo.InvariantCulture);
        }

        private bool GetDisplayOctaveBands()
        {
            return int.Parse(Get("get display_octave_bands").Value, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// A reply without '=', such as the "?" sent for an unknown setting, makes Get throw. The
        /// setting is then reported as not disabled.
        /// </summary>
        private bool GetDisableAudioRecord()
        {
            try
            {
                KeyValuePair<string, string> response = Get("get disable_audio_record");
                return int.Parse(response.Value, CultureInfo.InvariantCulture) != 0;
            }
            catch (IndexOutOfRangeException)
            {
                // Earlier dosimeter firmware don't support this value.
                return false;
            }
        }

        private bool GetDisableBluetooth()
        {
            try
            {
                KeyValuePair<string, string> response = Get("get disable_bluetooth");
                return int.Parse(response.Value, CultureInfo.InvariantCulture) != 0;
            }
            catch (IndexOutOfRangeException)
            {
                // Earlier dosimeter firmware don't support this value.
                return false;
            }
        }

        private bool GetDisableVoiceRecord()
        {
            try
            {
                KeyValuePair<string, string> response = Get("get disable_voice_record");
                return int.Parse(response.Value, CultureInfo.InvariantCulture) != 0;
            }
            catch (IndexOutOfRangeException)
            {
                // Earlier dosimeter firmware don't support this value.
                return false;
            }
        }

        /// <summary>
        /// Uses a raw write and read because the "?" reply has no '=', and Get would throw on it.
        /// </summary>
        private bool GetHasCUL()
        {
            Dock.WriteToDosimeter("get cul_threshold\r");
            return Dock.ReadFromDosimeter().TrimEnd() != "?";
        }

        private bool GetHasProjectedCriterionTime()
        {
            // The super dosimeter supports different projected criterion times, which are stored as
            // a setting with a different name than the base dosimeter
            Dock.WriteToDosimeter("get projected_criterion_time\r");
            return Dock.ReadFromDosimeter().TrimEnd() != "?";
        }

        /// <summary>
        /// Converts the reply, such as "3,7,255", to integers and marks each option active if its
        /// EnumVal is among them. An empty value makes int.Parse throw FormatException.
        /// </summary>
        private void GetHistoryReadings(DosimeterSettings settings)
        {
            string list = Get("get history_readings").Value;
            int[] readings = Array.ConvertAll(list.Split(','), int.Parse);
            foreach (DisplayOption option in settings.HistoryDisplayOptions)
            {
                option.Active = readings.Contains(option.EnumVal);
            }
        }

        private void GetLiveReadings(DosimeterSettings settings)
        {
            string list = Get("get live_readings").Value;
            int[] readings = Array.ConvertAll(list.Split(','), int.Parse);
            foreach (DisplayOption option in settings.RunDisplayOptions)
            {
                option.Active = readings.Contains(option.EnumVal);
            }
        }

        private int GetLogInterval()
        {
            return int.Parse(Get("get log_interval").Value, CultureInfo.InvariantCulture);
        }

        private int GetLogOctaveBands()
        {
            return int.Parse(Get("get log_octave_bands").Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The key check makes CheckPresence treat an unexpected reply as no dosimeter.
        /// </summary>
        private string GetName()
        {
            KeyValuePair<string, string> response = Get("get name");
            if (response.Key != "name")
                throw new ParseException();
            return response.Value;
        }

        /// <summary>
        /// Drops everything up to and including the first '='. If there is no '=', FindIndex gives
        /// -1, nothing is removed and the whole reply is decoded.
        /// </summary>
        private byte[] GetPage(string command)
        {
            Dock.WriteToDosimeter(command + "\r");
            List<byte> page = Dock.ReadBinaryFromDosimeter();
            page.RemoveRange(0, page.FindIndex(b => b == '=') + 1);
            return PageDecode(page).ToArray();
        }

        /// <summary>
        /// Writes only. Its reply is picked up later by a GetPage or FinishPipelineDownload read,
        /// matched purely by order.
        /// </summary>
        private void StartPipelineDownload(string command)
        {
            Dock.WriteToDosimeter(command + "\r");
        }

        private byte[] GetPipelinePage(string command)
        {
            return GetPage(command);
        }

        /// <summary>
        /// Reads the oldest outstanding binary reply and decodes it the same way GetPage does.
        /// </summary>
        private byte[] FinishPipelineDownload()
        {
            List<byte> page = Dock.ReadBinaryFromDosimeter();
            page.RemoveRange(0, page.FindIndex(b => b == '=') + 1);
            return PageDecode(page).ToArray();
        }

        /// <summary>
        /// Keeps only the first character; an empty value throws IndexOutOfRangeException.
        /// </summary>
        private char GetPeakWeighting()
        {
            string weighting = Get("get peak_weighting").Value;
            return weighting[0];
        }

        /// <summary>
        /// Each character is one digit, so "1234" becomes {1,2,3,4}. Any non-digit throws
        /// FormatException.
        /// </summary>
        private int[] GetPin()
        {
            return Array.ConvertAll(Get("get pin").Value.ToCharArray(), (c) => int.Parse(c.ToString(), CultureInfo.InvariantCulture));
        }

        private int GetProjectedCriterionTime()
        {
            return int.Parse(Get("get projected_criterion_time").Value, CultureInfo.InvariantCulture);
        }

        private string GetSerialNumber()
        {
            KeyValuePair<string, string> response = Get("get serial");
            if (response.Key != "serial")
                throw new ParseException();
            return response.Value;
        }

        /// <summary>
        /// Settings are queried only for a named slot; an unnamed slot is returned with just its
        /// empty name set.
        /// </summary>
        private VirtualDosimeter GetVirtualDosimeter(int index)
        {
            VirtualDosimeter currentVD = new VirtualDosimeter();

            currentVD.Name = Get(string.Format("get vd {0} name", index)).Value;

            if (currentVD.Name != string.Empty)
            {
                Dictionary<string, string> settings = GetDict(string.Format("get vd {0} settings", index));

                currentVD.RMS = settings["rms"][0];
                currentVD.Response = settings["rsp"][0];
                currentVD.Threshold = int.Parse(settings["thr"], CultureInfo.InvariantCulture);
                currentVD.UpperLimit = int.Parse(settings["ul"], CultureInfo.InvariantCulture);
                currentVD.Exchange = int.Parse(settings["exc"], CultureInfo.InvariantCulture);
                currentVD.CriterionLevel = int.Parse(settings["cl"], CultureInfo.InvariantCulture);
                currentVD.Leq = int.Parse(settings["leq"], CultureInfo.InvariantCulture);
            }

            return currentVD;
        }

        /// <summary>
        /// The XOR is undone first and COBS unstuffing second; the unstuffing works on the
        /// XOR-restored bytes.
        /// </summary>
        private List<byte> PageDecode(List<byte> input)
        {
            // decode the page from stuffed bytes
            List<byte> decoded = new List<byte>(input);
            for (int i = 0; i < decoded.Count; i++)
            {
                // Reads from input while writing into the copy, which already has the same length.
                decoded[i] = (byte)(input[i] ^ 13);
            }
            decoded = COBS.Unstuff(decoded);
            return decoded;
        }

        /// <summary>
        /// Same parsing rules as GetDict, applied to a string already in hand.
        /// </summary>
        private Dictionary<string, string> ParseCommaSeparatedList(string list)
        {
            string[] entries = list.Split(new char[] { ',' });
            Dictionary<string, string> output = new Dictionary<string, string>();

            foreach (string entry in entries)
            {
                string[] keyValue = entry.Split(new char[] { '=' }, 2);
                output.Add(keyValue[0], keyValue[1]);
            }

            return output;
        }

        /// <summary>
        /// The reply is read and dropped so that the next command reads its own reply.
        /// </summary>
        private void SendCommand(string command)
        {
            Dock.WriteToDosimeter(command + "\r");
            Dock.ReadFromDosimeter();
        }

        /// <summary>
        /// Echoes the command to the console, sends it with its value, and reads and drops the one
        /// reply.
        /// </summary>
        private void Set(string command, string value)
        {
            Console.WriteLine("{0} {1}\r", command, value);
            Dock.WriteToDosimeter(string.Format("{0} {1}\r", command, value));
            Dock.ReadFromDosimeter();
        }

        private void SetDict(string command, Dictionary<string, string> dict)
        {
            // Writes pairs in the dictionary's enumeration order, such as {rms:A, rsp:S} giving
            // "rms=A,rsp=S".
            Set(command, string.Join(",", dict.ToList().ConvertAll(x => string.Format("{0}={1}", x.Key, x.Value))));
        }

        /// <summary>
        /// These setters send the value's ToString text through Set; the boolean ones send "1" or
        /// "0".
        /// </summary>
        private void SetAlertThreshold(int alertThreshold)
        {
            Set("set alert_threshold", alertThreshold.ToString());
        }

        private void SetAutoLock(bool autolock)
        {
            Set("set lock_enabled", autolock ? "1" : "0");
        }

        private void SetAutoRecordThreshold(int autoRecordThreshold)
        {
            Set("set auto_record_threshold", autoRecordThreshold.ToString());
        }

        private void SetCULInterval(int culInterval)
        {
            Set("set cul_interval", culInterval.ToString());
        }

        private void SetCULThreshold(int culThreshold)
        {
            Set("set cul_threshold", culThreshold.ToString());
        }

        private void SetDisableVoiceRecord(bool disableVoiceRecord)
        {
            Set("set disable_voice_record", disableVoiceRecord ? "1" : "0");
        }

        private void SetDisplayOctaveBands(bool displayOctaveBands)
        {
            Set("set display_octave_bands", displayOctaveBands ? "1" : "0");
        }

        private void SetLogInterval(int logInterval)
        {
            Set("set log_interval", logInterval.ToString());
        }

        private void SetLogOctaveBands(int logOctaveBands)
        {
            Set("set log_octave_bands", logOctaveBands.ToString());
        }

        private void SetPin(int[] pin)
        {
            // Digits are concatenated, so {1,2,3,4} is sent as "1234", the form GetPin parses.
            Set("set pin", string.Join("", Array.ConvertAll(pin, x => x.ToString())));
        }

        private void SetPeakWeighting(char peakWeighting)
        {
            Set("set peak_weighting", peakWeighting.ToString());
        }

        private void SetProjectedCriterionTime(int hours)
        {
            Set("set projected_criterion_time", hours.ToString());
        }

        private void SetLiveReadings(DosimeterSettings settings)
        {
            // Active values are sent in list order and padded with 0xff up to the fixed length.
            // Active 3 and 7 with a length of 4 are sent as "3,7,255,255", and more active values
            // than the length are not truncated.
            List<int> values = settings.RunDisplayOptions.Where(x => x.Active).ToList().ConvertAll(x => x.EnumVal);
            while (values.Count < DisplayOption.RUN_READINGS_LENGTH)
            {
                values.Add(0xff);
            }
            Set("set live_readings", string.Join(",", values));
        }

        private void SetHistoryReadings(DosimeterSettings settings)
        {
            // Same padding as SetLiveReadings, using the history list length.
            List<int> values = settings.HistoryDisplayOptions.Where(x => x.Active).ToList().ConvertAll(x => x.EnumVal);
            while (values.Count < DisplayOption.HISTORY_READINGS_LENGTH)
            {
                values.Add(0xff);
            }
            Set("set history_readings", string.Join(",", values));
        }

        /// <summary>
        /// Uses the same settings keys that GetVirtualDosimeter reads back.
        /// </summary>
        private void SetVirtualDosimeter(int index, VirtualDosimeter v)
        {
            Set(string.Format("set vd {0} name", index), v.Name);
            if (v.Name != string.Empty)
            {
                SetDict(string.Format("set vd {0} settings", index), new Dictionary<string, string>
                {
                    { "rms", v.RMS.ToString() },
                    { "rsp", v.Response.ToString() },
                    { "thr", v.Threshold.ToString() },
                    { "ul", v.UpperLimit.ToString() },
                    { "exc", v.Exchange.ToString() },
                    { "cl", v.CriterionLevel.ToString() },
                    { "leq", v.Leq.ToString() },
                });
            }
        }
    }
}

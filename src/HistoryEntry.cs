using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace pelmeDex
{
    /// HistoryEntry stores all information related to a log on the device, including logbook notes and voice notes.
    public class HistoryEntry : IEquatable<HistoryEntry>, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the device's serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's given name. This is unused by the app and is merely a courtesy to the user.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the log's Run ID, which is set on the device at the time of the Start command.
        /// </summary>
        public UInt32 RunId { get; set; }

        /// <summary>
        /// Gets or sets the log's Start Time, which is set on the device at the time of the Start command.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the log's Stop Time, which is set on the device at the time of the Stop command.
        /// This value may indicate the device's time at the time of the Sync, if there are missing Start or Stop 
        /// time stamps.
        /// </summary>
        public DateTime StopTime { get; set; }

        /// <summary>
        /// Gets or sets whether the device's pre-calibration was valid.
        /// </summary>
        public bool PreCalValid { get; set; }

        /// <summary>
        /// Gets or sets whether the device's post-calibration was valid.
        /// </summary>
        public bool PostCalValid { get; set; }

        /// <summary>
        /// Gets or sets the time that the device's pre-calibration was performed.
        /// </summary>
        public DateTime PreCalTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the value of the device's pre-calibration result in units of Decibels.
        /// </summary>
        public double PreCalValue { get; set; }

        /// <summary>
        /// Gets or sets the time that the device's post-calibration was performed.
        /// </summary>
        public DateTime PostCalTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the value of the device's post-calibration result in units of Decibels.
        /// </summary>
        public double PostCalValue { get; set; }

        /// <summary>
        /// Gets or sets the total runtime of the log.
        /// </summary>
        [JsonIgnore] public TimeSpan Runtime { get; set; }

        /// <summary>
        /// Gets or sets whether the device recorded an overload.
        /// </summary>
        public bool OverloadLatch { get; set; }

        /// <summary>
        /// Gets or sets the device's weighting for peak detection.
        /// </summary>
        public char PeakWeighting { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the device's voice note.
        /// </summary>
        public DateTime VoiceNoteTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the duration of the device's voice note.
        /// </summary>
        [JsonIgnore] public TimeSpan VoiceNoteDuration { get; set; }

        /// <summary>
        /// Gets or sets the number of flash memory pages the device's voice note takes.
        /// </summary>
        public int VoiceNotePages { get; set; }

        /// <summary>
        /// Gets or sets the number of voice note flash memory pages that are downloaded to the computer.
        /// </summary>
        public int VoiceNotePagesDownloaded { get; set; }

        /// <summary>
        /// Gets or sets the number of flash memory pages that a device's notes take on the flash.
        /// <para>
        /// Notes are written to flash while the log is collecting, one per page.
        /// A maximum of 50 notes are allowed and thus 50 pages are reserved for them immediately after 
        /// data log pages. If note pages go unused, they can be then used by the log.
        /// </para>
        /// </summary>
        public int NotePages { get; set; }

        /// <summary>
        /// Gets or sets the number of note pages that are downloaded to the computer.
        /// </summary>
        public int NotePagesDownloaded { get; set; }

        /// <summary>
        /// Gets or sets the index of the next note, which is used to remap logbook notes to timestamps on the flash.
        /// <para>
        /// The index is not tracked as part of the JSON serialization process, but instead the notes are sorted by time
        /// on the computer and each are assigned an index at runtime.
        /// </para>
        /// </summary>
        [JsonIgnore] public int NextNoteIndex { get; set; }

        /// <summary>
        /// Gets or sets the total number of flash pages needed for this log's data.
        /// </summary>
        public int LogPages { get; set; }

        /// <summary>
        /// Gets or sets the number of log pages that have been downloaded to the computer.
        /// </summary>
        public int LogPagesDownloaded { get; set; }

        /// <summary>
        /// Gets or sets the list of virtual dosimeters used by this log that were stored on the device at the time of sync.
        /// </summary>
        public List<HistoryVirtualDosimeter> VirtualDosimeters { get; set; }

        /// <summary>
        /// Gets or sets the observable list of virtual dosimeters that have been modified after the log was downloaded in the app.
        /// <para>
        /// When the log is downloaded initially, this list will contain the same virtual dosimeters as the VirtualDosimeters list.
        /// </para>
        /// </summary>
        [JsonIgnore] public ObservableCollection<HistoryVirtualDosimeter> ModifiedVirtualDosimeters { get; set; } = new ObservableCollection<HistoryVirtualDosimeter>();

        /// <summary>
        /// Gets the runtime according to the most recently updated runtime value of the modified virtual dosimeters.
        /// </summary>
        [JsonIgnore] public TimeSpan ModifiedRuntime
        {
            // Takes the first modified dosimeter as the runtime source and gives zero when none
            // exist.
            get => ModifiedVirtualDosimeters.Count > 0 ? ModifiedVirtualDosimeters[0].Runtime : new TimeSpan();
        }
        
        /// <summary>
        /// Gets or sets the projected criterion time in hours that is stored as part of the JSON file.
        /// </summary>
        public int ProjectedCriterionTime { get; set; } = 8;

        /// <summary>
        /// Gets or sets the list of audio records for the log.
        /// </summary>
        public List<AudioRecord> AudioRecords { get; set; } = new List<AudioRecord>();

        /// <summary>
        /// Gets or sets an observable list of offset zones created by the user for this log.
        /// </summary>
        public ObservableCollection<OffsetZone> OffsetZones { get; set; } = new ObservableCollection<OffsetZone>();

        /// <summary>
        /// Gets or sets a dictionary containing the key-value pairs of the extra fields read from the device's flash memory upon download.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Checks the Serial Numbers and Run IDs of two HistoryEntries to determine whether they represent the same on the device.
        /// </summary>
        /// <param name="other"></param>
        /// <returns>True if the entries have the same Serial Number and Run ID.</returns>
        public bool Equals(HistoryEntry other) 
        {
            // Identity is serial number plus run ID only, so a redownloaded log matches its stored
            // entry even if other fields differ. A null other throws. Equals(object) and
            // GetHashCode are not overridden, so hash-based collections do not use this rule.
            return this.SerialNumber == other.SerialNumber && this.RunId == other.RunId;
        }

        /// <summary>
        /// Expresses the ratio of the post-cal value to the pre-cal value in decibels.
        /// </summary>
        /// <returns>The "calibration difference" in decibels (10 * log10(post-cal / pre-cal)).</returns>
        public double GetCalDifference()
        {
            // PreCalValue of zero gives infinity or NaN, not an exception. For example, post 94.5
            // and pre 94.0 give 10·log10(1.0053) ≈ 0.023.
            return 10.0*Math.Log10(this.PostCalValue/this.PreCalValue);
        }

        /* The following are used for data binding to UI elements */
        public event PropertyChangedEventHandler PropertyChanged;
        
        private bool hasNotes;
        /// <summary>
        /// Set by the owner, not derived from the note page counts, so it must be updated whenever
        /// the notes change.
        /// </summary>
        [JsonIgnore]
        public bool HasNotes
        {
            get => hasNotes;
            set
            {
                hasNotes = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNotes)));
            }
        }
        
        /// <summary>
        /// Public so code outside can raise change notices for properties that have no notifying
        /// setter.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Computed values don't notify, so bindings refresh only when OnPropertyChanged is called
        /// for them.
        /// </summary>
        [JsonIgnore] public bool HasVoiceNote => VoiceNotePages > 0;

        [JsonIgnore] public bool HasAudio => AudioRecords.Count > 0;

        /// <summary>
        /// Carries Runtime through JSON, because the TimeSpan itself is ignored by the serializer.
        /// The double keeps fractions of a second, unlike OffsetZone.
        /// </summary>
        public double RuntimeSeconds
        {
            get => Runtime.TotalSeconds; 
            set => Runtime = TimeSpan.FromSeconds(value); 
        }

        /// <summary>
        /// Same role as RuntimeSeconds for the ignored VoiceNoteDuration.
        /// </summary>
        public double VoiceNoteDurationSeconds 
        { 
            get => VoiceNoteDuration.TotalSeconds; 
            set => VoiceNoteDuration = TimeSpan.FromSeconds(value); 
        }
    }
}

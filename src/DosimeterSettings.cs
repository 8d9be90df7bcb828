/*
 * Holds the configurable state of a dosimeter for a settings screen: which readings appear on the
 * run and history displays, the virtual dosimeters, the PIN, logging, thresholds and feature
 * switches. The constructor subscribes to every display option so that the counts of active
 * options stay current. It also watches the virtual dosimeter list, so any item renamed to an
 * empty name is moved toward the end. Numeric limits are checked through IDataErrorInfo, which a
 * binding queries per property; the setters themselves accept any value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace pelmeDex
{
    public class DosimeterSettings : INotifyPropertyChanged, IDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public const int PinLength = 4;

        /// <summary>
        /// Recomputed only by the handlers attached in the constructor. Every option starts
        /// inactive, so zero is correct until some Active flag changes.
        /// </summary>
        int runDisplayOptionCount;
        public int RunDisplayOptionCount
        {
            get
            {
                return runDisplayOptionCount;
            }
        }
        /// <summary>
        /// The order here is the order shown. The constructor hooks only the options present when
        /// it runs, so options in a collection assigned later are not counted.
        /// </summary>
        public ObservableCollection<DisplayOption> RunDisplayOptions { get; set; } = new ObservableCollection<DisplayOption>() {
            new DisplayOption((int)Readings.ReadingId.TWA,     false),
            new DisplayOption((int)Readings.ReadingId.noise,   false),
            new DisplayOption((int)Readings.ReadingId.dose,    false),
            new DisplayOption((int)Readings.ReadingId.dose100, false),
            new DisplayOption((int)Readings.ReadingId.dose90,  false),
            new DisplayOption((int)Readings.ReadingId.texp,    false),
            new DisplayOption((int)Readings.ReadingId.L90,     false),
            new DisplayOption((int)Readings.ReadingId.Lmin,    false),
            new DisplayOption((int)Readings.ReadingId.Lmax,    false),
            new DisplayOption((int)Readings.ReadingId.Lpeak,   false),
            new DisplayOption((int)Readings.ReadingId.Lpk,     false),
            new DisplayOption((int)Readings.ReadingId.SEL_90,  false),
            new DisplayOption((int)Readings.ReadingId.SEL_max, false),
            new DisplayOption((int)Readings.ReadingId.CUL,     false),
            new DisplayOption((int)Readings.ReadingId.CUL_5,   false),
            new DisplayOption((int)Readings.ReadingId.CUL_10,  false),
            new DisplayOption((int)Readings.ReadingId.pTWA,    false),
            new DisplayOption((int)Readings.ReadingId.pDose,   false),
        };

        int historyDisplayOptionCount;
        public int HistoryDisplayOptionCount
        {
            get
            {
                return historyDisplayOptionCount;
            }
        }
        /// <summary>
        /// A BindingList, but handled the same way as the run options: its items are hooked once in
        /// the constructor and counted by scanning the whole list.
        /// </summary>
        public BindingList<DisplayOption> HistoryDisplayOptions { get; set; } = new BindingList<DisplayOption>() {
            new DisplayOption((int)Readings.ReadingId.noise,   false),
            new DisplayOption((int)Readings.ReadingId.dose,    false),
            new DisplayOption((int)Readings.ReadingId.dose100, false),
            new DisplayOption((int)Readings.ReadingId.dose90,  false),
            new DisplayOption((int)Readings.ReadingId.texp,    false),
            new DisplayOption((int)Readings.ReadingId.L90,     false),
            new DisplayOption((int)Readings.ReadingId.Lmin,    false),
            new DisplayOption((int)Readings.ReadingId.Lmax,    false),
            new DisplayOption((int)Readings.ReadingId.Lpeak,   false),
            new DisplayOption((int)Readings.ReadingId.Lpk,     false),
            new DisplayOption((int)Readings.ReadingId.SEL_90,  false),
            new DisplayOption((int)Readings.ReadingId.SEL_max, false),
            new DisplayOption((int)Readings.ReadingId.CUL,     false),
            new DisplayOption((int)Readings.ReadingId.CUL_5,   false),
            new DisplayOption((int)Readings.ReadingId.CUL_10,  false),
            new DisplayOption((int)Readings.ReadingId.pTWA,    false),
            new DisplayOption((int)Readings.ReadingId.pDose,   false),
        };

        /// <summary>
        /// Has only a getter, so the collection the constructor subscribed to stays in place;
        /// membership changes are tracked by VirtualDosimeters_CollectionChanged.
        /// </summary>
        public ObservableCollection<VirtualDosimeter> VirtualDosimeters { get; } = new ObservableCollection<VirtualDosimeter>();

        public const int MaxVirtualDosimeters = 4;

        int[] pin;
        public int[] PIN
        {
            get { return pin; }
            set
            {
                pin = value;
                OnPropertyChanged("PIN");
            }
        }

        /// <summary>
        /// Unlike the backed properties, these auto-properties raise no PropertyChanged, so a view
        /// bound to them is not told about changes made in code.
        /// </summary>
        public bool AutoLock { get; set; }

        public bool DisplayOctaveBands { get; set; }

        int logOctaveBands;
        public int LogOctaveBands
        {
            get { return logOctaveBands; }
            set
            {
                logOctaveBands = value;
                OnPropertyChanged("LogOctaveBands");
            }
        }

        int logInterval;
        public int LogInterval
        {
            get { return logInterval; }
            set
            {
                logInterval = value;
                OnPropertyChanged("LogInterval");
            }
        }

        int autoRecordThreshold;
        public int AutoRecordThreshold
        {
            get { return autoRecordThreshold; }
            set
            {
                autoRecordThreshold = value;
                OnPropertyChanged("AutoRecordThreshold");
            }
        }

        int alertThreshold;
        public int AlertThreshold
        {
            get { return alertThreshold; }
            set
            {
                alertThreshold = value;
                OnPropertyChanged("AlertThreshold");
            }
        }

        char peakWeighting;
        public char PeakWeighting
        {
            get { return peakWeighting; }
            set
            {
                peakWeighting = value;
                OnPropertyChanged("PeakWeighting");
            }
        }

        public bool DisableVoiceRecord { get; set; }
        public bool DisableBluetooth { get; set; }
        public bool DisableAudioRecord { get; set; }

        public int CULThreshold { get; set; }
        public int CULInterval { get; set; }

        public int ProjectedCriterionTime { get; set; }

        /// <summary>
        /// Null means there is no error for the object as a whole; every check is made per property
        /// through the indexer below.
        /// </summary>
        public string Error { get { return null; } }

        /// <summary>
        /// Returns an empty string when the named property is valid or has no rule, and a message
        /// otherwise. For AutoRecordThreshold, zero is accepted as well as 80 to 140, so 0 and 95
        /// pass while 50 fails. For CULInterval, 5 fails and 10 passes.
        /// </summary>
        public string this[string columnName] {
            get {
                switch (columnName) {
                    case "AutoRecordThreshold":
                        if (!(AutoRecordThreshold == 0 || (AutoRecordThreshold >= 80  && AutoRecordThreshold <= 140))) {
                            return "Auto record threshold must be between 80 and 140 dB";
                        }
                        break;
                    case "AlertThreshold":
                        if (!(AlertThreshold >= 0 && AlertThreshold <= 255)) {
                            return "Alert threshold must be between 0 and 255";
                        }
                        break;
                    case "CULThreshold":
                        if (!(CULThreshold >= 80 && CULThreshold <= 140)) {
                            return "CUL threshold must be between 80 and 140 dB";
                        }
                        break;
                    case "CULInterval":
                        if (!(CULInterval >= 10 && CULInterval <= 65535)) {
                            return "CUL interval must be between 10 and 65535 seconds";
                        }
                        break;
                    case "ProjectedCriterionTime":
                        if (!(ProjectedCriterionTime >= 1 && ProjectedCriterionTime <= 24)) {
                            return "pTWA/pDose criterion time must be between 1 and 24 hours";
                        }
                        break;
                }
                return string.Empty;
            }
        }
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public DosimeterSettings()
        {
            // Subscribed before any dosimeter is added, so every item added later gets its Name
            // watcher.
            VirtualDosimeters.CollectionChanged += VirtualDosimeters_CollectionChanged;
            var runDOs = RunDisplayOptions;
            foreach (var o in runDOs) {
                // Each handler recounts the whole list instead of adding or subtracting one, so
                // setting Active to the value it already has still leaves a correct count. EnumVal
                // changes are ignored.
                o.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args) {
                    if (args.PropertyName == "Active") {
                        runDisplayOptionCount = RunDisplayOptions.Count(x => x.Active == true);
                        OnPropertyChanged("RunDisplayOptionCount");
                    }
                };
            }
            var historyDOs = HistoryDisplayOptions;
            foreach (var i in historyDOs) {
                i.PropertyChanged += delegate (object sender, PropertyChangedEventArgs args) {
                    if (args.PropertyName == "Active") {
                        historyDisplayOptionCount = HistoryDisplayOptions.Count(x => x.Active == true);
                        OnPropertyChanged("HistoryDisplayOptionCount");
                    }
                };
            }
        }

        /// <summary>
        /// Detaches from removed items and attaches to added ones, so only current members can
        /// trigger condensing. A Move reports the moved item in both OldItems and NewItems. The
        /// item is therefore detached and then attached again, which leaves it with a single
        /// subscription.
        /// </summary>
        private void VirtualDosimeters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (VirtualDosimeter v in e.OldItems)
                {
                    v.PropertyChanged -= VirtualDosimeter_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (VirtualDosimeter v in e.NewItems)
                {
                    v.PropertyChanged += VirtualDosimeter_PropertyChanged;
                }
            }
        }

        private void VirtualDosimeter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a rename to exactly the empty string triggers condensing; other property
            // changes and non-empty names are ignored.
            if (e.PropertyName == "Name")
            {
                if ((sender as VirtualDosimeter).Name == "")
                {
                    CondenseVirtualDosimeters();
                }
            }
        }

        /// <summary>
        /// Gathers dosimeters with empty names at the end of the list, while the non-empty ones
        /// keep their relative order.
        /// </summary>
        private void CondenseVirtualDosimeters()
        {
            // The last item is never tested. Walking backwards, a move only shifts items that were
            // already tested, so no empty name is skipped.
            for (int i = VirtualDosimeters.Count - 2; i >= 0; i--)
            {
                if (VirtualDosimeters[i].Name == "")
                {
                    // Example with names A, empty, B, empty: i starts at 2 (B is kept). At i = 1
                    // the item is empty, so it moves to the end, giving A, B, empty, empty. At i =
                    // 0, A is kept. Each Move raises CollectionChanged, which resubscribes the
                    // moved item.
                    VirtualDosimeters.Move(i, VirtualDosimeters.Count - 1);
                }
            }
        }

    }

}

using System;
using System.Windows;
using System.Windows.Controls;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// Interaction logic for ZoneDialog.xaml
    /// </summary>
    public partial class ZoneDialog : Window
    {
        /// <summary>
        /// Starting Hour.
        /// </summary>
        public int StartHour { get; set; }

        /// <summary>
        /// Starting Minute.
        /// </summary>
        public int StartMinute { get; set; }

        /// <summary>
        /// Starting Second.
        /// </summary>
        public int StartSecond { get; set; }

        /// <summary>
        /// Ending Hour.
        /// </summary>
        public int EndHour { get; set; }

        /// <summary>
        /// Ending Minute.
        /// </summary>
        public int EndMinute { get; set; }

        /// <summary>
        /// Ending Second.
        /// </summary>
        public int EndSecond { get; set; }

        /// <summary>
        /// Indicates this is an Exclusion Zone, not an Offset Zone.
        /// </summary>
        public bool IsExclusion { get; set; }

        /// <summary>
        /// The offset, in dB, to add to the reading.
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// Start time, in hh:mm:ss format.
        /// </summary>
        public TimeSpan Start
        {
            // Throws if the parts together exceed the TimeSpan range; values such as minutes above
            // 59 roll over into hours.
            get
            {
                return new TimeSpan(StartHour,StartMinute,StartSecond);
            }
            set
            {
                // TotalHours is used rather than Hours so spans of a day or more keep all their
                // hours; for 1 day 2 h 3 min 4 s this gives 26, 3, 4.
                StartHour = (int)Math.Floor(value.TotalHours);
                StartMinute = value.Minutes;
                StartSecond = value.Seconds;
            }
        }

        /// <summary>
        /// Stop time, in hh:mm:ss format.
        /// </summary>
        public TimeSpan End
        {
            get
            {
                return new TimeSpan(EndHour,EndMinute,EndSecond);
            }
            set
            {
                // Same split as Start: 25:30:00 becomes EndHour 25, EndMinute 30, EndSecond 0.
                EndHour = (int)Math.Floor(value.TotalHours);
                EndMinute = value.Minutes;
                EndSecond = value.Seconds;
            }
        }

        /// <summary>
        /// Constructs the Zone Dialog.
        /// </summary>
        public ZoneDialog()
        {
            InitializeComponent();
            // Bound once loaded: the properties have no change notice, and callers set them after
            // construction.
            Loaded += delegate { this.DataContext = this; };
        }

        /// <summary>
        /// Confirmation of the new zone
        /// </summary>
        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}

/*
 * Keeps an automatic start and stop moment, plus an enable flag for each, with PropertyChanged
 * notices for data binding. The separate date and time views let one picker change the day and
 * another change the clock time. Each view's setter writes through the full AutoStart or AutoStop
 * property, so a single change announces the full value and both views.
 */
using System;
using System.ComponentModel;

namespace pelmeDex
{
    public class DosimeterSchedule : INotifyPropertyChanged
    {
        DateTime autoStart;
        public DateTime AutoStart
        {
            get { return autoStart; }
            set
            {
                autoStart = value;
                OnPropertyChanged("AutoStart");
                // The date and time views have no fields of their own, so their change notices
                // must be raised here whenever the underlying value moves.
                OnPropertyChanged("AutoStartDate");
                OnPropertyChanged("AutoStartTime");
            }
        }

        public DateTime AutoStartDate
        {
            get
            {
                return AutoStart;
            }
            set
            {
                // Only the day of the incoming value is used: with a current start at 08:30,
                // picking a new day gives that day at 08:30.
                AutoStart = value.Date + AutoStart.TimeOfDay;
            }
        }

        public DateTime AutoStartTime
        {
            get
            {
                return AutoStart;
            }
            set
            {
                // Keeps the current day and takes only the clock part of the incoming value,
                // whatever date it carries.
                AutoStart = AutoStart.Date + value.TimeOfDay;
            }
        }

        DateTime autoStop;
        public DateTime AutoStop
        {
            get { return autoStop; }
            set
            {
                autoStop = value;
                OnPropertyChanged("AutoStop");
                OnPropertyChanged("AutoStopDate");
                OnPropertyChanged("AutoStopTime");
            }
        }

        public DateTime AutoStopDate
        {
            get
            {
                return AutoStop;
            }
            set
            {
                AutoStop = value.Date + AutoStop.TimeOfDay;
            }
        }

        public DateTime AutoStopTime
        {
            get
            {
                return AutoStop;
            }
            set
            {
                AutoStop = AutoStop.Date + value.TimeOfDay;
            }
        }

        bool autoStartEnabled;
        public bool AutoStartEnabled
        {
            get { return autoStartEnabled; }
            set { autoStartEnabled = value; OnPropertyChanged("AutoStartEnabled"); }
        }

        bool autoStopEnabled;
        public bool AutoStopEnabled
        {
            get { return autoStopEnabled; }
            set { autoStopEnabled = value; OnPropertyChanged("AutoStopEnabled"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Holds one docked dosimeter's slot, name and serial number, plus its busy, success and
 * download-progress state, for a bound device list. Each settable property stores its value and
 * then raises PropertyChanged with its own name, so bound views refresh. The slot number is fixed
 * at construction.
 */
using System.ComponentModel;

namespace pelmeDex
{
    /// <summary>
    /// One dosimeter found in a dock slot, shown in the device list. Busy, success and download
    /// progress are set while the dock works with it.
    /// </summary>
    public class DosimeterIdentifier : INotifyPropertyChanged
    {
        public DosimeterIdentifier(int dockPosition, string name, string serialNumber)
        {
            DockPosition = dockPosition;
            // The fields are set directly, so construction raises no PropertyChanged.
            this.name = name;
            this.serialNumber = serialNumber;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // With no subscriber, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int DockPosition { get; }

        string name;
        public string Name
        {
            get { return name; }
            // The string must match the property name for a binding to pick up the change. The
            // event fires even when the new value equals the old one.
            set { name = value; OnPropertyChanged("Name"); }
        }

        string serialNumber;
        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; OnPropertyChanged("SerialNumber"); }
        }

        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; OnPropertyChanged("IsBusy"); }
        }

        bool isSuccess;
        public bool IsSuccess
        {
            get { return isSuccess; }
            set { isSuccess = value; OnPropertyChanged("IsSuccess"); }
        }

        DownloadProgress progress;
        public DownloadProgress Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged("Progress"); }
        }
    }
}

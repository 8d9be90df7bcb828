/*
 * Bindable progress record: Percent and Status raise PropertyChanged on every set, even when the
 * value is unchanged. A new instance starts at 0 percent with Status InProgress, and both
 * constructor assignments go through the setters.
 */
using System.ComponentModel;

namespace pelmeDex
{
    public class UpdateProgress : INotifyPropertyChanged, IPercentProgress
    {
        public UpdateProgress()
        {
            this.Percent = 0;
            this.Status = UpdateStatus.InProgress;
        }

        private double percent;
        public double Percent
        {
            get
            {
                return percent;
            }
            set
            {
                percent = value;
                OnPropertyChanged("Percent");
            }
        }

        private UpdateStatus status;

        public UpdateStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local means a subscriber removed between the null check and
            // the call can't cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

/*
 * Holds an update progress percentage and raises PropertyChanged for Percent on every set, even
 * when the value is unchanged, so that a bound display refreshes.
 */
using System.ComponentModel;

namespace pelmeDex
{
    public class SquirrelUpdateProgress : IPercentProgress, INotifyPropertyChanged
    {
        private double percent = 0;

        public double Percent
        {
            get
            {
                return percent;
            }
            set
            {
                percent = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Percent"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

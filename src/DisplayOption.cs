/*
 * Holds one selectable reading for a display list: an integer taken from a reading enum and an
 * on/off flag. Each setter raises PropertyChanged, even when the value is unchanged, so bound
 * views and an owning settings object can react.
 */
using System.ComponentModel;

namespace pelmeDex
{
    public class DisplayOption : INotifyPropertyChanged
    {
        public DisplayOption(int enumInt, bool isActive)
        {
            EnumVal = enumInt;
            Active = isActive;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a subscriber removed between the null test and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public static int RUN_READINGS_LENGTH = 9;
        public static int HISTORY_READINGS_LENGTH = 7;

        int enumVal;
        public int EnumVal
        {
            get { return enumVal; }
            set
            {
                enumVal = value;
                OnPropertyChanged("EnumVal");
            }
        }

        bool active;
        public bool Active
        {
            get { return active; }
            set
            {
                active = value;
                OnPropertyChanged("Active");
            }
        }
    }
}

/*
 * Holds two integer format choices in a modal window that binds to itself. Each setter raises
 * PropertyChanged so bound controls follow changes made in code, and confirming closes the window
 * with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// Interaction logic for DateTimeDialog.xaml
    /// </summary>
    public partial class DateTimeDialog : Window, INotifyPropertyChanged
    {
        private int timeFormat;

        private int dateFormat;

        public int TimeFormat
        {
            get { return this.timeFormat; }
            set { 
                this.timeFormat = value;
                OnPropertyChanged("TimeFormat");
            }
        }

        public int DateFormat
        {
            get { return this.dateFormat; }
            set { 
                this.dateFormat = value;
                OnPropertyChanged("DateFormat");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) { 
            // The handler is read into a local once, so a subscriber removed after the null check
            // cannot leave a null delegate to be called.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public DateTimeDialog()
        {
            // DataContext is set before InitializeComponent, so bindings in the markup resolve
            // against this window as soon as they are created.
            this.DataContext = this;
            InitializeComponent();
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

    }
}

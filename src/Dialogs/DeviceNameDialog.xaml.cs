/*
 * Edits a single string, NewName, in a modal window bound to itself. Its setter raises
 * PropertyChanged so controls follow changes made in code, and confirming returns DialogResult
 * true to the caller of ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace pelmeDex.Dialogs
{
    ///<summary>
    ///Interaction logic for DeviceNameDialog.xaml
    ///</summary>
    public partial class DeviceNameDialog : Window, INotifyPropertyChanged
    {
        private string newName;

        public string NewName
        {
            get { return this.newName; }
            set
            {
                this.newName = value;
                OnPropertyChanged("NewName");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local once, so removing the last subscriber between the
            // check and the call cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Construct the device name dialog.
        /// </summary>
        public DeviceNameDialog()
        {
            // DataContext comes first, so bindings created by InitializeComponent attach straight
            // to this window.
            this.DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Method triggered when the confirmation button is pressed.
        /// </summary>
        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}

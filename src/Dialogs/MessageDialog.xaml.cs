/*
 * Shows a message in a window whose text, text colour and Cancel visibility are set through
 * properties that forward to the named controls.
 */
using System.Windows;
using System.Windows.Media;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// A message with OK and, unless ShowCancel is cleared, Cancel. OK closes with true.
    /// </summary>
    public partial class MessageDialog : Window
    {
        public MessageDialog()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        public bool ShowCancel
        {
            get { return CancelButton.Visibility == Visibility.Visible; }
            // Collapsed rather than Hidden, so the absent button takes no layout space.
            set { CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Brush TextColor
        {
            get { return MessageText.Foreground; }
            set { MessageText.Foreground = value; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return true.
            this.DialogResult = true;
        }
    }
}

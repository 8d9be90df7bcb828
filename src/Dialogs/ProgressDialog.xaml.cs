using System.Windows;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// A message over a bar that follows Progress; the caller closes it.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        public IPercentProgress Progress
        {
            get { return ProgressBar.DataContext as IPercentProgress; }
            set { ProgressBar.DataContext = value; }
        }
    }
}

using System.Windows;
using System.Media;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// Interaction logic for NoteDialog.xaml
    /// </summary>
    public partial class NoteDialog : Window
    {
        /// <summary>
        /// Null until the caller sets it.
        /// </summary>
        public string Text { get; set; }
        public bool Delete { get; set; }

        /// <summary>
        /// Defaults to true, so callers must clear it before showing the dialog to hide the delete
        /// option.
        /// </summary>
        public bool ShowDelete { get; set; } = true;

        /// <summary>
        /// Construct the note dialog.
        /// </summary>
        public NoteDialog()
        {
            InitializeComponent();
            // Bound once loaded: the properties have no change notice, and callers set them after
            // construction.
            Loaded += delegate { this.DataContext = this; };
        }

        /// <summary>
        /// Method triggered when the confirmation button is pressed.
        /// </summary>
        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // Delete is set before DialogResult because assigning DialogResult closes the window;
            // the caller must read Delete even though ShowDialog returns false.
            this.Delete = true;
            this.DialogResult = false;
        }
    }
}

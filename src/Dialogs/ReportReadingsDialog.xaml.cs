/*
 * Shows a checklist of reading options in a modal window bound to itself. ReportDisplayOptions
 * starts with seventeen DisplayOption entries, all inactive. A caller marks entries active before
 * ShowDialog and reads their Active flags after a true result; the dialog itself only confirms or
 * cancels.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// Interaction logic for ReportReadingsDialog.xaml
    /// </summary>
    public partial class ReportReadingsDialog : Window
    {

        /// <summary>
        /// Entries appear in this fixed order, the same sequence as the default ReportReadings
        /// setting; ReportFieldsDialog matches them to saved readings by EnumVal.
        /// </summary>
        public ObservableCollection<DisplayOption> ReportDisplayOptions { get; set; } = new ObservableCollection<DisplayOption>()
        {
            new DisplayOption(0             , false),
            new DisplayOption(1             , false),
            new DisplayOption(2             , false),
            new DisplayOption(7             , false),
            new DisplayOption(5             , false),
            new DisplayOption(6             , false),
            new DisplayOption(4             , false),
            new DisplayOption(10            , false),
            new DisplayOption(11            , false),
            new DisplayOption(9             , false),
            new DisplayOption(8             , false),
            new DisplayOption(12            , false),
            new DisplayOption(13            , false),
            new DisplayOption(14            , false),
            new DisplayOption(15            , false),
            new DisplayOption(16            , false),
            new DisplayOption(17            , false),
        };

        public ReportReadingsDialog()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}

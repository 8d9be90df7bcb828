/*
 * Collects report header text, a logo and export choices for one Report, then saves them back. The
 * constructor reads the selected readings from settings and builds the window, then
 * LoadFromSettings fills each field from the report's history or, where a key is absent, from the
 * user defaults, and records the starting values. OnConfirm runs SaveToSettings, which always
 * writes the fields to the history and the readings and PDF flag to settings, and copies other
 * values to the defaults only when UpdateDefaults is set. SelectReadings_Click edits the Readings
 * set through a nested ReportReadingsDialog.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace pelmeDex.Dialogs
{
    /// <summary>
    /// Interaction logic for ReportFieldsDialog.xaml
    /// </summary>
    public partial class ReportFieldsDialog : Window, IReportFields
    {
        /// <summary>
        /// Supplies History.Fields, which are read at load and overwritten on confirm, and the
        /// history passed to HistoryManager for the logo.
        /// </summary>
        private Report report;

        /// <summary>
        /// Snapshot of each editable value as loaded, so that with UpdateDefaults only values the
        /// user actually changed become new defaults.
        /// </summary>
        private string originalTitle;
        private string originalCompany;
        private string originalLocation;
        private string originalSubject;
        private string originalManager;
        private string originalCalibrator;
        private string originalComments;
        private string originalLogoPath;

        public string ReportTitle { get; set; }
        public string Company { get; set; }
        public string Location { get; set; }
        public string Subject { get; set; }
        public string Manager { get; set; }
        public string Calibrator { get; set; }
        public string Comments { get; set; }
        public string LogoPath { get; set; }
        public bool HasLogs { get; set; }
        public bool ExportGraph { get; set; }
        public bool HasModifications { get; set; }
        public bool ExportOriginal { get; set; }
        public bool ExportModified { get; set; }
        public bool ExportBoth { get; set; }
        public bool ExportOriginalCombined { get; set; }
        public bool ExportModifiedCombined { get; set; }
        public bool ExportBothCombined { get; set; }
        public bool ExportPdf { get; set; }
        public bool UpdateDefaults { get; set; }
        /// <summary>
        /// Derived from MultipleRuns with no setter, so it changes only when MultipleRuns does.
        /// </summary>
        public bool SingleRun
        {
            get
            {
                return !this.MultipleRuns;
            }
        }

        public bool MultipleRuns { get; set; }
        public bool IndividualLogs { get; set; }
        /// <summary>
        /// Selected reading codes, kept sorted and free of duplicates; adding a code twice leaves
        /// one copy, and joining them on save writes them in ascending order.
        /// </summary>
        public SortedSet<int> Readings = new SortedSet<int>();

        /// <summary>
        /// multipleRuns, hasModifications and hasLogs decide which export choices LoadFromSettings
        /// may take from settings and which it forces to fixed values.
        /// </summary>
        public ReportFieldsDialog(Report report, bool multipleRuns, bool hasModifications, bool hasLogs)
        {
            this.report = report;
            HasLogs = hasLogs;
            HasModifications = hasModifications;
            MultipleRuns = multipleRuns;
            ExportPdf = Properties.Settings.Default.ExportPdf;
            // The setting is a comma list; empty pieces, such as one after a trailing comma, are
            // dropped, but a non-numeric piece makes int.Parse throw FormatException and the
            // dialog is not built.
            foreach (string reading in Properties.Settings.Default.ReportReadings.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Readings.Add(int.Parse(reading));
            }
            // InitializeComponent must run before LoadFromSettings, which sets the named Logo
            // element that exists only afterwards.
            InitializeComponent();
            LoadFromSettings();
            // Set last because the properties raise no change event: bindings read the values when
            // they attach, so everything must already be loaded.
            this.DataContext = this;
        }

        private void LoadFromSettings()
        {
            // History values win over user defaults key by key; for example, a history holding
            // only Title takes its title from the history and the other six fields from settings.
            Dictionary<string, string> fields = report.History.Fields;
            ReportTitle = fields.ContainsKey("Title") ? fields["Title"] : Properties.Settings.Default.ReportTitle;
            Company = fields.ContainsKey("Company") ? fields["Company"] : Properties.Settings.Default.ReportCompany;
            Location = fields.ContainsKey("Location") ? fields["Location"] : Properties.Settings.Default.ReportLocation;
            Subject = fields.ContainsKey("Subject") ? fields["Subject"] : Properties.Settings.Default.ReportSubject;
            Manager = fields.ContainsKey("Manager") ? fields["Manager"] : Properties.Settings.Default.ReportManager;
            Calibrator = fields.ContainsKey("Calibrator") ? fields["Calibrator"] : Properties.Settings.Default.ReportCalibrator;
            Comments = fields.ContainsKey("Comments") ? fields["Comments"] : Properties.Settings.Default.ReportComments;

            // File.Exists is false for a null or empty path as well as a missing file, so any
            // unusable history logo falls back to the default path.
            LogoPath = HistoryManager.Instance.GetLogo(report.History);
            if (!File.Exists(LogoPath))
            {
                LogoPath = Properties.Settings.Default.LogoPath;
            }
            // Checked again because the default path may be missing too; then no image is shown,
            // though LogoPath keeps the default value.
            if (File.Exists(LogoPath))
            {
                Logo.Source = LoadBitmap(this.LogoPath);
            }

            // Taken after the fallbacks, so values that came from settings count as unchanged
            // unless edited.
            originalLogoPath = LogoPath;
            originalTitle = ReportTitle;
            originalCompany = Company;
            originalLocation = Location;
            originalSubject = Subject;
            originalManager = Manager;
            originalCalibrator = Calibrator;
            originalComments = Comments;

            // With no logs the graph choice is forced off; SaveToSettings skips ExportGraph in
            // that case, so the stored preference survives.
            ExportGraph = HasLogs ? Properties.Settings.Default.ExportGraph : false;
            IndividualLogs = MultipleRuns ? Properties.Settings.Default.IndividualLogs : false;
            
            // Exactly one of the three summary choices ends true: "Modified" and "Both" must match
            // the stored text exactly, and any other text, including the default "Original",
            // selects Original.
            if (HasModifications)
            {
                ExportModified = false;
                ExportOriginal = false;
                ExportBoth = false;
                if (Properties.Settings.Default.ExportSummary == "Modified")
                {
                    ExportModified = true;
                }
                else if (Properties.Settings.Default.ExportSummary == "Both")
                {
                    ExportBoth = true;
                }
                else
                {
                    ExportOriginal = true;
                }
            }
            else
            {
                // Without modifications only the original summary applies, so Original is forced.
                ExportModified = false;
                ExportBoth = false;
                ExportOriginal = true;
            }

            // The combined choices follow the same stored ExportSummary text, but only with both
            // several runs and modifications; otherwise Original is forced.
            if (MultipleRuns && HasModifications)
            {
                ExportModifiedCombined = false;
                ExportOriginalCombined = false;
                ExportBothCombined = false;
                if (Properties.Settings.Default.ExportSummary == "Modified")
                {
                    ExportModifiedCombined = true;
                }
                else if (Properties.Settings.Default.ExportSummary == "Both")
                {
                    ExportBothCombined = true;
                }
                else
                {
                    ExportOriginalCombined = true;
                }
            }
            else
            {
                ExportModifiedCombined = false;
                ExportBothCombined = false;
                ExportOriginalCombined = true;
            }
        }

        private BitmapImage LoadBitmap(String path)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image holds no open handle on it
            // afterwards. The Uri is built from the LogoPath property, and a relative path makes
            // the Uri constructor throw.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(this.LogoPath);
            bitmap.EndInit();
            return bitmap;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // Settings are written before DialogResult closes the window, so they are already
            // saved when ShowDialog returns true.
            SaveToSettings();
            this.DialogResult = true;
        }

        private void SaveToSettings()
        {
            // The indexer adds or replaces each key, so all seven fields are stored, including
            // empty ones.
            report.History.Fields["Title"] = ReportTitle;
            report.History.Fields["Company"] = Company;
            report.History.Fields["Location"] = Location;
            report.History.Fields["Subject"] = Subject;
            report.History.Fields["Manager"] = Manager;
            report.History.Fields["Calibrator"] = Calibrator;
            report.History.Fields["Comments"] = Comments;
            HistoryManager.Instance.Save(report.History);
            HistoryManager.Instance.SetLogo(report.History, LogoPath);

            // Readings and the PDF flag are saved on every confirm, whatever UpdateDefaults says;
            // a set holding 4, 0 and 2 is stored as "0,2,4".
            Properties.Settings.Default.ReportReadings = string.Join(",", Readings);
            Properties.Settings.Default.ExportPdf = ExportPdf;
            Properties.Settings.Default.Save();

            // Each text field is copied to the defaults only when it differs from its loaded
            // snapshot.
            if (UpdateDefaults)
            {
                if (ReportTitle != originalTitle)
                {
                    Properties.Settings.Default.ReportTitle = ReportTitle;
                }
               
                if (Company != originalCompany)
                {
                    Properties.Settings.Default.ReportCompany = Company;
                }
            
                if (Location != originalLocation)
                {
                    Properties.Settings.Default.ReportLocation = Location;
                }
            
                if (Subject != originalSubject)
                {
                    Properties.Settings.Default.ReportSubject = Subject;
                }

                if (Manager != originalManager)
                {
                    Properties.Settings.Default.ReportManager = Manager;
                }
            
                if (Calibrator != originalCalibrator)
                {
                    Properties.Settings.Default.ReportCalibrator = Calibrator;
                }

                if (Comments != originalComments)
                {
                    Properties.Settings.Default.ReportComments = Comments;
                }

                // A file picked in ChooseLogo moves LogoPath away from its snapshot, so it becomes
                // the new default logo.
                if (LogoPath != originalLogoPath)
                {
                    Properties.Settings.Default.LogoPath = LogoPath;
                }
                
                // Each guarded value is written only when its choice was offered, mirroring
                // LoadFromSettings, so forced values never replace stored preferences.
                if(HasLogs)
                {
                    Properties.Settings.Default.ExportGraph = ExportGraph;
                }

                if(MultipleRuns)
                {
                    Properties.Settings.Default.IndividualLogs = IndividualLogs;
                }

                if(HasModifications)
                {
                    // With several runs the combined choice decides the stored summary; otherwise
                    // the single-run choice does. If neither Modified nor Both is selected,
                    // "Original" is stored.
                    if (MultipleRuns)
                    {
                        if (ExportModifiedCombined)
                        {
                            Properties.Settings.Default.ExportSummary = "Modified";
                        }
                        else if (ExportBothCombined)
                        {
                            Properties.Settings.Default.ExportSummary = "Both";
                        }
                        else
                        {
                            Properties.Settings.Default.ExportSummary = "Original";
                        }
                    }
                    else
                    {
                        if (ExportModified)
                        {
                            Properties.Settings.Default.ExportSummary = "Modified";
                        }
                        else if (ExportBoth)
                        {
                            Properties.Settings.Default.ExportSummary = "Both";
                        }
                        else
                        {
                            Properties.Settings.Default.ExportSummary = "Original";
                        }
                    }
                }
               
                // Second save, for the defaults only; the earlier Save already stored the readings
                // and the PDF flag.
                Properties.Settings.Default.Save();
            }
        }

        private void ChooseLogo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Image files (*.png;*.jpg)|*.png;*.jpg";
            // Only a confirmed pick changes LogoPath and the preview; cancelling leaves both as
            // they were.
            if (dialog.ShowDialog().Value)
            {
                this.LogoPath = dialog.FileName;
                Logo.Source = LoadBitmap(this.LogoPath);
            }
        }

        private void SelectReadings_Click(object sender, RoutedEventArgs e)
        {
            // Accept and Cancel are hidden while the readings dialog, given the same owner and
            // size, covers this window; they are shown again whatever its result.
            this.AcceptButton.Visibility = Visibility.Hidden;
            this.CancelButton.Visibility = Visibility.Hidden;
            ReportReadingsDialog dialog = new ReportReadingsDialog
            {
                Owner = this.Owner,
                Height = this.ActualHeight,
                Width = this.ActualWidth,
            };
            // Pre-ticks each option whose EnumVal is in Readings; a saved code with no matching
            // option is not shown.
            foreach(DisplayOption display in dialog.ReportDisplayOptions)
            {
                if(Readings.Contains(display.EnumVal))
                {
                    display.Active = true;
                }
            }
            if (dialog.ShowDialog().Value)
            {
                // Confirming rebuilds Readings from the ticked options only, so a saved code with
                // no matching option is dropped; cancelling keeps Readings unchanged.
                Readings.Clear();
                foreach (DisplayOption display in dialog.ReportDisplayOptions)
                {
                    if (display.Active)
                    {
                        Readings.Add(display.EnumVal);
                    }
                }
            }
            this.AcceptButton.Visibility = Visibility.Visible;
            this.CancelButton.Visibility = Visibility.Visible;
        }
    }
}

/*
 * The control's constructor and shared state. On Loaded it binds the run grid to the history
 * entries, newest first. It also routes graph report changes to the summary pane. It exposes fixed
 * action labels to the host screen and holds the editing flag and sound player used by the other
 * handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace pelmeDex;

public partial class HistoryScreen : UserControl, IScreen, INotifyPropertyChanged
{
	public HistoryScreen()
	{
		this.InitializeComponent();
		// The grid is bound on Loaded and sorted by StartTime descending, with DateColumn's arrow
		// set to match.
		base.Loaded += delegate(object sender, RoutedEventArgs e)
		{
			this.RunDataGrid.ItemsSource = HistoryManager.Instance.HistoryEntries;
			this.RunDataGrid.Items.SortDescriptions.Add(new SortDescription("StartTime", ListSortDirection.Descending));
			this.DateColumn.SortDirection = new ListSortDirection?(ListSortDirection.Descending);
		};
		this.TabControl.DataContext = null;
		// Each graph report change replaces the summary's DataContext.
		this.Graph.ReportChanged += this.OnGraphReportChanged;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public string ActionButtonLabel
	{
		get
		{
			return "Download History from this device";
		}
	}

	public Visibility ActionButtonVisibility
	{
		get
		{
			return Visibility.Visible;
		}
	}

	public string AllActionLabel
	{
		get
		{
			return "Download History from All";
		}
	}

	public bool AllActionEnabled
	{
		get
		{
			return true;
		}
	}

	private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
	{
		ScrollViewer scrollViewer = (ScrollViewer)sender;
		scrollViewer.ScrollToVerticalOffset(0.0);
	}

	private void EditInfo_Click(object sender, RoutedEventArgs e)
	{
		Report report = this.Summary.DataContext as Report;
		pelmeDex.Dialogs.ReportFieldsDialog dialog = new pelmeDex.Dialogs.ReportFieldsDialog(report, false, false, false)
		{
			Owner = Window.GetWindow(this),
			UpdateDefaults = false,
			Title = "Edit Info"
		};
		if (dialog.ShowDialog().GetValueOrDefault())
		{
			// The report is rebuilt from its History, and the grid is refreshed so that edited
			// fields appear in both places.
			this.Summary.DataContext = HistoryManager.Instance.BuildReport(report.History);
			this.RunDataGrid.Items.Refresh();
		}
	}

	/// <summary>
	/// Starts as true so the grid is editable until a download turns it off.
	/// </summary>
	private bool editingEnabled = true;

	private readonly SoundPlayer soundPlayer = new SoundPlayer();
}

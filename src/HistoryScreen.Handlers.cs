using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using pelmeDex.Dialogs;

namespace pelmeDex;

public partial class HistoryScreen
{
	/// <summary>
	/// Enables or disables run grid editing while a download is in progress.
	/// </summary>
	public bool EditingEnabled
	{
		get { return editingEnabled; }
		set
		{
			editingEnabled = value;
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("EditingEnabled"));
		}
	}

	/// <summary>
	/// Downloads history from the selected dosimeter and refreshes the run grid.
	/// </summary>
	public async void ActionClick(DosimeterIdentifier id)
	{
		// Disables the run grid so selection cannot change while the download writes history.
		EditingEnabled = false;
		id.IsSuccess = false;
		id.Progress = new DownloadProgress();
		try
		{
			// Cancellation is silent; a timeout shows the dialog; either way the grid is refreshed
			// below.
			await DosimeterManager.Instance.GetHistory(id, id.Progress);
			id.Progress = null;

			// Short pause after clearing progress before the success flag is set; a cancelled or
			// timed-out download leaves it false.
			await Task.Delay(50);
			id.IsSuccess = true;
		}
		catch (OperationCanceledException)
		{

		}
		catch (TimeoutException)
		{
			MainWindow? mainWindow = Window.GetWindow(this) as MainWindow;
			mainWindow!.TimeoutDialog();
		}
		id.Progress = null;

		// Nulling the source first forces the grid to rebuild from the collection.
		RunDataGrid.ItemsSource = null;
		RunDataGrid.ItemsSource = HistoryManager.Instance.HistoryEntries;
		// Reassigning ItemsSource drops the sort, so it is added again.
		RunDataGrid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("StartTime", System.ComponentModel.ListSortDirection.Descending));
		DateColumn.SortDirection = System.ComponentModel.ListSortDirection.Descending;
		EditingEnabled = true;
	}

	/// <summary>
	/// Downloads history from all connected dosimeters and refreshes the run grid.
	/// </summary>
	public async void AllActionClick(List<DosimeterIdentifier> dosimeters)
	{
		try
		{
			EditingEnabled = false;
			foreach (DosimeterIdentifier id in dosimeters)
			{
				id.IsSuccess = false;
			}
			foreach (DosimeterIdentifier id in dosimeters)
			{
				// The finally clears progress even when a device throws; the exception still ends
				// the whole loop, leaving later devices unmarked.
				try
				{
					id.Progress = new DownloadProgress();
					await DosimeterManager.Instance.GetHistory(id, id.Progress);
					id.Progress = null;
					await Task.Delay(50);
					id.IsSuccess = true;
				}
				finally
				{
					id.Progress = null;
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (TimeoutException)
		{
			MainWindow? mainWindow = Window.GetWindow(this) as MainWindow;
			mainWindow!.TimeoutDialog();
		}

		RunDataGrid.ItemsSource = null;
		RunDataGrid.ItemsSource = HistoryManager.Instance.HistoryEntries;
		RunDataGrid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("StartTime", System.ComponentModel.ListSortDirection.Descending));
		DateColumn.SortDirection = System.ComponentModel.ListSortDirection.Descending;
		EditingEnabled = true;
	}

	/// <summary>
	/// No-op when history view is opened for a dosimeter selection event.
	/// </summary>
	public void SelectDosimeter(DosimeterIdentifier id)
	{
	}

	/// <summary>
	/// Recalculates the modified readings and refreshes the summary when the zones change.
	/// </summary>
	private void OnZonesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
	{
		// Recomputes modified values against the current zones, then rebinds so the summary picks
		// up the new numbers.
		Report report = (Report)Summary.DataContext;
		((DosimeterLog)Logs.DataContext).CalculateModifications(report.History);
		Summary.DataContext = null;
		Summary.DataContext = report;
	}

	/// <summary>
	/// Copies graph summary values to the summary report when the graph marker moves.
	/// </summary>
	private void OnGraphReportChanged(object? sender, EventArgs a)
	{
		Summary.DataContext = Graph.Report;
	}

	/// <summary>
	/// Loads summary, logs and zones for the selected history entry.
	/// </summary>
	private void RunDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		Report? oldReport = Summary.DataContext as Report;
		if (oldReport != null)
		{
			// Unhooks the old run's zones so edits to it no longer recalculate after switching
			// runs.
			oldReport.History.OffsetZones.CollectionChanged -= OnZonesChanged;
		}

		// Clears every tab first; they stay empty unless exactly one run is selected.
		Summary.DataContext = null;
		Logs.DataContext = null;
		Zones.DataContext = null;
		SummaryVirtualDosimeters.ItemsSource = null;
		SummaryOriginalVirtualDosimeters.ItemsSource = null;

		if (RunDataGrid.SelectedItems.Count == 1 && RunDataGrid.SelectedItems[0] is HistoryEntry entry)
		{
			Report report = HistoryManager.Instance.BuildReport(entry);
			Summary.DataContext = report;
			SummaryVirtualDosimeters.ItemsSource = entry.VirtualDosimeters;

			// Logs load only after every page has been downloaded; zones are editable then too.
			if (entry.LogPagesDownloaded == entry.LogPages)
			{
				var log = HistoryManager.Instance.LoadLog(entry);
				Logs.DataContext = log;
				Zones.DataContext = log;
				ZoneListView.ItemsSource = entry.OffsetZones;

				// Graph and modified readings need a complete log; otherwise the summary shows
				// only the original readings.
				if (log != null && log.IsComplete)
				{
					Graph.Build(log, entry, report);
					log.CalculateModifications(entry);
					SummaryVirtualDosimeters.ItemsSource = entry.ModifiedVirtualDosimeters;
					SummaryOriginalVirtualDosimeters.ItemsSource = entry.VirtualDosimeters;
					entry.OffsetZones.CollectionChanged += OnZonesChanged;
				}
			}
		}
		// Returns to the summary tab on every selection change.
		TabControl.SelectedIndex = 0;
	}
}

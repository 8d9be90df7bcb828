/*
 * Event handlers for the history detail view turn the shown run into exports. The Report comes
 * from Summary's DataContext and the dose log from Logs' DataContext. Each handler returns
 * silently when a context it needs is missing. The summary export writes a DOCX or PDF into a
 * fresh temp folder and opens it with the shell. The log and octave-band exports write CSV to a
 * path chosen in a save dialog. The graph copy renders an off-screen graph to a bitmap on the
 * clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using pelmeDex.Controls;
using pelmeDex.Dialogs;

namespace pelmeDex;

public partial class HistoryScreen
{
	/// <summary>
	/// Exports the selected run report as DOCX or PDF (summary tab).
	/// </summary>
	private void ExportSummary_Click(object sender, RoutedEventArgs e)
	{
		Report? report = Summary.DataContext as Report;
		if (report == null)
		{
			return;
		}

		var log = Logs.DataContext as DosimeterLog;

		// The third argument is true only when the run has offset zones, and the fourth only when
		// a log is loaded and complete.
		var dialog = new ReportFieldsDialog(report, false, report.History.OffsetZones.Count > 0, log != null && log.IsComplete)
		{
			Owner = Window.GetWindow(this),
			UpdateDefaults = true,
		};

		if (dialog.ShowDialog() != true)
		{
			return;
		}

		// The graph is exported only when the dialog has logs and the graph option is ticked.
		// Choosing "both" turns on the original and the modified flags together.
		report.ExportGraph = dialog.HasLogs && dialog.ExportGraph;
		report.ExportOriginal = dialog.ExportOriginal || dialog.ExportBoth;
		report.ExportModified = dialog.ExportModified || dialog.ExportBoth;
		report.ReadingsToShow = dialog.Readings;

		// A GUID-named folder under the system temp directory keeps repeated exports of the same
		// run from overwriting each other.
		string tempPath = Path.Combine(Path.GetTempPath(), "VELVEVIO", "DataTrac dB", Guid.NewGuid().ToString());
		Directory.CreateDirectory(tempPath);

		// Without a loaded log, report.Log keeps whatever value it already had.
		if (log != null)
		{
			report.Log = log;
		}

		if (dialog.ExportPdf)
		{
			// The start time is written as year, month, day, hour and minute with no separators,
			// so names sort chronologically.
			string pdfFile = Path.Combine(tempPath, $"{report.DeviceName} Run {report.History.StartTime:yyyyMMddHHmm}.pdf");

			var pdfProvider = new PdfReportGenerator();
			pdfProvider.SaveToPDF(report, pdfFile, dialog);
			// UseShellExecute opens the file in the application associated with its extension
			// instead of trying to run it as a program.
			Process.Start(new ProcessStartInfo(pdfFile) { UseShellExecute = true });
		}
		else
		{
			string wordFile = Path.Combine(tempPath, $"{report.DeviceName} Run {report.History.StartTime:yyyyMMddHHmm}.docx");

			var wordProvider = new WordReportGenerator();
			wordProvider.Save(report, wordFile, dialog);
			Process.Start(new ProcessStartInfo(wordFile) { UseShellExecute = true });
		}
	}

	/// <summary>
	/// Exports the dose log as CSV from the history detail view.
	/// </summary>
	private void ExportLog_Click(object sender, RoutedEventArgs e)
	{
		Report? report = Summary.DataContext as Report;
		if (report == null)
		{
			return;
		}

		var log = Logs.DataContext as DosimeterLog;
		if (log == null)
		{
			return;
		}

		var saveFileDialog = new Microsoft.Win32.SaveFileDialog
		{
			FileName = $"{report.DeviceName} Log {report.History.StartTime:yyyyMMddHHmm}",
			DefaultExt = ".csv",
			Filter = "Comma Separated Value Documents (.csv)|*.csv",
		};
		if (saveFileDialog.ShowDialog() == true)
		{
			log.Export(report.History.StartTime, report.History.VirtualDosimeters.Count, saveFileDialog.FileName);
		}
	}

	/// <summary>
	/// Exports octave band tables as CSV from the history detail view.
	/// </summary>
	private void ExportOctaveBands_Click(object sender, RoutedEventArgs e)
	{
		Report? report = Summary.DataContext as Report;
		if (report == null)
		{
			return;
		}

		var log = Logs.DataContext as DosimeterLog;
		if (log == null)
		{
			return;
		}

		var saveFileDialog = new Microsoft.Win32.SaveFileDialog
		{
			FileName = $"{report.DeviceName} Octave Bands {report.History.StartTime:yyyyMMddHHmm}",
			DefaultExt = ".csv",
			Filter = "Comma Separated Value Documents (.csv)|*.csv",
		};
		if (saveFileDialog.ShowDialog() == true)
		{
			log.ExportOctaveBands(report.History.StartTime, saveFileDialog.FileName);
		}
	}

	/// <summary>
	/// Copies the rendered dose graph to the clipboard from the history detail view.
	/// </summary>
	private void CopyGraph_Click(object sender, RoutedEventArgs e)
	{
		Report? report = Summary.DataContext as Report;
		if (report == null)
		{
			return;
		}

		var log = Logs.DataContext as DosimeterLog;
		if (log == null)
		{
			return;
		}

		var graph = new PrintGraph();
		// The graph is not in the visual tree, so it needs explicit layout before it will render
		// at a real size.
		graph.Measure(new Size(624, 312));
		graph.Arrange(new Rect(new Size(624, 312)));
		graph.UpdateLayout();
		graph.Build(report.History, log, report, true);

		// 624 by 312 device-independent units at 96 DPI is 6.5 by 3.25 inches, which at 300 DPI
		// gives 1950 by 975 pixels.
		RenderTargetBitmap rtb = new(1950, 975, 300, 300, PixelFormats.Pbgra32);
		rtb.Render(graph);

		Clipboard.SetImage(rtb);
	}
}

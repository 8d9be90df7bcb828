/*
 * Grid commands that act on the HistoryEntry items selected in RunDataGrid, all through the
 * HistoryManager singleton. Import extracts an archive and then reloads history. Export writes
 * each selected entry into a new zip archive. Delete removes the selected entries after
 * confirmation. Combine builds one report per selected run plus a merged report. It applies the
 * dialog's choices to them and writes a DOCX or PDF to a fresh temp folder, which the shell then
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using pelmeDex.Dialogs;

namespace pelmeDex;

public partial class HistoryScreen
{
	/// <summary>
	/// Opens a history archive (.skca) and merges entries into local history.
	/// </summary>
	public void Import()
	{
		var openFileDialog = new Microsoft.Win32.OpenFileDialog
		{
			DefaultExt = ".skca",
			Filter = "Archives (.skca)|*.skca"
		};
		if (openFileDialog.ShowDialog() == true)
		{
			// FileMode.Open throws if the chosen file no longer exists.
			using (var inputStream = new FileStream(openFileDialog.FileName, FileMode.Open))
			{
				using (var z = new ZipArchive(inputStream, ZipArchiveMode.Read))
				{
					HistoryManager.Instance.Extract(z);
				}
			}
			// Load runs only after the archive and stream are closed, so the merged entries are
			// reread from their extracted state.
			HistoryManager.Instance.Load();
		}
	}

	/// <summary>
	/// Exports selected history entries to a .skca archive.
	/// </summary>
	public void ExportSelected()
	{
		var saveFileDialog = new Microsoft.Win32.SaveFileDialog
		{
			FileName = "Exported Runs",
			DefaultExt = ".skca",
			Filter = "Archives (.skca)|*.skca"
		};
		if (saveFileDialog.ShowDialog() == true)
		{
			// FileMode.Create replaces any existing file with the same name.
			using (var outputStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
			{
				// Disposing the archive before the stream lets the zip central directory be
				// written while the file is still open.
				using (var zip = new ZipArchive(outputStream, ZipArchiveMode.Create))
				{
					foreach (object entry in RunDataGrid.SelectedItems)
					{
						// The cast assumes every selected row is a HistoryEntry and throws
						// otherwise.
						var record = (HistoryEntry)entry;
						HistoryManager.Instance.Archive(record, zip);
					}
				}
			}
		}
	}

	/// <summary>
	/// Deletes the selected history entries after user confirmation.
	/// </summary>
	public void DeleteSelected()
	{
		// The count picks singular or plural wording: one row gives "Delete 1 entry?" and three
		// give "Delete 3 entries?".
		int count = RunDataGrid.SelectedItems.Count;
		var dialog = new MessageDialog
		{
			Owner = Window.GetWindow(this),
			Title = count == 1 ? "Delete entry?" : "Delete entries?",
			Message = count == 1 ? $"Delete {count} entry?" : $"Delete {count} entries?",
			ShowCancel = true
		};
		if (dialog.ShowDialog() == true)
		{
			// The selection is copied first so that deleting does not happen while SelectedItems
			// is being enumerated.
			var entries = new List<HistoryEntry>();
			foreach (var item in RunDataGrid.SelectedItems)
			{
				HistoryEntry entry = (HistoryEntry)item;
				entries.Add(entry);
			}
			foreach (HistoryEntry entry in entries)
			{
				HistoryManager.Instance.DeleteEntry(entry);
			}
		}
	}

	/// <summary>
	/// Combines selected sessions into one multi-session report and exports DOCX or PDF.
	/// </summary>
	public void CombineSelected()
	{
		// The flag becomes true if at least one selected run has an offset zone. It later decides
		// which original and modified options apply.
		bool hasModifications = false;
		var reports = new List<Report>();
		foreach (var item in RunDataGrid.SelectedItems)
		{
			var entry = (HistoryEntry)item;
			reports.Add(HistoryManager.Instance.BuildReport(entry));
			if (entry.OffsetZones.Count > 0)
			{
				hasModifications = true;
			}
		}

		Report combinedReport = HistoryManager.Instance.CombineReports(reports);

		// reports[0] requires at least one selected row.
		var dialog = new Dialogs.ReportFieldsDialog(reports[0], true, hasModifications, true)
		{
			Owner = Window.GetWindow(this),
			UpdateDefaults = true,
		};
		if (dialog.ShowDialog() == true)
		{
			if (dialog.IndividualLogs)
			{
				foreach (Report report in reports)
				{
					report.ExportGraph = dialog.HasLogs && dialog.ExportGraph;
					// A run without zones always exports its original readings. Modified readings
					// are exported only for runs that have zones.
					report.ExportOriginal = report.History.OffsetZones.Count == 0 || dialog.ExportOriginal || dialog.ExportBoth;
					report.ExportModified = report.History.OffsetZones.Count > 0 && (dialog.ExportModified || dialog.ExportBoth);
					report.ReadingsToShow = dialog.Readings;
				}
			}
			else
			{
				// Clearing the list leaves the generators only the combined report to write.
				reports.Clear();
			}

			combinedReport.ExportGraph = false;
			// The same rule applies to the combined report, using the combined-level dialog
			// choices.
			combinedReport.ExportOriginal = !hasModifications || dialog.ExportOriginalCombined || dialog.ExportBothCombined;
			combinedReport.ExportModified = hasModifications && (dialog.ExportModifiedCombined || dialog.ExportBothCombined);
			combinedReport.ReadingsToShow = dialog.Readings;

			string tempPath = Path.Combine(Path.GetTempPath(), "VELVEVIO", "DataTrac dB", Guid.NewGuid().ToString());
			Directory.CreateDirectory(tempPath);

			if (dialog.ExportPdf)
			{
				string pdfFile = Path.Combine(tempPath, $"{combinedReport.DeviceName} Run {combinedReport.History.StartTime:yyyyMMddHHmm}.pdf");
				var pdfProvider = new PdfReportGenerator();
				pdfProvider.SaveToPDF(reports, combinedReport, pdfFile, dialog);
				Process.Start(new ProcessStartInfo(pdfFile) { UseShellExecute = true });
			}
			else
			{
				string wordFile = Path.Combine(tempPath, $"{combinedReport.DeviceName} Run {combinedReport.History.StartTime:yyyyMMddHHmm}.docx");
				var wordProvider = new WordReportGenerator();
				wordProvider.Save(reports, combinedReport, wordFile, dialog);
				Process.Start(new ProcessStartInfo(wordFile) { UseShellExecute = true });
			}
		}
	}
}

/*
 * Builds a PDF report with MigraDoc from one or more recorded runs and saves it to a file. Each
 * SaveToPDF overload creates a single-section document and calls the Add helpers in a fixed order;
 * every helper appends to document.LastSection, so call order is page order. Header, device info,
 * report fields and device setup come first, then the summary, an optional graph, the modified and
 * original reading tables, and event details. The combined overload writes these for the combined
 * run, then repeats summary through events for each individual report. Setup and reading tables
 * use two columns per virtual dosimeter, built by AddTable and filled at cell indexes i*2 and
 * i*2+1.
 */
using System;
using System.IO;
using System.Collections.Generic;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using SixLabors.ImageSharp.PixelFormats;
using Paragraph = MigraDocCore.DocumentObjectModel.Paragraph;
using Image = MigraDocCore.DocumentObjectModel.Shapes.Image;

namespace pelmeDex
{
	public class PdfReportGenerator
	{
		/// <summary>
		/// Runs once before the class is first used, setting the global ImageSource implementation
		/// that each ImageSource.FromBinary call here depends on.
		/// </summary>
		static PdfReportGenerator()
		{
			ImageSource.ImageSourceImpl = new PdfSharpCore.Utils.ImageSharpImageSource<Rgba32>();
		}

		public void SaveToPDF(Report report, string filename, IReportFields fields)
		{
			var document = new Document();
			document.AddSection();

			AddHeader(document, fields.LogoPath);

			AddDeviceInfo(report, document);

			// Every field string must be non-null, since AddReportFields reads Length on each one.
			AddReportFields(report.History, document, fields);
			AddDeviceSetup(report.History, document);

			AddSummaryInformation(report.History, document, "Measurement Summary Information");

			// AddGraph also draws nothing when the report has no log.
			if (report.ExportGraph)
			{
				AddGraph(report, document);
			}

			if (report.ExportModified)
			{
				AddReadings(report.History, document, "Modified Summary", true, report.ReadingsToShow);
			}

			if (report.ExportOriginal)
			{
				// After a modified table, the original table gets its own title; alone it gets an
				// empty header, which AddReadings turns into an untitled spacer.
				AddReadings(report.History, document, report.ExportModified ? "Original Summary" : "", false, report.ReadingsToShow);
			}

			AddEvents(report.Events, document);

			// true selects Unicode text encoding; the document must be rendered before PdfDocument
			// can be saved.
			var renderer = new PdfDocumentRenderer(true) { Document = document };
			renderer.RenderDocument();

			renderer.PdfDocument.Save(filename);
		}

		public void SaveToPDF(List<Report> reports, Report combined, string filename, IReportFields fields)
		{
			var document = new Document();
			document.AddSection();

			AddHeader(document, fields.LogoPath);

			AddDeviceInfo(combined, document);

			AddReportFields(combined.History, document, fields);
			AddDeviceSetup(combined.History, document);

			// An empty reports list gives the same titles as a single report; the combined
			// report's ExportGraph and Events are not read here.
			AddSummaryInformation(combined.History, document, reports.Count > 0 ? "Combined Measurement Summary Information" : "Measurement Summary Information");

			if (combined.ExportModified)
			{
				AddReadings(combined.History, document, reports.Count > 0 ? "Modified Combined Summary" : "Modified Summary", true, combined.ReadingsToShow);
			}

			if (combined.ExportOriginal)
			{
				// With individual reports, the title is "Combined Original Summary" after a
				// modified table and "Combined Summary" otherwise; without them the single-report
				// rule applies.
				var originalHeader = reports.Count > 0 ? (combined.ExportModified ? "Combined Original Summary" : "Combined Summary") : (combined.ExportModified ? "Original Summary" : "");
				AddReadings(combined.History, document, originalHeader, false, combined.ReadingsToShow);
			}

			// Each individual report follows the combined section with its own summary, graph,
			// tables and events under fixed titles.
			foreach (var report in reports)
			{
				AddSummaryInformation(report.History, document, "Individual Measurement Summary Information");

				if (report.ExportGraph)
				{
					AddGraph(report, document);
				}

				if (report.ExportModified)
				{
					AddReadings(report.History, document, "Modified Summary", true, report.ReadingsToShow);
				}
				if (report.ExportOriginal)
				{
					AddReadings(report.History, document, report.ExportModified ? "Original Summary" : "", false, report.ReadingsToShow);
				}

				AddEvents(report.Events, document);
			}

			var renderer = new PdfDocumentRenderer(true) { Document = document };
			renderer.RenderDocument();

			renderer.PdfDocument.Save(filename);
		}

		private void AddDeviceInfo(Report report, Document document)
		{
			var paragraph = document.LastSection.AddParagraph();
			paragraph.AddFormattedText(report.DeviceName, TextFormat.Bold);
			paragraph.AddSpace(4);
			paragraph.AddText("SN: " + report.SerialNumber);
			paragraph.Format.SpaceAfter = Unit.FromPoint(12.0);
		}

		private void AddDeviceSetup(HistoryEntry entry, Document document)
		{
			document.LastSection.AddParagraph("Device Setup").Format.Font.Bold = true;

			// A 90 pt label column and a 30 pt value column per virtual dosimeter.
			var table = AddTable(entry, document, Unit.FromPoint(90.0), Unit.FromPoint(30.0));

			// All seven rows are created first, then filled one column pair per virtual dosimeter.
			var name = table.AddRow();
			var response = table.AddRow();
			var threshold = table.AddRow();
			var upper = table.AddRow();
			var exchange = table.AddRow();
			var criterionLevel = table.AddRow();
			var rms = table.AddRow();

			for (var i = 0; i < entry.VirtualDosimeters.Count; i++)
			{
				var settings = entry.VirtualDosimeters[i];
				name.Cells[i * 2].AddParagraph(settings.Settings.Name).Format.Font.Bold = true;
				// The name cell spans its label and value columns.
				name.Cells[i * 2].MergeRight = 1;

				response.Cells[i * 2 + 0].AddParagraph("Response");
				response.Cells[i * 2 + 1].AddParagraph(Report.ResponseString(settings.Settings.Response));

				threshold.Cells[i * 2 + 0].AddParagraph("Threshold");
				threshold.Cells[i * 2 + 1].AddParagraph(settings.Settings.Threshold.ToString());

				upper.Cells[i * 2 + 0].AddParagraph("Upper Limit");
				upper.Cells[i * 2 + 1].AddParagraph(settings.Settings.UpperLimit.ToString());

				exchange.Cells[i * 2 + 0].AddParagraph("Exchange Rate");
				exchange.Cells[i * 2 + 1].AddParagraph(settings.Settings.Exchange.ToString());

				criterionLevel.Cells[i * 2 + 0].AddParagraph("Criterion Level");
				criterionLevel.Cells[i * 2 + 1].AddParagraph(settings.Settings.CriterionLevel.ToString());

				rms.Cells[i * 2 + 0].AddParagraph("RMS Weighting");
				rms.Cells[i * 2 + 1].AddParagraph(settings.Settings.RMS.ToString());
			}
		}

		private void AddEvents(List<Report.Event> events, Document document)
		{
			bool headerWritten = false;

			// Writes the heading only when the first event of a printed type is met, so a list
			// containing none of those types gets no heading.
			void CheckHeader()
			{
				if (!headerWritten)
				{
					var paragraph = document.LastSection.AddParagraph("Measurement Event Details");
					paragraph.Format.Font.Bold = true;
					paragraph.Format.SpaceBefore = Unit.FromPoint(18.0);
					headerWritten = true;
				}
			}

			for (var i = 0; i < events.Count; i++)
			{
				var e = events[i];
				bool written = false;

				// Only voice-note, text-note, automatic-record, pause and resume events are
				// written; every other Event subtype is skipped.
				if (e is Report.VoiceNoteEvent voiceNote)
				{
					CheckHeader();
					document.LastSection.AddParagraph($"Voice note added at {voiceNote.Timestamp}, duration: {voiceNote.Duration}");
					written = true;
				}
				else if (e is Report.TextNoteEvent textNote)
				{
					CheckHeader();
					document.LastSection.AddParagraph($"Text note added at {textNote.Timestamp}");
					// KeepWithNext keeps the timestamp line on the same page as the note, and
					// KeepTogether stops the note itself from splitting across pages.
					document.LastSection.LastParagraph.Format.KeepWithNext = true;
					document.LastSection.AddParagraph(textNote.Note);
					document.LastSection.LastParagraph.Format.KeepTogether = true;
					written = true;
				}
				else if (e is Report.AutomaticRecordEvent automaticRecord)
				{
					CheckHeader();
					document.LastSection.AddParagraph($"Auto-threshold Audio Capture at {automaticRecord.Timestamp}");
					written = true;
				}
				else if (e is Report.PauseEvent pause)
				{
					CheckHeader();
					document.LastSection.AddParagraph($"Pause at {pause.Timestamp}");
					written = true;
				}
				else if (e is Report.ResumeEvent resume)
				{
					CheckHeader();
					document.LastSection.AddParagraph($"Resume at {resume.Timestamp}");
					written = true;
				}

				// Spacing follows each written event except the list's final entry; with events
				// [Pause, Stop] the pause still gets the 12 pt gap, because Stop is the one at the
				// end.
				if (written && i < events.Count - 1)
				{
					document.LastSection.LastParagraph.Format.SpaceAfter = Unit.FromPoint(12.0);
				}
			}
		}

		private void AddGraph(Report report, Document document)
		{
			// Without a log no graph is drawn, even when ExportGraph is set.
			if (report.Log != null)
			{
				var paragraph = document.LastSection.AddParagraph();
				paragraph.Format.SpaceBefore = Unit.FromPoint(18.0);
				// The image name includes the serial number and run id, so each run's graph has
				// its own name; RenderGraph runs only when the lambda is invoked for the image
				// data.
				var image = paragraph.AddImage(ImageSource.FromBinary($"graph {report.History.SerialNumber} {report.History.RunId}", () => report.RenderGraph()));
				image.LockAspectRatio = true;
				// 468 pt is 6.5 inches at 72 pt per inch, which matches Report.GraphWidth.
				image.Width = Unit.FromPoint(468.0);
			}
		}

		private void AddHeader(Document document, string logoPath)
		{
			byte[] logoImage;
			// An existing custom logo file is used; a null or missing path falls back to the logo
			// embedded in the assembly.
			if (File.Exists(logoPath))
			{
				logoImage = Report.LoadImageFile(logoPath);
			}
			else
			{
				logoImage = Report.LoadImage("pelmeDex.logo.png");
			}
			var image = document.LastSection.AddImage(ImageSource.FromBinary("logo", () => logoImage));
			image.LockAspectRatio = true;
			// 144 pt is 2 inches; the height follows from the locked aspect ratio.
			image.Width = Unit.FromPoint(144);

			var paragraph = document.LastSection.AddParagraph("NoiseCHEK Noise Dosimeter");
			paragraph.Format.Font.Bold = true;
			paragraph.Format.SpaceBefore = Unit.FromPoint(9.0);
			paragraph.Format.SpaceAfter = Unit.FromPoint(18.0);
		}

		private void AddReadings(HistoryEntry entry, Document document, string header, bool modified, SortedSet<int> showReadings)
		{
			// A titled table keeps its heading, and for modified data the warning and runtime
			// lines, on the same page as the table.
			if (header.Length > 0)
			{
				var paragraph = document.LastSection.AddParagraph(header);
				paragraph.Format.Font.Bold = true;
				paragraph.Format.SpaceBefore = Unit.FromPoint(18.0);
				paragraph.Format.KeepWithNext = true;

				if (modified)
				{
					var warning = document.LastSection.AddParagraph();
					warning.Format.KeepWithNext = true;
					var warningImage = Report.LoadImage("pelmeDex.warning.png");
					warning.AddImage(ImageSource.FromBinary("warning", () => warningImage)).Height = Unit.FromPoint(9);
					warning.AddSpace(1);
					warning.AddFormattedText("Data has been modified", new MigraDocCore.DocumentObjectModel.Font() { Size = Unit.FromPoint(9) });

					// Runtime comes from the first modified virtual dosimeter floored to whole
					// seconds, so that list needs at least one entry; 3725.8 seconds prints as
					// 01:02:05.
					var runtime = document.LastSection.AddParagraph($"Total Runtime: {TimeSpan.FromSeconds(Math.Floor(entry.ModifiedVirtualDosimeters[0].RuntimeSeconds))}");
					runtime.Format.KeepWithNext = true;
				}
			}
			else
			{
				// An untitled table gets an empty paragraph as a 9 pt spacer instead.
				var paragraph = document.LastSection.AddParagraph("");
				paragraph.Format.SpaceBefore = Unit.FromPoint(9.0);
			}


			// KeepTogether keeps the whole table on one page when it fits.
			var table = AddTable(entry, document, Unit.FromPoint(60.0), Unit.FromPoint(60.0));
			table.KeepTogether = true;

			var names = table.AddRow();
			// Rows are added in this fixed order, whatever order the set holds, so code 4
			// (exposure) appears after code 7 (peak); a row exists only if its code is in
			// showReadings.
			var twa = showReadings.Contains(0) ? table.AddRow() : null;
			var dose = showReadings.Contains(1) ? table.AddRow() : null;
			var Leq = showReadings.Contains(2) ? table.AddRow() : null;
			var Lmax = showReadings.Contains(5) ? table.AddRow() : null;
			var Lmin = showReadings.Contains(6) ? table.AddRow() : null;
			var peak = showReadings.Contains(7) ? table.AddRow() : null;
			var exposure = showReadings.Contains(4) ? table.AddRow() : null;
			var ult = showReadings.Contains(8) ? table.AddRow() : null;
			var sel = showReadings.Contains(9) ? table.AddRow() : null;
			var ptwa = showReadings.Contains(10) ? table.AddRow() : null;
			var pdose = showReadings.Contains(11) ? table.AddRow() : null;
			var ac = showReadings.Contains(12) ? table.AddRow() : null;
			var lepd = showReadings.Contains(13) ? table.AddRow() : null;
			var lex = showReadings.Contains(14) ? table.AddRow() : null;
			var expPts = showReadings.Contains(15) ? table.AddRow() : null;
			var expPtsH = showReadings.Contains(16) ? table.AddRow() : null;
			var cul = showReadings.Contains(17) ? table.AddRow() : null;

			// KeepWith counts the rows after the name row: with three reading rows (four rows in
			// all) it is 3, and the names stay with every reading.
			names.KeepWith = table.Rows.Count - 1;

			IList<HistoryVirtualDosimeter> dosimeters;
			// Columns were built from entry.VirtualDosimeters, so the chosen list must not be
			// longer than that one or a cell index falls outside the row.
			if (modified)
			{
				dosimeters = entry.ModifiedVirtualDosimeters;
			}
			else
			{
				dosimeters = entry.VirtualDosimeters;
			}

			for (var i = 0; i < dosimeters.Count; i++)
			{
				var reading = dosimeters[i];
				names.Cells[i * 2].AddParagraph(reading.Settings.Name).Format.Font.Bold = true;
				names.Cells[i * 2].MergeRight = 1;
				// Each row variable is non-null exactly when its code is in the set, so the same
				// Contains check guards every use.
				if (showReadings.Contains(0))
				{
					twa.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(0));
					// One decimal, then "dB" followed directly by the RMS setting; a TWA of 85.04
					// prints as 85.0 dB plus that setting.
					twa.Cells[i * 2 + 1].AddParagraph($"{reading.TWA:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(1))
				{
					dose.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(1));
					dose.Cells[i * 2 + 1].AddParagraph($"{reading.Dose:0.0}%");
				}

				if (showReadings.Contains(2))
				{
					// A nonzero Leq setting labels the row Leq and shows Leq; zero switches the
					// row to Lavg and its value.
					if (reading.Settings.Leq != 0)
					{
						Leq.Cells[i * 2 + 0].AddParagraph("Leq");
						Leq.Cells[i * 2 + 1].AddParagraph($"{reading.Leq:0.0} dB{reading.Settings.RMS}");
					}
					else
					{
						Leq.Cells[i * 2 + 0].AddParagraph("Lavg");
						Leq.Cells[i * 2 + 1].AddParagraph($"{reading.Lavg:0.0} dB{reading.Settings.RMS}");
					}
				}

				if (showReadings.Contains(5))
				{
					Lmax.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(5));
					Lmax.Cells[i * 2 + 1].AddParagraph($"{reading.Lmax:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(6))
				{
					Lmin.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(6));
					Lmin.Cells[i * 2 + 1].AddParagraph($"{reading.Lmin:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(7))
				{
					peak.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(7));
					peak.Cells[i * 2 + 1].AddParagraph($"{reading.Peak:0.0} dB");
				}

				if (showReadings.Contains(4))
				{
					exposure.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(4));
					exposure.Cells[i * 2 + 1].AddParagraph($"{reading.Exposure:0.0} Pa²-h");
				}

				if (showReadings.Contains(8))
				{
					ult.Cells[i * 2 + 0].AddParagraph("ULT");
					ult.Cells[i * 2 + 1].AddParagraph(reading.UpperLimit.ToString());
				}

				if (showReadings.Contains(9))
				{
					sel.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(9));
					sel.Cells[i * 2 + 1].AddParagraph($"{reading.SEL:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(10))
				{
					// Projected rows append the projected criterion time in parentheses to the
					// label.
					ptwa.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(10) + $"({entry.ProjectedCriterionTime})");
					ptwa.Cells[i * 2 + 1].AddParagraph($"{reading.ProjectedTWA:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(11))
				{
					pdose.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(11) + $"({entry.ProjectedCriterionTime})");
					pdose.Cells[i * 2 + 1].AddParagraph($"{reading.ProjectedDose:0.0}%");
				}

				if (showReadings.Contains(12))
				{
					ac.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(12));
					ac.Cells[i * 2 + 1].AddParagraph($"{reading.CMinusA:0.0} dB");
				}

				if (showReadings.Contains(13))
				{
					lepd.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(13));
					lepd.Cells[i * 2 + 1].AddParagraph($"{reading.LEPd:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(14))
				{
					lex.Cells[i * 2 + 0].AddParagraph(Report.ReadingString(14));
					lex.Cells[i * 2 + 1].AddParagraph($"{reading.LEx:0.0} dB{reading.Settings.RMS}");
				}

				if (showReadings.Contains(15))
				{
					expPts.Cells[i * 2 + 0].AddParagraph("Exp. Pts.");
					expPts.Cells[i * 2 + 1].AddParagraph($"{reading.ExposurePoints:0.0}");
				}

				if (showReadings.Contains(16))
				{
					expPtsH.Cells[i * 2 + 0].AddParagraph("Exp. Pts/h");
					expPtsH.Cells[i * 2 + 1].AddParagraph($"{reading.ExposurePointsPerHour:0.0}");
				}

				if (showReadings.Contains(17))
				{
					cul.Cells[i * 2 + 0].AddParagraph("CUL");
					cul.Cells[i * 2 + 1].AddParagraph($"{reading.ContinuousUpperLimit}");
				}
			}
		}

		private void AddReportFields(HistoryEntry entry, Document document, IReportFields fields)
		{
			var date = document.LastSection.AddParagraph();
			date.AddFormattedText("Sample date: ", TextFormat.Bold);
			date.AddText(entry.StartTime.ToString());
			date.Format.SpaceAfter = Unit.FromPoint(12.0);

			// Empty fields are left out, while the sample date line is always written.
			if (fields.ReportTitle.Length != 0)
				document.LastSection.AddParagraph("Title: " + fields.ReportTitle);
			if (fields.Company.Length > 0)
				document.LastSection.AddParagraph("Company: " + fields.Company);
			if (fields.Location.Length > 0)
				document.LastSection.AddParagraph("Location: " + fields.Location);
			if (fields.Subject.Length > 0)
				document.LastSection.AddParagraph("Subject's Name: " + fields.Subject);
			if (fields.Manager.Length > 0)
				document.LastSection.AddParagraph("Sample Manager: " + fields.Manager);
			if (fields.Calibrator.Length > 0)
				document.LastSection.AddParagraph("Calibrator Model & SN: " + fields.Calibrator);
			if (fields.Comments.Length > 0)
				document.LastSection.AddParagraph("Comments: " + fields.Comments);

			// Applies to whichever paragraph came last: the final field written, or the date line
			// (replacing its 12 pt) when every field is empty.
			document.LastSection.LastParagraph.Format.SpaceAfter = Unit.FromPoint(18.0);
		}

		private void AddSummaryInformation(HistoryEntry entry, Document document, string title)
		{
			var paragraph = document.LastSection.AddParagraph(title);
			paragraph.Format.SpaceBefore = Unit.FromPoint(18.0);
			paragraph.Format.Font.Bold = true;

			// The pre-calibration line always states 1 kHz at 114 dB, followed by the stored
			// timestamp.
			document.LastSection.AddParagraph($"Pre Calibration: 1 kHz @ 114 dB, {entry.PreCalTimestamp}");
			document.LastSection.AddParagraph($"Run Started: {entry.StartTime}");
			document.LastSection.AddParagraph($"Run Ended: {entry.StopTime}");
			// Floored to whole seconds, so 59.9 seconds prints as 00:00:59.
			document.LastSection.AddParagraph($"Total Runtime: {TimeSpan.FromSeconds(Math.Floor(entry.Runtime.TotalSeconds))}");

			if (entry.PostCalValid)
			{
				// The format always shows a sign: 0.3 prints +0.3, -0.3 prints -0.3, and zero
				// prints +0.0.
				document.LastSection.AddParagraph($"Post Calibration: {entry.GetCalDifference():+0.0;-0.0;+0.0} dB, {entry.PostCalTimestamp}");
			}
		}

		private Table AddTable(HistoryEntry entry, Document document, Unit labelWidth, Unit valueWidth)
		{
			var table = document.LastSection.AddTable();

			// Each virtual dosimeter gets a left-aligned label column and a right-aligned value
			// column, both with 6 pt padding.
			for (int i = 0; i < entry.VirtualDosimeters.Count; i++)
			{
				var column = table.AddColumn();
				column.Format.Alignment = ParagraphAlignment.Left;
				column.Width = labelWidth;
				column.LeftPadding = Unit.FromPoint(6.0);
				column.RightPadding = Unit.FromPoint(6.0);

				column = table.AddColumn();
				column.Format.Alignment = ParagraphAlignment.Right;
				column.Width = valueWidth;
				column.LeftPadding = Unit.FromPoint(6.0);
				column.RightPadding = Unit.FromPoint(6.0);
				column.Borders.ClearAll();

				// From the second dosimeter on, its label column gets a thin left border; two
				// dosimeters give columns 0 to 3, with a line before column 2.
				if (i > 0)
				{
					table.Columns[i * 2].Borders.Left.Width = Unit.FromPoint(0.333);
				}
			}

			return table;
		}
	}
}

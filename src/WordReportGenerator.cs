/*
 * Builds a Word .docx noise-dosimeter report with the Open XML SDK, either for one report or for a
 * combined report followed by each individual report. Each Save call creates the package and
 * registers the paragraph styles. It then appends content to the single document body in a fixed
 * order, so the order of the helper calls is the order of sections in the file. Helpers that take
 * a Body and helpers that take the MainDocumentPart write to the same body; the latter reach it
 * through mainPart.Document.Body. Images (logo, graph, warning icon) go through InsertImage, which
 * stores the bytes as an image part and returns an inline Drawing that refers to that part by
 * relationship id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using System.Drawing;

namespace pelmeDex
{
    /// <summary>
    /// Has no fields; every method works only on the package, part or body passed in, so one
    /// instance can serve several Save calls.
    /// </summary>
    public class WordReportGenerator
    {
        /// <summary>
        /// Writes a single report: logo and title, device info, report fields, setup table and
        /// summary, then the optional graph, modified and original readings tables, and finally the
        /// event list. The package is written out when the using block ends, so every section must
        /// be appended inside it.
        /// </summary>
        public void Save(Report report, string filename, IReportFields fields)
        {
            // For details on parts and parts type, see https://docs.microsoft.com/en-us/office/open-xml/structure-of-a-word-processing-document

            // Create a Wordprocessing document.
            using (WordprocessingDocument package = WordprocessingDocument.Create(filename, WordprocessingDocumentType.Document))
            {
                // Add a new main document part.
                MainDocumentPart mainPart = package.AddMainDocumentPart();
                package.MainDocumentPart.Document = new Document();
                // The Document must exist before the Body is appended, and every later helper
                // relies on this one body, including those that reach it through mainPart.
                Body body = package.MainDocumentPart.Document.AppendChild(new Body());

                // Later paragraphs refer to the "Heading" style only by its id, so the styles part
                // has to be registered for that id to resolve.
                AddStyles(mainPart);
                // The logo and title are appended to the body first, not placed in a page header
                // part, so they appear once at the top of the document rather than on every page.
                AddHeader(mainPart, fields.LogoPath);
                AddDeviceInfo(report, body);
                AddReportFields(report.History, body, fields);
                AddDeviceSetup(report.History, body);

                AddSummaryInformation(report.History, body, "Measurement Summary Information");

                // The graph goes before the readings tables, and each optional section is chosen
                // only by this report's own export flags.
                if (report.ExportGraph)
                {
                    // Render the graph as an image
                    AddGraph(report, mainPart);
                }
                if (report.ExportModified)
                {
                    // Add the parsed, formatted log information
                    AddReadings(report.History, mainPart, "Modified Summary", true, report.ReadingsToShow);
                }
                // When modified readings were also exported, the original table gets its own
                // "Original Summary" heading. Otherwise the empty header makes AddReadings write
                // no heading at all, and the table follows the summary directly.
                if (report.ExportOriginal)
                {
                    // Add the parsed, formatted log information
                    AddReadings(report.History, mainPart, report.ExportModified ? "Original Summary" : "", false, report.ReadingsToShow);
                }
                // Events always come last; AddEvents writes nothing, not even its heading, when no
                // event is of a kind it handles.
                AddEvents(report.Events, body);
            }
        }

        /// <summary>
        /// Writes a combined report. The combined entry supplies the device info, fields, setup,
        /// summary and readings tables, and one section per entry in reports follows. The combined
        /// Report's ExportGraph flag and Events are not read here, so the combined part has no
        /// graph and no event list.
        /// </summary>
        public void Save(List<Report> reports, Report combined, string filename, IReportFields fields)
        {
            // For details on parts and parts type, see https://docs.microsoft.com/en-us/office/open-xml/structure-of-a-word-processing-document

            // Create a Wordprocessing document.
            using (WordprocessingDocument package = WordprocessingDocument.Create(filename, WordprocessingDocumentType.Document))
            {
                // Add a new main document part.
                MainDocumentPart mainPart = package.AddMainDocumentPart();
                package.MainDocumentPart.Document = new Document();
                Body body = package.MainDocumentPart.Document.AppendChild(new Body());

                AddStyles(mainPart);
                AddHeader(mainPart, fields.LogoPath);
                AddDeviceInfo(combined, body);
                AddReportFields(combined.History, body, fields);
                AddDeviceSetup(combined.History, body);

                // With an empty reports list the titles fall back to the single-report wording.
                AddSummaryInformation(combined.History, body, reports.Count > 0 ? "Combined Measurement Summary Information" : "Measurement Summary Information");

                if (combined.ExportModified)
                {
                    // Add the parsed, formatted log information
                    AddReadings(combined.History, mainPart, reports.Count > 0 ? "Modified Combined Summary" : "Modified Summary", true, combined.ReadingsToShow);
                }
                if (combined.ExportOriginal)
                {
                    // Add the parsed, formatted log information
                    string text = reports.Count > 0 ? combined.ExportModified ? "Combined Original Summary" : "Combined Summary" : combined.ExportModified ? "Original Summary" : "";
                    AddReadings(combined.History, mainPart, text, false, combined.ReadingsToShow);
                }
                // Each individual section repeats the per-report part of the single Save. Device
                // info, report fields and setup are left out because they are shown once for the
                // combined entry.
                foreach (Report report in reports)
                {
                    // Each individual section opens with its own summary heading, which marks
                    // where one report ends and the next begins.
                    AddSummaryInformation(report.History, body, "Individual Measurement Summary Information");
                    if (report.ExportGraph)
                    {
                        // Render the graph as an image
                        AddGraph(report, mainPart);
                    }
                    if (report.ExportModified)
                    {
                        // Add the parsed, formatted log information
                        AddReadings(report.History, mainPart, "Modified Summary", true, report.ReadingsToShow);
                    }
                    if (report.ExportOriginal)
                    {
                        // Add the parsed, formatted log information
                        AddReadings(report.History, mainPart, report.ExportModified ? "Original Summary" : "", false, report.ReadingsToShow);
                    }
                    AddEvents(report.Events, body);
                }
            }
        }

        /// <summary>
        /// Writes one paragraph: the device name in a bold run, then a second, plain run holding a
        /// gap, the serial number and a trailing line break. The bold property sits only on the
        /// first run, so the serial number is not bold.
        /// </summary>
        private void AddDeviceInfo(Report report, Body body)
        {
            var p = body.AppendChild(new Paragraph());
            var run = p.AppendChild(new Run());
            var bold = run.AppendChild(new RunProperties()).AppendChild(new Bold());
            bold.Val = new OnOffValue(true);
            run.AppendChild(new Text(report.DeviceName));
            run = p.AppendChild(new Run());
            // The space mode must be Preserve; otherwise Word drops whitespace at the edges of a
            // text element and the gap between name and serial number disappears.
            run.AppendChild(new Text("     ") { Space = SpaceProcessingModeValues.Preserve });
            run.AppendChild(new Text("SN: " + report.SerialNumber));
            // The trailing Break adds a blank line inside the same paragraph, separating it from
            // the next section.
            run.AppendChild(new Break());
        }

        /// <summary>
        /// Lays out all virtual dosimeters side by side in a one-row table with two cells per
        /// dosimeter: a label cell listing six setting names and a right-aligned value cell holding
        /// the matching values. Labels and values are matched only by position, so a new setting
        /// needs a line in both lists at the same place.
        /// </summary>
        private void AddDeviceSetup(HistoryEntry entry, Body body)
        {
            var p = body.AppendChild(new Paragraph());
            p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" }));
            p.AppendChild(new Run()).AppendChild(new Text("Device Setup"));

            // CreateTable adds one 1800-twip label column and one 600-twip value column per
            // dosimeter. With 3 dosimeters that is 6 grid columns and 7200 twips, which is 5
            // inches.
            var table = body.AppendChild(CreateTable(entry.VirtualDosimeters.Count, 1800, 600));
            var row = table.AppendChild(new TableRow());

            for (int i = 0; i < entry.VirtualDosimeters.Count; i++)
            {
                var d = entry.VirtualDosimeters[i];
                var cell = row.AppendChild(new TableCell());
                TableCellProperties tablePr = cell.AppendChild(new TableCellProperties());
                tablePr.Append(new TableCellWidth() { Width = @"1800" });
                // Each dosimeter after the first gets a single left border and 115 twips of left
                // padding, which draws a divider between neighbouring groups. Border size 4 is in
                // eighths of a point, so the line is half a point wide.
                if (i > 0)
                {
                    var borders = tablePr.AppendChild(new TableCellBorders());
                    borders.AppendChild(new LeftBorder() { Val = BorderValues.Single, Color = "000000", Size = 4, Space = 0 });

                    var margin = tablePr.AppendChild(new TableCellMargin());
                    margin.AppendChild(new LeftMargin() { Width = @"115" });
                }
                // The dosimeter name uses the Heading style so it is bold, like the section
                // headings.
                p = cell.AppendChild(new Paragraph());
                p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" }));
                p.AppendChild(new Run()).AppendChild(new Text(d.Settings.Name));

                p = cell.AppendChild(new Paragraph());
                var run = p.AppendChild(new Run());
                run.AppendChild(new Text("Response"));
                run.AppendChild(new Break());
                run.AppendChild(new Text("Threshold"));
                run.AppendChild(new Break());
                run.AppendChild(new Text("Upper Limit"));
                run.AppendChild(new Break());
                run.AppendChild(new Text("Exchange Rate"));
                run.AppendChild(new Break());
                run.AppendChild(new Text("Criterion Level"));
                run.AppendChild(new Break());
                run.AppendChild(new Text("RMS Weighting"));

                cell = row.AppendChild(new TableCell());
                // Every value cell except the last gets right padding to leave room before the
                // next divider; the last group stays flush with the table edge.
                if (i < entry.VirtualDosimeters.Count - 1)
                {
                    var margin = cell.AppendChild(new TableCellProperties()).AppendChild(new TableCellMargin());
                    margin.AppendChild(new RightMargin() { Width = @"115" });
                }
                p = cell.AppendChild(new Paragraph());
                p.AppendChild(new ParagraphProperties()).AppendChild(new Justification { Val = JustificationValues.Right });
                run = p.AppendChild(new Run());
                // The value run starts with a Break so the values begin one line lower, level with
                // the labels that sit below the name heading.
                run.AppendChild(new Break());
                run.AppendChild(new Text(Report.ResponseString(d.Settings.Response)));
                run.AppendChild(new Break());
                run.AppendChild(new Text(d.Settings.Threshold.ToString()));
                run.AppendChild(new Break());
                run.AppendChild(new Text(d.Settings.UpperLimit.ToString()));
                run.AppendChild(new Break());
                run.AppendChild(new Text(d.Settings.Exchange.ToString()));
                run.AppendChild(new Break());
                run.AppendChild(new Text(d.Settings.CriterionLevel.ToString()));
                run.AppendChild(new Break());
                run.AppendChild(new Text(d.Settings.RMS.ToString()));
            }
            // The empty paragraph after the table separates it from the next section.
            body.AppendChild(new Paragraph()).AppendChild(new Run());
        }

        /// <summary>
        /// Lists the events in the given order, one paragraph per voice note, text note, automatic
        /// recording, pause or resume. An event of any other type is skipped silently.
        /// </summary>
        private void AddEvents(List<Report.Event> events, Body body)
        {
            // The local function captures headerWritten, so the heading is written lazily and at
            // most once, just before the first recognized event. An empty list, or one holding
            // only unknown types, produces no section at all.
            bool headerWritten = false;

            void WriteHeader()
            {
                if (!headerWritten)
                {
                    var p = body.AppendChild(new Paragraph());
                    p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" }));
                    p.AppendChild(new Run(new Text("Measurement Event Details")));
                    headerWritten = true;
                }
            }

            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (e is Report.VoiceNoteEvent voiceNoteEvent)
                {
                    WriteHeader();
                    var run = body.AppendChild(new Paragraph()).AppendChild(new Run());
                    // The timestamp and duration are inserted with string.Format's default
                    // formatting of their types.
                    run.AppendChild(new Text(string.Format("Voice note added at {0}, duration: {1}", voiceNoteEvent.Timestamp, voiceNoteEvent.Duration)));
                    run.AppendChild(new Break());
                }
                else if (e is Report.TextNoteEvent textNoteEvent)
                {
                    WriteHeader();
                    var p = body.AppendChild(new Paragraph());
                    // KeepNext keeps the "Text note added" line on the same page as the note
                    // paragraph that follows.
                    p.AppendChild(new ParagraphProperties()).AppendChild(new KeepNext());
                    p.AppendChild(new Run()).AppendChild(new Text(string.Format("Text note added at {0}", textNoteEvent.Timestamp)));
                    var run = body.AppendChild(new Paragraph()).AppendChild(new Run());
                    run.AppendChild(new Text(textNoteEvent.Note));
                    run.AppendChild(new Break());
                }
                else if (e is Report.AutomaticRecordEvent autoRecNoteEvent)
                {
                    WriteHeader();
                    var run = body.AppendChild(new Paragraph()).AppendChild(new Run());
                    run.AppendChild(new Text(string.Format("Auto-threshold Audio Capture at {0}", autoRecNoteEvent.Timestamp)));
                    run.AppendChild(new Break());
                }
                else if (e is Report.PauseEvent pauseEvent)
                {
                    WriteHeader();
                    var run = body.AppendChild(new Paragraph()).AppendChild(new Run());
                    run.AppendChild(new Text(string.Format("Pause at {0}", pauseEvent.Timestamp)));
                    run.AppendChild(new Break());
                }
                else if (e is Report.ResumeEvent resumeEvent)
                {
                    WriteHeader();
                    var run = body.AppendChild(new Paragraph()).AppendChild(new Run());
                    run.AppendChild(new Text(string.Format("Resume at {0}", resumeEvent.Timestamp)));
                    run.AppendChild(new Break());
                }
            }
        }

        /// <summary>
        /// Draws the graph only when the report has a log; a report without one gets nothing, not
        /// even the spacing paragraph. The width is Report.GraphWidth inches, and the height
        /// follows the rendered image's aspect ratio.
        /// </summary>
        private void AddGraph(Report report, MainDocumentPart mainPart)
        {
            if (report.Log != null)
            {
                // Add the graph itself
                var drawing = InsertImage(mainPart, report.RenderGraph(), "Graph", "graph.png", Report.GraphWidth);
                // An inline Drawing must sit inside a run inside a paragraph, so it is wrapped in
                // both before being appended.
                mainPart.Document.Body.AppendChild(new Paragraph(new Run(drawing)));
                // The empty paragraph leaves a blank line below the graph.
                mainPart.Document.Body.AppendChild(new Paragraph());
            }
        }

        /// <summary>
        /// Appends the logo paragraph, then a bold product title line ending in a break. Both sit
        /// in the body, so they appear once at the start of the document.
        /// </summary>
        private void AddHeader(MainDocumentPart mainPart, string logoPath)
        {
            AddLogo(mainPart, logoPath);

            var run = mainPart.Document.Body.AppendChild(new Paragraph()).AppendChild(new Run());
            var bold = run.AppendChild(new RunProperties()).AppendChild(new Bold());
            bold.Val = new OnOffValue(true);
            run.AppendChild(new Text("NoiseCHEK Noise Dosimeter"));
            run.AppendChild(new Break());
        }

        /// <summary>
        /// Loads the logo bytes and a file name for them, then inserts the image 2 inches wide,
        /// with its height taken from the image's aspect ratio.
        /// </summary>
        private void AddLogo(MainDocumentPart mainPart, string logoPath)
        {
            byte[] data;
            string filename;
            // A missing or empty logo path falls back to the embedded "pelmeDex.logo.png"
            // resource.
            if (File.Exists(logoPath))
            {
                data = Report.LoadImageFile(logoPath);
                // Only the file name, without directories, becomes the picture's name in its
                // drawing properties.
                filename = Path.GetFileName(logoPath);
            }
            else
            {
                data = Report.LoadImage("pelmeDex.logo.png");
                filename = "pelmeDex.logo.png";
            }
            var drawing = InsertImage(mainPart, data, "Logo", filename, 2);
            mainPart.Document.Body.AppendChild(new Paragraph(new Run(drawing)));
        }

        /// <summary>
        /// Writes an optional heading block, then a two-row readings table with one column pair per
        /// dosimeter. The first row holds the dosimeter names, each spanning its pair; the second
        /// holds a label cell and a right-aligned value cell. Only reading ids found in
        /// showReadings appear, and both cells list them in the same fixed order (0, 1, 2, 5, 6, 7,
        /// 4, 8, 9–14, 15, 16, 17), so label and value lines line up by position.
        /// </summary>
        private void AddReadings(HistoryEntry entry, MainDocumentPart mainPart, string header, bool modified, SortedSet<int> showReadings)
        {
            var body = mainPart.Document.Body;
            // An empty header skips the whole heading block, including the modified-data warning
            // and total runtime, even when modified is true.
            if (header.Length > 0)
            {
                if (modified)
                {
                    var p = body.AppendChild(new Paragraph());
                    // KeepNext is set on each heading-block paragraph so the heading, warning and
                    // runtime stay on the same page as the table that follows.
                    p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" })).AppendChild(new KeepNext());
                    p.AppendChild(new Run()).AppendChild(new Text(header));

                    // The warning icon is 0.125 inch wide, which is 0.125 × 914400 = 114300 EMU;
                    // its height follows the icon's aspect ratio.
                    var warning = InsertImage(mainPart, Report.LoadImage("pelmeDex.warning.png"), "Warning", "warning.png", 0.125);

                    p = body.AppendChild(new Paragraph());
                    p.AppendChild(new ParagraphProperties()).AppendChild(new KeepNext());
                    p.AppendChild(new Run(warning));
                    var run = p.AppendChild(new Run());
                    var runProperties = run.AppendChild(new RunProperties());
                    var fontSize = runProperties.AppendChild(new FontSize());
                    // FontSize is in half-points, so 18 is 9 pt, smaller than the 10 pt default
                    // set in AddStyles.
                    fontSize.Val = @"18";
                    run.AppendChild(new Text("Data has been modified"));

                    p = body.AppendChild(new Paragraph());
                    p.AppendChild(new ParagraphProperties()).AppendChild(new KeepNext());
                    // The runtime comes from the first modified dosimeter only, so that list needs
                    // at least one entry here. Fractional seconds are dropped: 3725.8 s prints as
                    // 01:02:05.
                    p.AppendChild(new Run()).AppendChild(new Text(string.Format("Total Runtime: {0}", TimeSpan.FromSeconds(Math.Floor(entry.ModifiedVirtualDosimeters[0].RuntimeSeconds)))));
                }
                else
                {
                    var p = body.AppendChild(new Paragraph());
                    p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" })).AppendChild(new KeepNext());
                    p.AppendChild(new Run()).AppendChild(new Text(header));
                }
            }

            // The modified flag selects which dosimeter list feeds the table; the same
            // showReadings filter applies to both lists.
            IList<HistoryVirtualDosimeter> readings = modified ? entry.ModifiedVirtualDosimeters : entry.VirtualDosimeters;

            // 1200 + 1200 gives each dosimeter a 2400-twip column pair, which the name cells below
            // span.
            var table = body.AppendChild(CreateTable(readings.Count, 1200, 1200));

            var row = table.AppendChild(new TableRow());
            // CantSplit stops a row from breaking across pages, so each dosimeter's labels and
            // values stay together.
            TableRowProperties trPr = row.AppendChild(new TableRowProperties());
            CantSplit cantSplit = new CantSplit();
            cantSplit.Val = new EnumValue<OnOffOnlyValues>() { InnerText = "true" };
            trPr.AddChild(cantSplit);

            for (int i = 0; i < readings.Count; i++)
            {
                var r = readings[i];
                var cell = row.AppendChild(new TableCell());
                TableCellProperties tablePr = cell.AppendChild(new TableCellProperties());
                tablePr.Append(new TableCellWidth() { Width = @"2400" });
                // GridSpan 2 makes the name cell cover both the label and value columns of its
                // dosimeter, which matches its 2400 width.
                tablePr.Append(new GridSpan() { Val = 2 });
                if (i > 0)
                {
                    var borders = tablePr.AppendChild(new TableCellBorders());
                    borders.AppendChild(new LeftBorder() { Val = BorderValues.Single, Color = "000000", Size = 4, Space = 0 });

                    var margin = tablePr.AppendChild(new TableCellMargin());
                    margin.AppendChild(new LeftMargin() { Width = @"115" });
                }
                // Every name cell except the last gets right padding, mirroring the left padding
                // given to the next cell.
                if (i < readings.Count - 1)
                {
                    // The right margin joins the cell's TableCellMargin, made here when the cell
                    // has no left margin.
                    var tablePr2 = tablePr.GetFirstChild<TableCellMargin>() ?? tablePr.AppendChild(new TableCellMargin());
                    tablePr2.AppendChild(new RightMargin() { Width = @"115" });
                }
                var p = cell.AppendChild(new Paragraph());
                // KeepNext on the name keeps the header row on the same page as the readings row.
                p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" })).Append(new KeepNext());
                p.AppendChild(new Run()).AppendChild(new Text(r.Settings.Name));
            }
            row = table.AppendChild(new TableRow());
            trPr = row.AppendChild(new TableRowProperties());
            cantSplit = new CantSplit();
            cantSplit.Val = new EnumValue<OnOffOnlyValues>() { InnerText = "true" };
            trPr.AddChild(cantSplit);
            for (int i = 0; i < readings.Count; i++)
            {
                var r = readings[i];
                var cell = row.AppendChild(new TableCell());
                TableCellProperties tablePr = cell.AppendChild(new TableCellProperties());
                tablePr.Append(new TableCellWidth() { Width = @"1200" });
                if (i > 0)
                {
                    var borders = tablePr.AppendChild(new TableCellBorders());
                    borders.AppendChild(new LeftBorder() { Val = BorderValues.Single, Color = "000000", Size = 4, Space = 0 });

                    var margin = tablePr.AppendChild(new TableCellMargin());
                    margin.AppendChild(new LeftMargin() { Width = @"115" });
                }
                var run = cell.AppendChild(new Paragraph()).AppendChild(new Run());
                // Labels come from Report.ReadingString, except for ids 2, 8, 15, 16 and 17, which
                // use fixed text here.
                if (showReadings.Contains(0))
                {
                    run.AppendChild(new Text(Report.ReadingString(0)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(1))
                {
                    run.AppendChild(new Text(Report.ReadingString(1)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(2))
                {
                    // The label for reading 2 depends on the dosimeter's setting: a non-zero Leq
                    // shows "Leq", and zero shows "Lavg". The value cell applies the same test to
                    // choose r.Leq or r.Lavg.
                    run.AppendChild(new Text(r.Settings.Leq != 0 ? "Leq" : "Lavg"));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(5))
                {
                    run.AppendChild(new Text(Report.ReadingString(5)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(6))
                {
                    run.AppendChild(new Text(Report.ReadingString(6)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(7))
                {
                    run.AppendChild(new Text(Report.ReadingString(7)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(4))
                {
                    run.AppendChild(new Text(Report.ReadingString(4)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(8))
                {
                    run.AppendChild(new Text("ULT"));
                    run.AppendChild(new Break());
                }
                // Ids 9 through 14 get their labels in one loop, while the value cell handles each
                // of them separately; both sides run in ascending order, so they stay aligned.
                for (int id = 9; id < 15; id++)
                {
                    if (showReadings.Contains(id))
                    {
                        run.AppendChild(new Text(Report.ReadingString(id)));
                        run.AppendChild(new Break());
                    }
                }
                if (showReadings.Contains(15))
                {
                    run.AppendChild(new Text("Exp. Pts."));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(16))
                {
                    run.AppendChild(new Text("Exp. Pts/h"));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(17))
                {
                    run.AppendChild(new Text("CUL"));
                    run.AppendChild(new Break());
                }
                // Every shown reading ends with a Break, so the last one is removed to avoid a
                // blank line at the bottom of the cell. With nothing selected the run stays empty.
                if (run.ChildElements.Count > 0)
                {
                    run.RemoveChild(run.LastChild);
                }

                cell = row.AppendChild(new TableCell());
                tablePr = cell.AppendChild(new TableCellProperties());
                tablePr.Append(new TableCellWidth() { Width = @"1200" });
                // The value cell gets right padding in every pair but the last, mirroring the left
                // padding on the following label cell.
                if (i < readings.Count - 1)
                {
                    tablePr.AppendChild(new TableCellMargin(new RightMargin() { Width = @"115" }));
                }
                var p = cell.AppendChild(new Paragraph());
                p.AppendChild(new ParagraphProperties()).AppendChild(new Justification { Val = JustificationValues.Right });
                run = p.AppendChild(new Run());
                if (showReadings.Contains(0))
                {
                    // Level values use one decimal place followed by " dB" and the RMS weighting
                    // text: a TWA of 85.04 prints as "85.0 dB" plus r.Settings.RMS. Peak (7) and C
                    // minus A (12) carry no weighting suffix.
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.TWA, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(1))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0}%", r.Dose)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(2))
                {
                    if (r.Settings.Leq != 0)
                    {
                        run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.Leq, r.Settings.RMS)));
                    }
                    else
                    {
                        run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.Lavg, r.Settings.RMS)));
                    }
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(5))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.Lmax, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(6))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.Lmin, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(7))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB", r.Peak)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(4))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} Pa²-h", r.Exposure)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(8))
                {
                    // The upper limit (8) and the continuous upper limit (17) are printed without
                    // numeric formatting.
                    run.AppendChild(new Text(r.UpperLimit.ToString()));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(9))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.SEL, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(10))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.ProjectedTWA, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(11))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0}%", r.ProjectedDose)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(12))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB", r.CMinusA)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(13))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.LEPd, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(14))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0} dB{1}", r.LEx, r.Settings.RMS)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(15))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0}", r.ExposurePoints)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(16))
                {
                    run.AppendChild(new Text(string.Format("{0:0.0}", r.ExposurePointsPerHour)));
                    run.AppendChild(new Break());
                }
                if (showReadings.Contains(17))
                {
                    run.AppendChild(new Text(string.Format("{0}", r.ContinuousUpperLimit)));
                    run.AppendChild(new Break());
                }
                // The same trailing-break trim keeps the value cell the same number of lines as
                // the label cell.
                if (run.ChildElements.Count > 0)
                {
                    run.RemoveChild(run.LastChild);
                }
            }
            // The closing empty paragraph separates the table from the next heading or table.
            body.AppendChild(new Paragraph());
        }

        /// <summary>
        /// Writes a bold "Sample date:" label followed by the entry's start time, then one line for
        /// each non-empty report field in a fixed order, then a blank paragraph. Each field is read
        /// through Length, so the fields object must supply non-null strings; an empty string just
        /// drops that line.
        /// </summary>
        private void AddReportFields(HistoryEntry entry, Body body, IReportFields fields)
        {
            void InsertLine(string text)
            {
                body.AppendChild(new Paragraph()).AppendChild(new Run()).AppendChild(new Text(text));
            }

            var p = body.AppendChild(new Paragraph());
            var run = p.AppendChild(new Run());
            var bold = run.AppendChild(new RunProperties()).AppendChild(new Bold());
            bold.Val = new OnOffValue(true);
            run.AppendChild(new Text("Sample date:"));
            run = p.AppendChild(new Run());
            // Preserve keeps the single space between the bold label and the date.
            run.AppendChild(new Text(" ") { Space = SpaceProcessingModeValues.Preserve });
            run.AppendChild(new Text(entry.StartTime.ToString()));
            run.Append(new Break());
            if (fields.ReportTitle.Length != 0)
            {
                InsertLine($"Title: {fields.ReportTitle}");
            }
            if(fields.Company.Length != 0)
            {
                InsertLine($"Company: {fields.Company}");
            }
            if(fields.Location.Length != 0)
            {
                InsertLine($"Location: {fields.Location}");
            }
            if (fields.Subject.Length != 0)
            {
                InsertLine($"Subject's Name: {fields.Subject}");
            }
            if (fields.Manager.Length != 0)
            {
                InsertLine($"Sample Manager: {fields.Manager}");
            }
            if (fields.Calibrator.Length != 0)
            {
                InsertLine($"Calibrator Model & SN: {fields.Calibrator}");
            }
            if (fields.Comments.Length != 0)
            {
                InsertLine($"Comments: {fields.Comments}");
            }
            body.AppendChild(new Paragraph()).AppendChild(new Run());
        }

        /// <summary>
        /// Builds the styles part: document defaults of Arial (NSimSun for East Asian text) at 10
        /// pt, plus the "Normal" and "Heading" paragraph styles. It is called once per package,
        /// before any paragraph refers to a style.
        /// </summary>
        private void AddStyles(MainDocumentPart mainPart)
        {
            var styles = new Styles();
            var docDefaults = new DocDefaults();
            var runPropDefault = new RunPropertiesDefault();
            var runPropBase = new RunPropertiesBaseStyle();
            runPropBase.Append(new RunFonts()
            {
                Ascii = "Arial",
                HighAnsi = "Arial",
                EastAsia = "NSimSun",
                ComplexScript = "Arial Unicode MS"
            });
            // Kern is in half-points, so 2 turns on kerning for text of 1 pt and larger.
            runPropBase.Append(new Kern() { Val = 2U });
            // FontSize 20 is in half-points, giving the 10 pt default body size.
            runPropBase.Append(new FontSize() { Val = "20" });
            runPropDefault.Append(runPropBase);
            docDefaults.Append(runPropDefault);
            styles.Append(docDefaults);

            // The two styles differ only in bold. Both set zero spacing before and after
            // paragraphs, so blank lines come only from Breaks and empty paragraphs.
            styles.Append(GetNormalStyle());
            styles.Append(GetHeadingStyle());

            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            stylesPart.Styles = styles;
        }

        private void AddSummaryInformation(HistoryEntry entry, Body body, string title)
        {
            var p = body.AppendChild(new Paragraph());
            p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" }));
            var run = p.AppendChild(new Run());
            run.AppendChild(new Text(title));

            p = body.AppendChild(new Paragraph());
            run = p.AppendChild(new Run());
            run.AppendChild(new Text(string.Format("Pre Calibration: 1 kHz @ 114 dB, {0}", entry.PreCalTimestamp)));
            run.AppendChild(new Break());
            run.AppendChild(new Text(string.Format("Run Started: {0}", entry.StartTime)));
            run.AppendChild(new Break());
            run.AppendChild(new Text(string.Format("Run Ended: {0}", entry.StopTime)));
            run.AppendChild(new Break());
            run.AppendChild(new Text(string.Format("Total Runtime: {0}", TimeSpan.FromSeconds(Math.Floor(entry.Runtime.TotalSeconds)))));

            if (entry.PostCalValid)
            {
                run.AppendChild(new Break());
                run.AppendChild(new Text(string.Format("Post Calibration: {0:+0.0;-0.0;+0.0} dB, {1}", entry.GetCalDifference(), entry.PostCalTimestamp)));
            }
            run.AppendChild(new Break());
        }

        /// <summary>
        /// Returns an empty, left-aligned table with zero indent and zero default cell margins, and
        /// a grid of two columns per dosimeter. Callers add the rows and give individual cells
        /// their own padding. Zero dosimeters gives an empty grid.
        /// </summary>
        private Table CreateTable(int numDosimeters, int labelWidth, int valueWidth)
        {
            // Create an empty table.
            Table table = new Table();

            // Create a TableProperties object and specify its border information.
            TableProperties tblProp = table.AppendChild(new TableProperties());
            tblProp.Append(new TopMargin { Width = "0" });
            tblProp.Append(new TableJustification { Val = TableRowAlignmentValues.Left }); // Left indent table
            tblProp.Append(new TableIndentation { Width = 0 });

            // With zero default margins, the 115-twip left and right margins set on individual
            // cells are the only padding, so only the sides next to a divider are padded.
            TableCellMarginDefault tableCellMarginDefault = tblProp.AppendChild(new TableCellMarginDefault());
            tableCellMarginDefault.Append(new TopMargin { Width = "0" });
            tableCellMarginDefault.Append(new TableCellLeftMargin() { Width = 0 });
            tableCellMarginDefault.Append(new BottomMargin { Width = "0" });
            tableCellMarginDefault.Append(new TableCellRightMargin() { Width = 0 });

            // Create a TableGrid object.
            TableGrid tblGrid = table.AppendChild(new TableGrid());

            // Set the columns widths.
            for (int i = 0; i < numDosimeters; ++i)
            {
                // The label column comes first in each pair; cells are laid out in that same
                // order.
                tblGrid.Append(new GridColumn() { Width = $"{labelWidth}" });
                tblGrid.Append(new GridColumn() { Width = $"{valueWidth}" });
            }
            return table;
        }

        /// <summary>
        /// Defines the style with id "Normal": Arial fonts, 10 pt, and no spacing before or after.
        /// PrimaryStyle marks it for Word's quick style list.
        /// </summary>
        private Style GetNormalStyle()
        {
            var styleNormal = new Style()
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal"
            };
            var styleNormalName = new StyleName() { Val = "Normal" };
            var stylePPHNormal = new StyleParagraphProperties();
            stylePPHNormal.Append(new SpacingBetweenLines() { Before = "0", After = "0" });
            var styleRPrNormal = new StyleRunProperties();
            styleRPrNormal.Append(new RunFonts()
            {
                Ascii = "Arial",
                HighAnsi = "Arial",
                EastAsia = "NSimSun",
                ComplexScript = "Arial Unicode MS"
            });
            styleRPrNormal.Append(new FontSize() { Val = "20" });

            styleNormal.Append(styleNormalName);
            styleNormal.Append(new PrimaryStyle());
            styleNormal.Append(stylePPHNormal);
            styleNormal.Append(styleRPrNormal);
            return styleNormal;
        }

        /// <summary>
        /// Identical to the Normal style plus bold. Its id "Heading" is the string every heading
        /// paragraph in this class refers to, so renaming it means changing each ParagraphStyleId.
        /// </summary>
        private Style GetHeadingStyle()
        {
            var styleHeading = new Style()
            {
                Type = StyleValues.Paragraph,
                StyleId = "Heading"
            };
            var styleHeadingName = new StyleName() { Val = "Heading" };
            var stylePPHHeading = new StyleParagraphProperties();
            stylePPHHeading.Append(new SpacingBetweenLines() { Before = "0", After = "0" });
            var styleRPrHeading = new StyleRunProperties();
            styleRPrHeading.Append(new RunFonts()
            {
                Ascii = "Arial",
                HighAnsi = "Arial",
                EastAsia = "NSimSun",
                ComplexScript = "Arial Unicode MS"
            });
            styleRPrHeading.Append(new FontSize() { Val = "20" });
            styleRPrHeading.Append(new Bold() { Val = OnOffValue.FromBoolean(true) });

            styleHeading.Append(styleHeadingName);
            styleHeading.Append(new PrimaryStyle());
            styleHeading.Append(stylePPHHeading);
            styleHeading.Append(styleRPrHeading);
            return styleHeading;
        }

        /// <summary>
        /// Decodes the bytes only to read the pixel size and format. It scales the image to the
        /// requested width in inches, keeping the aspect ratio, stores the original bytes as a JPEG
        /// or PNG image part, and returns a Drawing that points at that part. Any other format
        /// returns null without adding a part.
        /// </summary>
        public Drawing InsertImage(MainDocumentPart mainPart, byte[] imageData, string name, string filename, double widthInches)
        {
            using var bmp = new Bitmap(new MemoryStream(imageData));

            // Example: a 400 × 100 image at 2 inches gives a ratio of 4, a width of 2 × 914400 =
            // 1828800 EMU and a height of 457200 EMU, which is half an inch.
            double ratio = bmp.Width / (double)bmp.Height;
            long width = (long) (914400 * widthInches);
            // The long cast truncates the height to whole EMU.
            long height = (long) (width / ratio);

            ImagePartType imageType;
            // The format comes from the decoded image's RawFormat, not from the file name.
            if (System.Drawing.Imaging.ImageFormat.Jpeg.Equals(bmp.RawFormat))
            {
                imageType = ImagePartType.Jpeg;
            }
            else if (System.Drawing.Imaging.ImageFormat.Png.Equals(bmp.RawFormat))
            {
                imageType = ImagePartType.Png;
            }
            else
            {
                return null;
            }
            var imagePart = mainPart.AddImagePart(imageType);
            // A new stream over the same bytes is fed, so the part stores the source bytes
            // unchanged rather than a re-encoded bitmap.
            imagePart.FeedData(new MemoryStream(imageData));
            // GetIdOfPart returns the relationship id that the picture's blip embeds to find this
            // part.
            return AddImageToBody(mainPart, mainPart.GetIdOfPart(imagePart), width, height, name, filename);
        }

        /// <summary>
        /// Builds the DrawingML inline picture. Extent sets the size in the text flow and Extents
        /// sets the picture's own size, both from the same EMU width and height. The blip's Embed
        /// ties the picture to its image part. The aspect ratio is locked, and all distances from
        /// text are zero.
        /// </summary>
        private static Drawing AddImageToBody(MainDocumentPart mainPart, string relationshipId, long width, long height, string name, string filename)
        {
            // Define the reference of the image.
            var element =
                 new Drawing(
                     new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent() { Cx = width, Cy = height },
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent()
                         {
                             LeftEdge = 0L,
                             TopEdge = 0L,
                             RightEdge = 0L,
                             BottomEdge = 0L
                         },
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties()
                         {
                             Id = (UInt32Value)1U,
                             Name = name
                         },
                         new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks() { NoChangeAspect = true }),
                         new DocumentFormat.OpenXml.Drawing.Graphic(
                             new DocumentFormat.OpenXml.Drawing.GraphicData(
                                 new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                     new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                         new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties()
                                         {
                                             Id = (UInt32Value)0U,
                                             Name = filename
                                         },
                                         new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                     new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                         new DocumentFormat.OpenXml.Drawing.Blip(
                                             new DocumentFormat.OpenXml.Drawing.BlipExtensionList(
                                                 new DocumentFormat.OpenXml.Drawing.BlipExtension()
                                                 {
                                                     Uri ="{28A0092B-C50C-407E-A947-70E740481C1C}"
                                                 })
                                         )
                                         {
                                             // Embed must name a relationship of the main document
                                             // part for the picture to find its image data.
                                             Embed = relationshipId,
                                             CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                                         },
                                         new DocumentFormat.OpenXml.Drawing.Stretch(
                                             new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                     new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                         new DocumentFormat.OpenXml.Drawing.Transform2D(
                                             new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L },
                                             new DocumentFormat.OpenXml.Drawing.Extents() { Cx = width, Cy = height }),
                                         new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                             new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                                         )
                                         { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle }))
                             )
                             { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
                     )
                     {
                         // Zero distances on every side let the image sit in the line with no
                         // extra gap around it.
                         DistanceFromTop = (UInt32Value)0U,
                         DistanceFromBottom = (UInt32Value)0U,
                         DistanceFromLeft = (UInt32Value)0U,
                         DistanceFromRight = (UInt32Value)0U,
                         EditId = "50D07946"
                     });
            return element;
        }
    }
}

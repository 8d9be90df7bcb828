/*
 * Builds and draws a WPF noise-level graph for one logged session. The constructor copies the
 * log's detail rows into GraphRecords and collects pause spans from Pause and Resume events. It
 * then moves every record at or after a pause later by that pause's length, so records sit on the
 * wall clock. Update clears and refills the layout's canvases: dB grid and labels, polylines for
 * each logged segment, motion bands, time lines and zone boxes, with ToX and ToY mapping time and
 * level onto pixels. Zone offsets are applied to records just before the lines are plotted.
 * UpdateKey rebuilds the legend and runs again when Settings, or a dosimeter selection added to
 * it, raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace pelmeDex
{
    public class GraphBuilder
    {
        /// <summary>
        /// Supplies the Graph, Level, Motion, WallTime and ElapsedTime canvases that Update clears
        /// and fills; Graph's size also sets the x and y scales.
        /// </summary>
        IGraphLayout layout;
        /// <summary>
        /// Session metadata: start, stop and runtime, the offset zones and the virtual dosimeter
        /// names.
        /// </summary>
        HistoryEntry entry;
        /// <summary>
        /// Source of detail rows, per-dosimeter rows (indexed [dosimeter][row] and kept parallel to
        /// the detail rows) and pause/resume events.
        /// </summary>
        DosimeterLog log;

        /// <summary>
        /// When false, AddZones draws nothing and UpdateOffsets sets every record's Offset to 0.
        /// </summary>
        bool includeZones;
        
        /// <summary>
        /// Legend lines rebuilt by UpdateKey, capped at eight to match the eight polylines in each
        /// segment.
        /// </summary>
        public ObservableCollection<string> KeyText { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// One entry per log detail row, in log order; after OffsetTimestamps each Timestamp is
        /// wall-clock time, so gaps appear where logging paused.
        /// </summary>
        public readonly List<GraphRecord> GraphRecords = new List<GraphRecord>();     
        /// <summary>
        /// Pause spans in event order; a pause with no Resume ends at the last detail row's time.
        /// </summary>
        public readonly List<GraphPause> GraphPauses = new List<GraphPause>();
        /// <summary>
        /// Top of the 10 dB steps tried by AddYLines and AddYTicks; steps above Settings.YMax are
        /// skipped anyway.
        /// </summary>
        readonly double MaxDb = 150;

        public GraphSettings Settings { get; } = new GraphSettings();
        /// <summary>
        /// Handlers are attached before Build so the dosimeter selections that LoadSettings adds
        /// get their PropertyChanged hooked. Build only prepares data; nothing is drawn until
        /// Update runs once the canvases have a size.
        /// </summary>
        public GraphBuilder(IGraphLayout layout, HistoryEntry entry, DosimeterLog log, bool includeZones)
        {
            this.layout = layout;
            this.entry = entry;
            this.log = log;
            this.includeZones = includeZones;
            StartTime = entry.StartTime;
            EndTime = entry.StopTime;
            WatchForSettingsChanges();
            Build();
        }
        /// <summary>
        /// StartTime and EndTime bound the visible window; ToX, FromX and the drawing code scale
        /// against them, while FindRecord, ToElapsedTime and FromElapsedTime measure from
        /// entry.StartTime.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get { return EndTime - StartTime; } }

        /// <summary>
        /// Highest and lowest raw Peak over all records, set by BuildRecords without zone offsets;
        /// with no records they stay at double.MinValue and double.MaxValue.
        /// </summary>
        public double MaxPeak { get; set; }
        public double MinPeak { get; set; }
        /// <summary>
        /// Reads the live count, so LoadSettings' loop uses it as the index of the next dosimeter
        /// to add.
        /// </summary>
        private int NumVirtualDosimeters { get { return Settings.VirtualDosimeters.Count; } }

        /// <summary>
        /// When non-null, UpdateKey appends this record's readings to each legend label.
        /// </summary>
        public GraphRecord CursorReading { get; set; }

        /// <summary>
        /// Maps a wall-clock time to a record, assuming records are spread evenly over
        /// entry.RuntimeSeconds. Pauses that ended before the time are subtracted; a time after a
        /// pause's start and not after its end returns null. Example: 3600 records over 3600 s and
        /// 90 s of logged time give round(90) - 1 = index 89; a time at the very start gives -1,
        /// clamped to 0.
        /// </summary>
        public GraphRecord FindRecord(DateTime timestamp)
        {
            TimeSpan elapsedTime = timestamp - entry.StartTime;
            foreach (var pause in GraphPauses)
            {
                if (pause.End < timestamp)
                    elapsedTime -= pause.Duration;
                else if (pause.Start < timestamp)
                    return null;
            }
            int index = (int)Math.Round((elapsedTime.TotalSeconds * GraphRecords.Count / entry.RuntimeSeconds)) - 1;
            if (index < 0) index = 0;
            return GraphRecords[index];
        }
        
        /// <summary>
        /// Turns logged elapsed time into wall-clock time by adding each pause whose start the
        /// running timestamp has reached, so it relies on GraphPauses being in time order. Example:
        /// start 10:00, 30 min elapsed and a pause 10:10–10:15 give 10:35; a second pause starting
        /// at 10:32 would then add its length too.
        /// </summary>
        public DateTime FromElapsedTime(TimeSpan elapsedTime)
        {
            DateTime timestamp = entry.StartTime + elapsedTime;
            foreach (var pause in GraphPauses)
            {
                if (timestamp >= pause.Start)
                    timestamp += pause.Duration;
            }
            return timestamp;
        }
        
        /// <summary>
        /// Converts a pixel column on Graph back to a time in the visible window, rounded to whole
        /// seconds; the inverse of ToX.
        /// </summary>
        public DateTime FromX(double x)
        {
            return StartTime + TimeSpan.FromSeconds(Math.Round(x * Duration.TotalSeconds / layout.Graph.ActualWidth));
        }

        /// <summary>
        /// A settings change rebuilds only the legend; the lines change only when Update is called.
        /// </summary>
        private void ReadingSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateKey();
        }

        /// <summary>
        /// Like FindRecord's time conversion, but a time inside a pause counts only up to the pause
        /// start, so every instant of a pause maps to the same elapsed time. Example: start 10:00,
        /// pause 10:10–10:15; 10:12 gives 12 - 2 = 10 min, and 10:20 gives 20 - 5 = 15 min.
        /// </summary>
        public TimeSpan ToElapsedTime(DateTime timestamp)
        {
            TimeSpan elapsedTime = timestamp - entry.StartTime;
            foreach (var pause in GraphPauses)
            {
                if (pause.End < timestamp)
                    elapsedTime -= pause.Duration;
                else if (pause.Start < timestamp)
                    elapsedTime -= timestamp - pause.Start;
            }
            return elapsedTime;
        }
        /// <summary>
        /// Linear map of the window onto Graph's width: StartTime at 0 and EndTime at ActualWidth;
        /// times outside the window fall below 0 or beyond the width.
        /// </summary>
        public double ToX(DateTime timestamp)
        {
            return layout.Graph.ActualWidth * (timestamp - StartTime).TotalSeconds / Duration.TotalSeconds;
        }
        /// <summary>
        /// Full redraw, skipped while Graph has no size because every position scales with it. The
        /// grid is drawn even with no records. UpdateOffsets must run before AddPolylines because
        /// plotted levels include each record's Offset.
        /// </summary>
        public void Update()
        {
            if (layout.Graph.ActualWidth == 0 && layout.Graph.ActualHeight == 0)
                return;
            layout.WallTime.Children.Clear();
            layout.Graph.Children.Clear();
            layout.Level.Children.Clear();
            layout.Motion.Children.Clear();
            layout.ElapsedTime.Children.Clear();
            AddYTicks();
            AddYLines();
            if (GraphRecords.Count >= 1)
            {
                UpdateOffsets();
                AddPolylines();
                AddMotion();
                AddXLines();
                AddZones();
                UpdateKey();
            }
        }

        /// <summary>
        /// Writes labels in the same order AddPoints fills polylines, so the nth label names the
        /// nth line style: Peak first, then each dosimeter's enabled measures in a fixed order.
        /// </summary>
        public void UpdateKey()
        {
            // Adds a label when its measure is shown, with the reading to one decimal when a
            // cursor record is set, and returns true once eight labels exist so the caller stops.
            bool Check(bool setting, string label, double? reading)
            {
                if (setting)
                {
                    if (CursorReading != null)
                        KeyText.Add($"{label} {reading:0.0} dB");
                    else
                        KeyText.Add(label);
                }
                return KeyText.Count == 8;
            }

            KeyText.Clear();
            if (Check(Settings.ShowPeak, "Peak", CursorReading?.Detail.Peak)) return;
            // A break leaves the dosimeter loop, so no labels follow the eighth.
            for (int dnum = 0; dnum < Settings.VirtualDosimeters.Count; dnum++)
            {
                GraphVirtualDosimeterSelections dosimeter = Settings.VirtualDosimeters[dnum];
                IVirtualDosimeterRecord reading = CursorReading?.VirtualDosimeterDetail[dnum];
                if (Check(dosimeter.HasTWA && dosimeter.ShowTWA, $"TWA, {dosimeter.Name}", reading?.TWA)) break;
                if (Check(dosimeter.HasLavg && dosimeter.ShowLavg, $"Lavg, {dosimeter.Name}", reading?.Lavg)) break;
                if (Check(dosimeter.HasLeq && dosimeter.ShowLeq, $"Leq, {dosimeter.Name}", reading?.Leq)) break;
                if (Check(dosimeter.HasLmax && dosimeter.ShowLmax, $"Lmax, {dosimeter.Name}", reading?.Lmax)) break;
                if (Check(dosimeter.HasLmin && dosimeter.ShowLmin, $"Lmin, {dosimeter.Name}", reading?.Lmin)) break;
                if (Check(dosimeter.HasSEL && dosimeter.ShowSEL, $"SEL, {dosimeter.Name}", reading?.SEL)) break;
                if (Check(dosimeter.HasProjectedTWA && dosimeter.ShowProjectedTWA, $"pTWA, {dosimeter.Name}", reading?.ProjectedTWA)) break;
                if (Check(dosimeter.HasCMinusA && dosimeter.ShowCMinusA, $"C-A, {dosimeter.Name}", reading?.CMinusA)) break;
                if (Check(dosimeter.HasLepd && dosimeter.ShowLepd, $"LEP,d, {dosimeter.Name}", reading?.Lepd)) break;
                if (Check(dosimeter.HasLex && dosimeter.ShowLex, $"LEX,8h, {dosimeter.Name}", reading?.Lex)) break;
            }
        }
        /// <summary>
        /// Fills the span from start to end with evenly spaced lines at least MinSpace pixels
        /// apart: num is how many 70-pixel slots fit, and num - 1 inner lines are drawn at
        /// whole-second times. Example: a span 700 px wide gives num = 10 and nine lines at tenths
        /// of the span; a span under 140 px gets none.
        /// </summary>
        private void AddExtraXLines(DateTime start, DateTime end)
        {
            int MinSpace = 70;  // How many pixels apart should extra lines be?
            double num = Math.Floor(layout.Graph.ActualWidth * (end - start).TotalSeconds / Duration.TotalSeconds / MinSpace);
            for (int i = 0; i < num - 1; i++)
            {
                DateTime timeStamp = start + TimeSpan.FromSeconds(Math.Floor((i + 1) * (end - start).TotalSeconds / num));
                // The label is wall-clock time since entry.StartTime, so it includes paused time.
                AddXLine(timeStamp, timeStamp - entry.StartTime, TextAlignment.Center);
            }
        }
        /// <summary>
        /// Draws one band on Motion between two x positions, clipped to the canvas; a band left
        /// empty by clipping is skipped, and moving picks the style.
        /// </summary>
        private void AddMotionRect(double start, double end, bool moving)
        {
            if (start < 0)
                start = 0;
            if (end > layout.Motion.ActualWidth)
                end = layout.Motion.ActualWidth;
            if (start >= end)
                return;
            Rectangle rect = new Rectangle()
            {
                Height = layout.Motion.ActualHeight,
                Width = end - start,
                Style = layout.Motion.FindResource(moving ? "MovingRectangle" : "StationaryRectangle") as System.Windows.Style
            };
            System.Windows.Controls.Canvas.SetLeft(rect, start);
            layout.Motion.Children.Add(rect);
        }
        /// <summary>
        /// Walks the records once, emitting a band each time the motion state changes. lastMotion
        /// holds the open band's state, or -1 inside a pause with no band open. -1 is set only
        /// while pauseIndex points at an existing pause, so the pause lookup in the paused branch
        /// stays in range. pauseIndex tracks the current or next pause.
        /// </summary>
        private void AddMotion()
        {
            double startX = 0;
            int lastMotion = (int)0;
            int pauseIndex = 0;  // Keep track of pauses in the logging
            bool havePoint = false;
            foreach (var record in GraphRecords)
            {
                if (!havePoint)  // Skip until we have a starting point
                {
                    // The record is before the next pause, or no pauses remain. Once it is inside
                    // the window the first band opens; if it is the first record of all, the band
                    // starts at ToX(StartTime), which is 0.
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)
                    {
                        if (record.Timestamp >= StartTime)
                        {
                            startX = (record == GraphRecords[0]) ? ToX(StartTime) : ToX(record.Timestamp);
                            lastMotion = record.Detail.Motion;
                            havePoint = true;
                        }
                    }
                    else if (record.Timestamp >= StartTime)
                    {
                        // The window begins inside a pause, so no band opens until the pause ends.
                        lastMotion = (int)-1;
                        havePoint = true;
                    }
                    else
                    {
                        // Still before the window and past this pause: move to the first pause
                        // that has not ended by this record.
                        if (record.Timestamp >= GraphPauses[pauseIndex].End)
                        {
                            pauseIndex++;
                            for (; pauseIndex != GraphPauses.Count; pauseIndex++)
                                if (record.Timestamp < GraphPauses[pauseIndex].End)
                                    break;
                        }
                    }
                    if (!havePoint)
                        continue;
                }
                if (lastMotion >= 0)  // If the last point was not a pause
                {
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)  // if there is no pause, or if this point is outside of the pause
                    {
                        double newX = layout.Motion.ActualWidth * (record.Timestamp - StartTime).TotalSeconds / Duration.TotalSeconds;
                        // A change of state closes the band at this record's x and opens one of
                        // the new state; an unchanged state just extends the open band.
                        if (record.Detail.Motion != lastMotion)
                        {
                            AddMotionRect(startX, newX, lastMotion != 0);
                            startX = newX;
                            lastMotion = record.Detail.Motion;
                        }
                    }
                    else
                    {
                        // The record has reached the pause, so the open band closes at the pause
                        // start.
                        double newX = layout.Motion.ActualWidth * (GraphPauses[pauseIndex].Start - StartTime).TotalSeconds / Duration.TotalSeconds;
                        AddMotionRect(startX, newX, lastMotion != 0);
                        lastMotion = -1;  // Force new start
                    }
                }
                else if (record.Timestamp >= GraphPauses[pauseIndex].End)  // If we have a pause that's over at this point
                {
                    // Move past the pauses this record has left; if it is not inside the next one,
                    // a new band of its motion state starts at pauseEnd.
                    DateTime pauseEnd = GraphPauses[pauseIndex].End;
                    pauseIndex++;
                    for (; pauseIndex != GraphPauses.Count; pauseIndex++)
                    {
                        pauseEnd = GraphPauses[pauseIndex].End;
                        if (record.Timestamp < GraphPauses[pauseIndex].End)
                            break;
                    }
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)
                    {
                        double newX = layout.Motion.ActualWidth * (pauseEnd - StartTime).TotalSeconds / Duration.TotalSeconds;
                        lastMotion = (int)record.Detail.Motion;
                        startX = newX;
                    }
                }
            }
            // The final open band is closed at the right edge. If the log ends paused, lastMotion
            // is -1 and the band was already closed at the pause start.
            if (lastMotion >= 0)
                AddMotionRect(startX, layout.Motion.ActualWidth, lastMotion != 0);
        }
        /// <summary>
        /// Appends one point per shown measure at x, filling polylines in the order UpdateKey
        /// writes labels. Each level includes record.Offset, and y is clamped at 0 so levels above
        /// YMax run along the top edge.
        /// </summary>
        private void AddPoints(List<Polyline> lines, double x, GraphRecord record)
        {
            int line = 0;
            // line counts the polylines used; returning true once all are filled stops later
            // measures from indexing past the list.
            bool Check(bool setting, double reading)
            {
                if (setting)
                {
                    lines[line].Points.Add(new System.Windows.Point(x, Math.Max(0, ToY(reading))));
                    if (++line == lines.Count)
                        return true;
                }
                return false;
            }

            if (Check(Settings.ShowPeak, record.Detail.Peak + record.Offset)) return;
            for (int dnum = 0; dnum < Settings.VirtualDosimeters.Count; dnum++)
            {
                var reading = record.VirtualDosimeterDetail[dnum];
                var dosimeter = Settings.VirtualDosimeters[dnum];
                if (Check(dosimeter.HasTWA && dosimeter.ShowTWA, reading.TWA + record.Offset)) break;
                if (Check(dosimeter.HasLavg && dosimeter.ShowLavg, reading.Lavg + record.Offset)) break;
                if (Check(dosimeter.HasLeq && dosimeter.ShowLeq, reading.Leq + record.Offset)) break;
                if (Check(dosimeter.HasLmax && dosimeter.ShowLmax, reading.Lmax + record.Offset)) break;
                if (Check(dosimeter.HasLmin && dosimeter.ShowLmin, reading.Lmin + record.Offset)) break;
                if (Check(dosimeter.HasSEL && dosimeter.ShowSEL, reading.SEL + record.Offset)) break;
                if (Check(dosimeter.HasProjectedTWA && dosimeter.ShowProjectedTWA, reading.ProjectedTWA + record.Offset)) break;
                if (Check(dosimeter.HasCMinusA && dosimeter.ShowCMinusA, reading.CMinusA + record.Offset)) break;
                if (Check(dosimeter.HasLepd && dosimeter.ShowLepd, reading.Lepd + record.Offset)) break;
                if (Check(dosimeter.HasLex && dosimeter.ShowLex, reading.Lex + record.Offset)) break;
            }
        }
        /// <summary>
        /// Plots records as a set of eight polylines for each logged segment. lines is null inside
        /// a pause, and each resumed segment gets a fresh set, so no line crosses a pause. gap, the
        /// spacing of the first two records, admits records up to one interval before StartTime,
        /// and plotting stops at the first record later than EndTime plus gap, so lines reach both
        /// edges.
        /// </summary>
        private void AddPolylines()
        {
            List<Polyline> lines = null;
            int pauseIndex = 0;  // Keep track of pauses in the logging
            bool havePoint = false;
            var gap = GraphRecords.Count > 1 ? GraphRecords[1].Timestamp - GraphRecords[0].Timestamp : TimeSpan.Zero;
            foreach (var record in GraphRecords)
            {
                if (!havePoint)  // Skip until we have a starting point
                {
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)
                    {
                        // The first plotted record is pinned to x = 0; it is then plotted again at
                        // its own x below.
                        if (record.Timestamp >= StartTime - gap)
                        {
                            lines = StartNewPolylines();
                            AddPoints(lines, 0, record);
                            havePoint = true;
                        }
                    }
                    else
                    {
                        // The window begins inside a pause, so lines stays null until the pause
                        // ends.
                        if (record.Timestamp >= StartTime - gap)
                        {
                            havePoint = true;  // Using null polyline
                        }
                        else if (record.Timestamp >= GraphPauses[pauseIndex].End)
                        {
                            // Before the window and past this pause: move to the first pause not
                            // ended by this record.
                            pauseIndex++;
                            for (; pauseIndex != GraphPauses.Count; pauseIndex++)
                                if (record.Timestamp < GraphPauses[pauseIndex].End)
                                    break;
                        }
                    }
                    if (!havePoint)
                        continue;
                }
                else if (record.Timestamp > EndTime + gap)
                    break;
                if (lines != null)
                {
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)  // if there is no pause, or if this point is outside of the pause
                    {
                        double x = layout.Graph.ActualWidth * (record.Timestamp - StartTime).TotalSeconds / Duration.TotalSeconds;
                        AddPoints(lines, x, record);
                    }
                    else
                    {
                        // The record that reaches a pause is drawn at the pause start's x to end
                        // the segment there; lines is dropped so the next segment starts fresh.
                        double newX = layout.Graph.ActualWidth * (GraphPauses[pauseIndex].Start - StartTime).TotalSeconds / Duration.TotalSeconds;
                        AddPoints(lines, newX, record);
                        lines = null;
                    }
                }
                else if (record.Timestamp >= GraphPauses[pauseIndex].End)  // If we have a pause that's over at this point
                {
                    // Move past the pauses this record has left; if it is not inside the next one,
                    // new polylines start at pauseEnd with this record's levels.
                    DateTime pauseEnd = GraphPauses[pauseIndex].End;
                    pauseIndex++;
                    for (; pauseIndex != GraphPauses.Count; pauseIndex++)
                    {
                        pauseEnd = GraphPauses[pauseIndex].End;
                        if (record.Timestamp < GraphPauses[pauseIndex].End)
                            break;
                    }
                    if (pauseIndex == GraphPauses.Count || record.Timestamp < GraphPauses[pauseIndex].Start)
                    {
                        double x = layout.Graph.ActualWidth * (pauseEnd - StartTime).TotalSeconds / Duration.TotalSeconds;
                        lines = StartNewPolylines();
                        AddPoints(lines, x, record);
                    }
                }
            }
        }
        /// <summary>
        /// Draws a vertical line at timeStamp, with elapsedTime on ElapsedTime and the short
        /// wall-clock time on WallTime. Left puts a label's left edge at x, Center centres it and
        /// Right ends it at x; the last two need the text measured first.
        /// </summary>
        private void AddXLine(DateTime timeStamp, TimeSpan elapsedTime, TextAlignment alignment)
        {
            double x = layout.Graph.ActualWidth * (timeStamp - StartTime).TotalSeconds / Duration.TotalSeconds;

            // Draw line
            Line line = new Line()
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = layout.Graph.ActualHeight,
            };
            // ZIndex -1 keeps grid lines under the polylines (0) and the zone boxes and labels (1
            // and 2).
            System.Windows.Controls.Panel.SetZIndex(line, -1);
            layout.Graph.Children.Add(line);

            // Draw elapsed time
            var text = new System.Windows.Controls.TextBlock() { Text = elapsedTime.ToString() };
            layout.ElapsedTime.Children.Add(text);
            double offset;
            if (alignment == TextAlignment.Center)
            {
                // Measuring with unbounded size gives the label's natural width before layout
                // runs.
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                offset = text.DesiredSize.Width / 2;
            }
            else if (alignment == TextAlignment.Right)
            {
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                offset = text.DesiredSize.Width;
            }
            else
                offset = 0;
            System.Windows.Controls.Canvas.SetLeft(text, x - offset);
            
            // Draw wall clock time
            text = new System.Windows.Controls.TextBlock() { Text = $"{timeStamp:t}" };
            layout.WallTime.Children.Add(text);
            if (alignment == TextAlignment.Center)
            {
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                offset = text.DesiredSize.Width / 2;
            }
            else if (alignment == TextAlignment.Right)
            {
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                offset = text.DesiredSize.Width;
            }
            else
                offset = 0;
            System.Windows.Controls.Canvas.SetLeft(text, x - offset);
        }
        /// <summary>
        /// Marks the window edges and each pause start and end inside the window, and fills each
        /// logged stretch with extra lines. pauseStart holds where the current stretch began:
        /// StartTime, then each pause's End. Edge labels are aligned to stay inside the graph; a
        /// pause-start label extends right and a pause-end label extends left, over the paused gap.
        /// </summary>
        private void AddXLines()
        {
            AddXLine(StartTime, StartTime - entry.StartTime, TextAlignment.Left);
            AddXLine(EndTime, EndTime - entry.StartTime, TextAlignment.Right);
            DateTime pauseStart = StartTime;
            foreach (var pause in GraphPauses)
            {
                if (pause.Start > StartTime && pause.Start < EndTime)
                {
                    AddXLine(pause.Start, pause.Start - entry.StartTime, TextAlignment.Left);
                    AddExtraXLines(pauseStart, pause.Start);
                }
                if (pause.End > StartTime && pause.End < EndTime)
                {
                    AddXLine(pause.End, pause.End - entry.StartTime, TextAlignment.Right);
                }
                // Updated even for pauses outside the window, so the next fill starts after this
                // pause.
                pauseStart = pause.End;
            }
            AddExtraXLines(pauseStart, EndTime);
        }
        /// <summary>
        /// Draws a horizontal line at every 10 dB multiple from 0 to MaxDb that lies within
        /// YMin..YMax.
        /// </summary>
        private void AddYLines()
        {
            for (int i = 0; i <= MaxDb; i += 10)
            {
                if (i < Settings.YMin)
                    continue;
                if (i > Settings.YMax)
                    break;
                Line line = new Line()
                {
                    X1 = 0,
                    X2 = layout.Graph.ActualWidth,
                    Y1 = ToY(i),
                    Y2 = ToY(i),
                };
                System.Windows.Controls.Panel.SetZIndex(line, -1);
                layout.Graph.Children.Add(line);
            }
        }
        /// <summary>
        /// Labels the grid every 10 dB, or every 20 dB when the range exceeds 80 dB. Example: YMin
        /// 40 and YMax 140 give step 20 and labels 40, 60 … 140; with YMin 30 the first label is
        /// 40, because steps count from 0.
        /// </summary>
        private void AddYTicks()
        {
            int step = (Settings.YMax - Settings.YMin > 80) ? 20 : 10;
            for (int i = 0; i <= MaxDb; i += step)
            {
                if (i < Settings.YMin)
                    continue;
                if (i > Settings.YMax)
                    break;
                System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock() { Text = $"{i} dB" };
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                System.Windows.Controls.Canvas.SetRight(text, 10);
                // Centres the label on its grid line, 2 px lower; SetRight anchors it 10 px from
                // Level's right edge.
                System.Windows.Controls.Canvas.SetTop(text, ToY(i) + 2 - text.DesiredSize.Height / 2);
                layout.Level.Children.Add(text);
            }
        }

        /// <summary>
        /// Draws a box and label for each zone that overlaps the window. Zone bounds are logged
        /// elapsed times, turned into wall-clock times by FromElapsedTime so they line up with the
        /// shifted records. Where the window cuts a zone, that side's border thickness is set to 0,
        /// so no edge is drawn at the cut.
        /// </summary>
        private void AddZones()
        {
            if (!includeZones)
                return;
            foreach (OffsetZone zone in entry.OffsetZones)
            {
                DateTime zoneStart = FromElapsedTime(zone.Start);
                DateTime zoneEnd = FromElapsedTime(zone.End);
                if (zoneEnd < StartTime || zoneStart > EndTime)  // Check for zone fully outside of graph
                    continue;
                System.Windows.Thickness thickness = new System.Windows.Thickness() { Left = 1, Top = 1, Right = 1, Bottom = 1 };
                if (zoneStart < StartTime)
                {
                    thickness.Left = 0;
                    zoneStart = StartTime;
                }
                if (zoneEnd > EndTime)
                {
                    thickness.Right = 0;
                    zoneEnd = EndTime;
                }

                double x = ToX(zoneStart);
                double width = ToX(zoneEnd) - x;

                System.Windows.Controls.Border border = new System.Windows.Controls.Border()
                {
                    Style = layout.Graph.FindResource(zone.IsExclusionZone ? "ExclusionBorder" : "OffsetBorder") as System.Windows.Style,
                    Height = layout.Graph.ActualHeight,
                    Width = width,
                    BorderThickness = thickness,
                    DataContext = zone
                };
                System.Windows.Controls.Canvas.SetLeft(border, x);
                // Boxes sit above the lines (ZIndex 0), and labels sit above the boxes.
                System.Windows.Controls.Panel.SetZIndex(border, 1);
                layout.Graph.Children.Add(border);

                // Offset text is a signed whole number, e.g. 3 gives "+3 dB" and -2 gives "-2 dB".
                var text = new System.Windows.Controls.TextBlock()
                {
                    Style = layout.Graph.FindResource(zone.IsExclusionZone ? "ExclusionTextBlock" : "OffsetTextBlock") as System.Windows.Style,
                    Text = zone.IsExclusionZone ? "EXCLUDED" : $"{zone.Offset:+#;-#} dB",
                    Width = width,
                    DataContext = zone
                };

                System.Windows.Controls.Canvas.SetLeft(text, x);
                System.Windows.Controls.Canvas.SetTop(text, 1);
                System.Windows.Controls.Panel.SetZIndex(text, 2);
                layout.Graph.Children.Add(text);
            }
        }

        /// <summary>
        /// Dosimeter selections must exist before BuildRecords copies that many per-dosimeter rows,
        /// and pauses must be known before OffsetTimestamps shifts records.
        /// </summary>
        private void Build()
        {
            LoadSettings();
            BuildRecords();
            BuildPauses();
            OffsetTimestamps();
        }

        /// <summary>
        /// Creates one record per detail row, with Timestamp = StartTime + logged elapsed time
        /// (pauses not yet counted), and attaches the same-index row of each dosimeter. Rows are
        /// matched by index, so a dosimeter row whose elapsed time differs from its detail row
        /// throws.
        /// </summary>
        private void BuildRecords()
        {
            MaxPeak = double.MinValue;
            MinPeak = double.MaxValue;
            for (int i = 0; i < log.DetailRecords.Count; i++)
            {
                var record = new GraphRecord()
                {
                    Timestamp = StartTime + log.DetailRecords[i].ElapsedTime,
                    Detail = log.DetailRecords[i],
                };
                for (int j = 0; j < NumVirtualDosimeters; j++)
                {
                    if (log.DetailRecords[i].ElapsedTime != log.VirtualDosimeterDetailRecords[j][i].ElapsedTime)
                        throw new Exception("Inconsistent Data");
                    record.VirtualDosimeterDetail[j] = log.VirtualDosimeterDetailRecords[j][i];
                }
                GraphRecords.Add(record);
                if (record.Detail.Peak > MaxPeak)
                    MaxPeak = record.Detail.Peak;
                if (record.Detail.Peak < MinPeak)
                    MinPeak = record.Detail.Peak;
            }
        }

        /// <summary>
        /// Pairs events in order: a Pause opens a span whose end is provisionally the last detail
        /// row's time, and the next Resume sets its real end.
        /// </summary>
        private void BuildPauses()
        {
            GraphPauses.Clear();
            foreach (var eventRecord in log.EventRecords)
            {
                if (eventRecord.Type == EventType.Pause)
                {
                    GraphPauses.Add(new GraphPause { Start = eventRecord.Timestamp, End = StartTime + log.DetailRecords[log.DetailRecords.Count - 1].ElapsedTime });
                }
                else if (eventRecord.Type == EventType.Resume)
                {
                    GraphPauses[GraphPauses.Count - 1].End = eventRecord.Timestamp;
                }
            }
        }

        /// <summary>
        /// Adds a selection for each leading dosimeter slot that has rows, stopping at the first
        /// empty slot or at MaxVirtualDosimeters. Which measures a dosimeter has is read from its
        /// first row. A slot whose row count differs from the detail rows throws, because
        /// BuildRecords pairs rows by index. Settings.Load runs after the selections exist.
        /// </summary>
        private void LoadSettings()
        {
            Settings.VirtualDosimeters.Clear();
            while (NumVirtualDosimeters < DosimeterSettings.MaxVirtualDosimeters && log.VirtualDosimeterDetailRecords[NumVirtualDosimeters].Count > 0)
            {
                if (log.DetailRecords.Count != log.VirtualDosimeterDetailRecords[NumVirtualDosimeters].Count)
                    throw new Exception("Inconsistent Data");
                Settings.VirtualDosimeters.Add(new GraphVirtualDosimeterSelections()
                {
                    Name = entry.VirtualDosimeters[NumVirtualDosimeters].Settings.Name,
                    HasTWA = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasTWA,
                    HasLavg = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLavg,
                    HasLeq = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLeq,
                    HasLmax = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLmax,
                    HasLmin = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLmin,
                    HasSEL = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasSEL,
                    HasProjectedTWA = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasProjectedTWA,
                    HasCMinusA = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasCMinusA,
                    HasLepd = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLepd,
                    HasLex = log.VirtualDosimeterDetailRecords[NumVirtualDosimeters][0].HasLex
                });
            }
            Settings.Load();
        }

        /// <summary>
        /// Moves records onto the wall clock: each pause shifts every record at or after its start
        /// later by the pause's length. Pauses are applied in order, so later pauses are compared
        /// against already-shifted times. Example: start 10:00, a record 30 min in is 10:30, and a
        /// pause 10:10–10:15 moves it to 10:35.
        /// </summary>
        private void OffsetTimestamps()
        {
            foreach (GraphPause pause in GraphPauses)
            {
                foreach (GraphRecord record in GraphRecords)
                {
                    if (record.Timestamp >= pause.Start)
                        record.Timestamp += pause.Duration;
                }
            }
        }
        /// <summary>
        /// Creates eight polylines, one per GraphLine1..8 style, and adds them to Graph; round
        /// joins smooth the corners, and BitmapCache renders each line to a cached bitmap.
        /// </summary>
        private List<Polyline> StartNewPolylines()
        {
            List<Polyline> lines = new List<Polyline>()
            {
                new Polyline() { Style = layout.Graph.FindResource("GraphLine1") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine2") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine3") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine4") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine5") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine6") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine7") as System.Windows.Style },
                new Polyline() { Style = layout.Graph.FindResource("GraphLine8") as System.Windows.Style },
            };
            foreach (var line in lines)
            {
                line.CacheMode = new BitmapCache();
                line.StrokeLineJoin = PenLineJoin.Round;
                System.Windows.Controls.Panel.SetZIndex(line, 0);
                layout.Graph.Children.Add(line);
            }
            return lines;
        }
        /// <summary>
        /// Maps a level to y, with YMin at the bottom (ActualHeight) and YMax at the top (0).
        /// Example: height 300, YMin 30, YMax 130 and 80 dB give 300 - 300 × 50/100 = 150.
        /// </summary>
        private double ToY(double db)
        {
            return layout.Graph.ActualHeight - layout.Graph.ActualHeight * (db - Settings.YMin) / (Settings.YMax - Settings.YMin);
        }
        /// <summary>
        /// Walks zones and records together in elapsed-time order, moving to the next zone once the
        /// current one ends before a record. A record after the zone's start and not after its end
        /// gets the zone's Offset; exclusion zones, records outside any zone and includeZones false
        /// give 0. Example: zone 10–20 min with +3: records at 15 and 20 min get 3, and the one at
        /// 10 min gets 0.
        /// </summary>
        private void UpdateOffsets()
        {
            var enumerator = entry.OffsetZones.GetEnumerator();
            OffsetZone zone = null;
            // The enumerator is advanced once by hand so zone holds the first zone; with no zones,
            // zone stays null and every Offset is 0.
            if (entry.OffsetZones.Count > 0)
            {
                enumerator.MoveNext();
                zone = enumerator.Current;
            }

            foreach (var record in GraphRecords)
            {
                while (zone != null && zone.End < record.Detail.ElapsedTime)
                {
                    zone = enumerator.MoveNext() ? enumerator.Current : null;
                }
                if (includeZones && zone != null && zone.Start < record.Detail.ElapsedTime && !zone.IsExclusionZone)
                    record.Offset = zone.Offset;
                else
                    record.Offset = 0;
            }
        }

        /// <summary>
        /// Rebuilds the legend on a Settings change and on a property change of any selection added
        /// later, moving the handler as selections are removed and added; items must implement
        /// INotifyPropertyChanged or the cast throws.
        /// </summary>
        private void WatchForSettingsChanges()
        {
            Settings.PropertyChanged += ReadingSettingsChanged;
            Settings.VirtualDosimeters.CollectionChanged += (sender, e) =>
            {
                if (e.OldItems != null)
                    foreach (var item in e.OldItems)
                        ((INotifyPropertyChanged)item).PropertyChanged -= ReadingSettingsChanged;
                if (e.NewItems != null)
                    foreach (var item in e.NewItems)
                        ((INotifyPropertyChanged)item).PropertyChanged += ReadingSettingsChanged;
            };
        }
    }
}

/*
 * Shows a dosimeter log as a graph, an overview strip (the navbar) and rows of note and audio
 * markers, with GraphBuilder drawing the graph itself. Build must be called first, because Update
 * does nothing while GraphBuilder is null. Mouse input on the Graph canvas is routed by whichever
 * of three mutually exclusive tool toggles is checked. Zoom sets the visible time range, Zones
 * edits or adds offset zones, Add Note places a note, and with no tool a cursor line shows the
 * reading. Graph and Navbar drags share startX and dragStartX0/X1, and mouse capture decides which
 * handler owns the drag. Note changes rebuild the report and raise ReportChanged.
 */
using pelmeDex.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace pelmeDex
{
    public partial class LogGraph : UserControl
    {
        /// <summary>
        /// Assigned by Build and replaced on each call; Update checks it for null before drawing
        /// anything.
        /// </summary>
        public GraphBuilder GraphBuilder { get; set; }

        /// <summary>
        /// Pixel tolerance on either side of a zone or highlight edge for hit-testing. Three times
        /// this value (15 px) is also the minimum width when an edge is resized.
        /// </summary>
        private readonly double dragWidth = 5;
        /// <summary>
        /// One player is shared by every audio marker, so Play can tell whether a click is on the
        /// clip already loaded or on a new one.
        /// </summary>
        private readonly SoundPlayer soundPlayer = new SoundPlayer();

        private HistoryEntry entry;
        private DosimeterLog log;
        /// <summary>
        /// Replaced with a freshly built report whenever a note is added, edited or deleted.
        /// </summary>
        private Report report;

        /// <summary>
        /// Exists only while the reading cursor is shown; HideCursor removes it and sets it back to
        /// null.
        /// </summary>
        private Rectangle cursor;
        /// <summary>
        /// Null whenever the graph shows the whole log; otherwise it marks the visible range on the
        /// navbar.
        /// </summary>
        private Rectangle navbarHighlight;
        /// <summary>
        /// Exists only between mouse down and mouse up of a zoom drag or a new-zone drag.
        /// </summary>
        private Rectangle selectionRect;
        /// <summary>
        /// X where the current drag began, in Graph coordinates or Navbar coordinates depending on
        /// which element holds mouse capture.
        /// </summary>
        private double startX;

        /// <summary>
        /// Left and right edges at the start of a drag. Graph zone drags and Navbar highlight drags
        /// both reuse these fields, since only one element can hold capture at a time.
        /// </summary>
        private double dragStartX0;
        private double dragStartX1;
        /// <summary>
        /// Horizontal limits for a zone drag or zone selection, recomputed on every Graph mouse
        /// down.
        /// </summary>
        private double dragXMax;
        private double dragXMin;
        /// <summary>
        /// Zone border being dragged, paired with dragText, its label that has the same
        /// DataContext.
        /// </summary>
        private Border dragBorder;
        private TextBlock dragText;

        public LogGraph()
        {
            InitializeComponent();
            // Lets the XAML bind to this control's own properties.
            DataContext = this;

            // Redraws on load and on resize, because navbar points and marker positions are
            // computed from ActualWidth and ActualHeight.
            Loaded += (sender, e) => Update();
            SizeChanged += (sender, e) => Update();
        }

        public event EventHandler ReportChanged;

        public Report Report => report;

        public void Build(DosimeterLog log, HistoryEntry entry, Report report)
        {
            this.log = log;
            this.entry = entry;
            this.report = report;

            // Passes the named XAML elements to GraphBuilder so it draws straight into this
            // control's canvases.
            var graphAdapter = new GraphAdapter()
            {
                Graph = Graph,
                WallTime = WallTime,
                Level = Level,
                ElapsedTime = ElapsedTime,
                Motion = Motion,
            };

            GraphBuilder = new GraphBuilder(graphAdapter, entry, log, true);

            VirtualDosimeterListBox.ItemsSource = GraphBuilder.Settings.VirtualDosimeters;
            Key.ItemsSource = GraphBuilder.KeyText;

            Overlay.DataContext = GraphBuilder.Settings;

            // Clears every tool so no mode carries over from a previously built log.
            ZonesTool.IsChecked = false;
            ZoomTool.IsChecked = false;
            AddNoteTool.IsChecked = false;

            // The Zones tool is available only when the log reports zone support.
            ZonesTool.IsEnabled = log.SupportsZones;

            Update();
        }

        public void Update()
        {
            // The cursor is dropped before redrawing so no stale reading stays in the key.
            HideCursor();

            if (GraphBuilder != null)
            {
                GraphBuilder.Update();
                // AddNavbar clears Navbar.Children, which also removes the highlight rectangle, so
                // UpdateNavbarHighlight must run after it to add the highlight back.
                AddNavbar();
                AddEvents();
                UpdateNavbarHighlight();
            }
        }

        /// <summary>
        /// Rebuilds the marker buttons from report.Events. Markers are created only for events
        /// strictly inside the visible range. Each row's visibility depends on whether any event of
        /// that kind exists at all, so a row stays visible, empty, when zoomed away from its
        /// events.
        /// </summary>
        private void AddEvents()
        {
            Audio.Children.Clear();
            Notes.Children.Clear();

            var hasNote = false;
            var hasAutomaticRecord = false;

            foreach (var item in report.Events)
            {
                if (item is Report.TextNoteEvent note)
                {
                    hasNote = true;

                    if (item.Timestamp > GraphBuilder.StartTime &&
                        item.Timestamp < GraphBuilder.EndTime)
                    {
                        var button = new Button()
                        {
                            DataContext = note,
                            Style = FindResource("GraphNote") as Style
                        };
                        button.Click += EditNote_Click;

                        // Centres the button on its timestamp. Example: ToX gives 200 and the
                        // button is 20 wide, so Left is 190.
                        Canvas.SetLeft(button, GraphBuilder.ToX(note.Timestamp) - button.Width / 2);
                        Notes.Children.Add(button);
                    }
                }
                else if (item is Report.AutomaticRecordEvent ar)
                {
                    hasAutomaticRecord = true;

                    if (item.Timestamp > GraphBuilder.StartTime & item.Timestamp < GraphBuilder.EndTime)
                    {
                        var button = new Button()
                        {
                            DataContext = ar,
                            Style = FindResource("GraphAudio") as Style
                        };
                        button.Click += AudioRecord_Click;

                        Canvas.SetLeft(button, GraphBuilder.ToX(ar.Timestamp) - button.Width / 2);
                        Audio.Children.Add(button);
                    }
                }
            }

            Audio.Visibility = hasAutomaticRecord ? Visibility.Visible : Visibility.Collapsed;
            Notes.Visibility = hasNote ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Draws the level trace across the whole log, starting a new polyline after each pause so
        /// no line is drawn through it. i indexes the next pause not yet passed, and polyline is
        /// null while records fall inside a pause. The walk relies on GraphRecords and GraphPauses
        /// both being in time order.
        /// </summary>
        private void AddNavbar()
        {
            Navbar.Children.Clear();

            var i = 0;
            var polyline = StartNewNavbarLine();

            foreach (var record in GraphBuilder.GraphRecords)
            {
                if (polyline != null)
                {
                    // When there are no more pauses or the record is before the next one, it is
                    // plotted. Otherwise the line ends at the pause start, using this record's
                    // level.
                    if (i == GraphBuilder.GraphPauses.Count || record.Timestamp < GraphBuilder.GraphPauses[i].Start)
                    {
                        AddNavbarPoint(polyline, ToNavbarX(record.Timestamp), record);
                    }
                    else
                    {
                        // Finish last polyline at start of pause
                        AddNavbarPoint(polyline, ToNavbarX(GraphBuilder.GraphPauses[i].Start), record);
                        polyline = null;
                    }
                }
                else
                {
                    // The record is still inside the current pause.
                    if (record.Timestamp < GraphBuilder.GraphPauses[i].End)
                    {
                        continue;
                    }

                    // Find last end
                    var end = GraphBuilder.GraphPauses[i].End;

                    // Skips every further pause the record has already passed and keeps the last
                    // end seen. Example: pauses 10–20 and 25–30 with a record at 32 give end=30,
                    // and i reaches Count.
                    while (++i != GraphBuilder.GraphPauses.Count && record.Timestamp >= GraphBuilder.GraphPauses[i].End)
                    {
                        end = GraphBuilder.GraphPauses[i].End;
                    }

                    // The new line starts at the pause end with this record's level. If the record
                    // lies inside the next pause instead, it is skipped and later records are
                    // checked against that pause.
                    if (i == GraphBuilder.GraphPauses.Count || record.Timestamp < GraphBuilder.GraphPauses[i].Start)
                    {
                        polyline = StartNewNavbarLine();
                        AddNavbarPoint(polyline, ToNavbarX(end), record);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
        }

        private void AddNavbarPoint(Polyline line, double x, GraphRecord record)
        {
            // Uses the first virtual dosimeter's Leq when it has one, otherwise the record's peak.
            // VirtualDosimeterDetail must hold at least one item.
            var lp = record.VirtualDosimeterDetail[0].HasLeq ? record.VirtualDosimeterDetail[0].Leq : record.Detail.Peak;
            // Maps 0–150 onto bottom-to-top. Example: height 60 and level 75 give y = 60 − 30 =
            // 30, the middle. Levels above 150 plot above the top.
            var lineY = Navbar.ActualHeight - Navbar.ActualHeight * lp / 150;
            line.Points.Add(new Point(x, lineY));
        }

        /// <summary>
        /// Checking a tool hides the cursor and unchecks the other two; unchecking it leaves the
        /// others as they are.
        /// </summary>
        private void AddNoteTool_Click(object sender, RoutedEventArgs e)
        {
            if (AddNoteTool.IsChecked.GetValueOrDefault())
            {
                HideCursor();
                ZonesTool.IsChecked = false;
                ZoomTool.IsChecked = false;
            }
        }

        private void AudioRecord_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var record = button.DataContext as Report.AutomaticRecordEvent;
            // Plays the recording that HistoryManager stores for this entry at the event's
            // timestamp.
            Play(button, HistoryManager.Instance.GetAudioPath(entry, record.Timestamp));
        }

        /// <summary>
        /// A border's edge thicknesses mark which edges may be dragged. With both edges at 0,
        /// nothing may be dragged. With one edge, only a band dragWidth wide on each side of that
        /// edge counts. With both edges, the whole zone plus that margin counts, so it can also be
        /// moved. Example: Left 100, width 50, right edge only: x must be strictly between 145 and
        /// 155.
        /// </summary>
        private bool CanDrag(Border border, double x)
        {
            if (border.BorderThickness.Left == 0 && border.BorderThickness.Right == 0)
            {
                return false;
            }

            var left = Canvas.GetLeft(border);
            var right = left + border.ActualWidth;

            if (border.BorderThickness.Left == 0)
            {
                return x > right - dragWidth && x < right + dragWidth;
            }

            if (border.BorderThickness.Right == 0)
            {
                return x > left - dragWidth && x < left + dragWidth;
            }

            return x > left - dragWidth && x < right + dragWidth;
        }

        private void EditNote_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var note = button.DataContext as Report.TextNoteEvent;

            var dlg = new NoteDialog()
            {
                Owner = Window.GetWindow(this),
                Title = "Edit Note",
                Text = note.Note
            };

            // ShowDialog returns a nullable bool, and GetValueOrDefault treats a closed dialog as
            // false, so that case falls through to the Delete check.
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                note.Note = dlg.Text;
                HistoryManager.Instance.UpdateNote(entry, note);
                // Rebuilt from history so that ReportChanged listeners reading Report get the
                // updated notes.
                report = HistoryManager.Instance.BuildReport(entry);
                ReportChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (dlg.Delete)
            {
                var confirmation = new MessageDialog()
                {
                    Owner = Window.GetWindow(this),
                    Title = "Delete note?",
                    Message = "Delete this note?",
                    ShowCancel = true
                };

                // The note is deleted only if the confirmation is accepted; the marker row is then
                // rebuilt.
                if (confirmation.ShowDialog().GetValueOrDefault())
                {
                    HistoryManager.Instance.DeleteNote(entry, note);
                    report = HistoryManager.Instance.BuildReport(entry);
                    AddEvents();
                    ReportChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// First tries to find an exact match of the zone, if no exact match then find zones within
        ///  dragWidth of x, If no zone match, then returns null.
        /// </summary>
        private Border FindZone(double x)
        {
            foreach (var child in Graph.Children.OfType<Border>())
            {
                var left = Canvas.GetLeft(child);
                var right = left + child.ActualWidth;

                if (x >= left && x < right)
                {
                    return child;
                }
            }

            // Example for the second pass: a zone spanning 100–150 misses x=153 in the first pass
            // but matches here, because 153 < 155.
            foreach (var child in Graph.Children.OfType<Border>())
            {
                var left = Canvas.GetLeft(child);
                var right = left + child.ActualWidth;

                if (x >= left - dragWidth && x < right + dragWidth)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// The inverse of ToNavbarX over the log's full range, rounded to whole seconds. Example: a
        /// one-hour log, width 600 and x=150 give 900 s after StartTime.
        /// </summary>
        private DateTime FromNavbarX(double x)
        {
            var totalSeconds = entry.StopTime - entry.StartTime;
            var seconds = totalSeconds.TotalSeconds * x / Navbar.ActualWidth;
            return entry.StartTime + TimeSpan.FromSeconds(Math.Round(seconds));
        }

        #region Graph Events

        private void Graph_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var x = e.GetPosition(Graph).X;

            // Drag limits start as the full graph width; in Zones mode the label scan below may
            // narrow them.
            dragXMin = 0;
            dragXMax = Graph.ActualWidth - 1;

            if (ZoomTool.IsChecked.GetValueOrDefault())
            {
                // Capture keeps moves and releases outside the canvas coming to Graph; MouseMove
                // tests Mouse.Captured == Graph to tell whether a drag is in progress.
                Mouse.Capture(Graph);

                if (x < 0)
                {
                    x = 0;
                }
                else if (x > Graph.ActualWidth - 1)
                {
                    x = Graph.ActualWidth - 1;
                }

                startX = x;
                selectionRect = new Rectangle()
                {
                    Height = Graph.ActualHeight,
                    Style = FindResource("SelectionRectangle") as Style
                };
                Canvas.SetTop(selectionRect, 0);
                Canvas.SetLeft(selectionRect, x);
                // Z-index 1 draws the selection above the graph content.
                Panel.SetZIndex(selectionRect, 1);
                Graph.Children.Add(selectionRect);
            }
            else if (ZonesTool.IsChecked.GetValueOrDefault())
            {
                Mouse.Capture(Graph);

                // TextBlocks are zone labels. Labels ending left of x raise dragXMin, and the
                // first label starting right of x sets dragXMax, so a new or moved zone cannot
                // reach into its neighbours. The break relies on labels appearing in left-to-right
                // order.
                foreach (var child in Graph.Children.OfType<TextBlock>())
                {
                    var left = Canvas.GetLeft(child);
                    var right = left + child.ActualWidth;

                    if (x > right)
                    {
                        dragXMin = right;
                    }

                    if (x < left)
                    {
                        dragXMax = left;
                        break;
                    }
                }

                startX = x;
                dragBorder = FindZone(x);
                dragText = null;

                // A press on or near an existing zone never starts a new selection. It begins a
                // drag only when CanDrag allows it; otherwise dragBorder is cleared so the moves
                // that follow do nothing.
                if (dragBorder != null)
                {
                    if (CanDrag(dragBorder, x))
                    {
                        foreach (var child in Graph.Children.OfType<TextBlock>())
                        {
                            // The zone's label is found by sharing the border's DataContext, the
                            // zone object.
                            if (child.DataContext == dragBorder.DataContext)
                            {
                                dragText = child;
                            }
                        }

                        dragStartX0 = Canvas.GetLeft(dragBorder);
                        dragStartX1 = dragStartX0 + dragBorder.ActualWidth;
                    }
                    else
                    {
                        dragBorder = null;
                    }

                    return;
                }

                selectionRect = new Rectangle()
                {
                    Height = Graph.ActualHeight,
                    Style = FindResource("SelectionRectangle") as Style
                };
                Canvas.SetTop(selectionRect, 0);
                Canvas.SetLeft(selectionRect, x);
                Panel.SetZIndex(selectionRect, 1);
                Graph.Children.Add(selectionRect);
            }
            else if (!AddNoteTool.IsChecked.GetValueOrDefault())
            {
                Mouse.Capture(Graph);
                ShowCursor(x);
            }
        }

        /// <summary>
        /// While the Graph holds capture, this handler clamps x and updates the zone drag, the
        /// selection or the cursor. Without capture it only picks the pointer shape for the active
        /// tool.
        /// </summary>
        private void Graph_MouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == Graph)
            {
                var x = e.GetPosition(Graph).X;

                if (x > Graph.ActualWidth - 1)
                {
                    x = Graph.ActualWidth - 1;
                }
                else if (x < 0)
                {
                    x = 0;
                }

                if (dragBorder != null)
                {
                    var offset = x - startX;

                    // The dragged edge is chosen by where the press started, not by the current x:
                    // within dragWidth of the left edge, of the right edge, or else the middle.
                    if (startX <= dragStartX0 + dragWidth)
                    {
                        // Dragging on the left edge

                        var newX0 = dragStartX0 + offset;
                        var newX1 = dragStartX1;

                        // Enforces the 15 px minimum width before the dragXMin clamp. Example:
                        // X1=200 and a requested X0 of 190 give 185.
                        if (newX0 >= (newX1 - dragWidth * 3))
                        {
                            newX0 = newX1 - dragWidth * 3;
                        }

                        if (newX0 < dragXMin)
                        {
                            newX0 = dragXMin;
                        }

                        Canvas.SetLeft(dragBorder, newX0);
                        dragBorder.Width = newX1 - newX0;

                        // The label is moved and sized with its border so the two stay aligned.
                        Canvas.SetLeft(dragText, newX0);
                        dragText.Width = newX1 - newX0;
                    }
                    else if (startX >= dragStartX1 - dragWidth)
                    {
                        // Dragging on the right edge

                        var newX0 = dragStartX0;
                        var newX1 = dragStartX1 + offset;

                        if (newX0 >= (newX1 - dragWidth * 3))
                        {
                            newX1 = newX0 + dragWidth * 3;
                        }

                        if (newX1 > dragXMax)
                        {
                            newX1 = dragXMax;
                        }

                        Canvas.SetLeft(dragBorder, newX0);
                        dragBorder.Width = newX1 - newX0;

                        Canvas.SetLeft(dragText, newX0);
                        dragText.Width = newX1 - newX0;
                    }
                    else
                    {
                        // Dragging in the middle

                        var newX0 = dragStartX0 + offset;
                        var newX1 = dragStartX1 + offset;

                        // A middle drag keeps the width and shifts the whole zone back inside the
                        // limits. Example: 100–160 with offset −40 and dragXMin 80 gives 80–140.
                        if (newX0 < dragXMin)
                        {
                            newX0 = dragXMin;
                            newX1 = dragXMin + (dragStartX1 - dragStartX0);
                        }

                        if (newX1 > dragXMax)
                        {
                            newX1 = dragXMax;
                            newX0 = dragXMax - (dragStartX1 - dragStartX0);
                        }

                        Canvas.SetLeft(dragBorder, newX0);
                        dragBorder.Width = newX1 - newX0;

                        Canvas.SetLeft(dragText, newX0);
                        dragText.Width = newX1 - newX0;
                    }
                }
                else if (selectionRect != null)
                {
                    // The selection can grow to either side of startX and stops at dragXMin or
                    // dragXMax, which is the full width in Zoom mode.
                    if (startX > x)
                    {
                        if (x < dragXMin)
                        {
                            x = dragXMin;
                        }

                        selectionRect.Width = startX - x;
                        Canvas.SetLeft(selectionRect, x);
                    }
                    else
                    {
                        if (x > dragXMax)
                        {
                            x = dragXMax;
                        }

                        selectionRect.Width = x - startX;
                        Canvas.SetLeft(selectionRect, startX);
                    }
                }
                else if (cursor != null)
                {
                    // The cursor follows the pointer only if mouse down created it.
                    ShowCursor(x);
                }
            }
            else if (ZonesTool.IsChecked.GetValueOrDefault())
            {
                var x = e.GetPosition(Graph).X;
                var zone = FindZone(x);

                if (zone != null)
                {
                    var left = Canvas.GetLeft(zone);
                    var right = left + zone.ActualWidth;

                    // Shows the resize pointer only within dragWidth of an edge whose thickness is
                    // exactly 1.
                    if ((zone.BorderThickness.Left == 1 && x >= left - dragWidth && x <= left + dragWidth) ||
                        (zone.BorderThickness.Right == 1 && x >= right - dragWidth && x <= right + dragWidth))
                    {
                        Graph.Cursor = Cursors.SizeWE;
                    }
                    else
                    {
                        Graph.Cursor = Cursors.Arrow;
                    }
                }
                else
                {
                    Graph.Cursor = Cursors.Cross;
                }
            }
            else if (ZoomTool.IsChecked.GetValueOrDefault())
            {
                Graph.Cursor = Cursors.Cross;
            }
            else
            {
                Graph.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Commits the action of the active tool. The shared cleanup at the end releases capture
        /// and removes the selection unless a branch returned first.
        /// </summary>
        private void Graph_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ZonesTool.IsChecked.GetValueOrDefault())
            {
                Mouse.Capture(null);

                if (dragBorder != null)
                {
                    var left = Canvas.GetLeft(dragBorder);
                    var right = left + dragBorder.ActualWidth;
                    var zone = (OffsetZone)dragBorder.DataContext;

                    // Only edges with thickness 1 write back, converting the pixel x to a
                    // timestamp and then to elapsed time.
                    if (dragBorder.BorderThickness.Left == 1)
                    {
                        zone.Start = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(left));
                    }

                    if (dragBorder.BorderThickness.Right == 1)
                    {
                        zone.End = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(right));
                    }

                    dragBorder = null;

                    // The edited zone is stored by deleting it and adding it again, then saved;
                    // Update redraws every zone from history.
                    HistoryManager.Instance.DeleteZone(entry, zone);
                    HistoryManager.Instance.AddOffsetZone(entry, zone);
                    HistoryManager.Instance.Save(entry);
                    Update();
                    return;
                }
                else
                {
                    if (selectionRect == null)
                    {
                        return;
                    }

                    var x = e.GetPosition(Graph).X;

                    if (x < 0)
                    {
                        x = 0;
                    }
                    else if (x > Graph.ActualWidth - 1)
                    {
                        x = Graph.ActualWidth - 1;
                    }

                    // Movements of 5 px or less count as a click and add no zone.
                    if (Math.Abs(x - startX) > 5)
                    {
                        TimeSpan startTime;
                        TimeSpan endTime;

                        if (x < startX)
                        {
                            startTime = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(x));
                            endTime = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(startX));
                        }
                        else
                        {
                            startTime = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(startX));
                            endTime = GraphBuilder.ToElapsedTime(GraphBuilder.FromX(x));
                        }

                        var dlg = new ZoneDialog()
                        {
                            Title = "Add Zone",
                            Owner = Window.GetWindow(this),
                            Start = startTime,
                            End = endTime,
                            IsExclusion = true
                        };

                        dlg.ShowDialog();

                        if (dlg.DialogResult.GetValueOrDefault())
                        {
                            // The stored zone is built from the dialog's hour, minute and second
                            // fields, so any edits made in the dialog override the dragged range;
                            // an exclusion is stored with offset 0.
                            var zone = new OffsetZone()
                            {
                                Start = new TimeSpan(dlg.StartHour, dlg.StartMinute, dlg.StartSecond),
                                End = new TimeSpan(dlg.EndHour, dlg.EndMinute, dlg.EndSecond),
                                Offset = dlg.IsExclusion ? 0 : dlg.Offset
                            };

                            HistoryManager.Instance.AddOffsetZone(entry, zone);
                            Update();
                        }
                    }
                }
            }
            else if (ZoomTool.IsChecked.GetValueOrDefault())
            {
                if (selectionRect == null)
                {
                    return;
                }

                var x = e.GetPosition(Graph).X;

                if (x < 0)
                {
                    x = 0;
                }

                if (x > Graph.ActualWidth)
                {
                    x = Graph.ActualWidth;
                }

                // Movements of 5 px or less do not zoom.
                if (Math.Abs(x - startX) > 5)
                {
                    DateTime startTime;
                    DateTime endTime;

                    if (x < startX)
                    {
                        startTime = GraphBuilder.FromX(x);
                        endTime = GraphBuilder.FromX(startX);
                    }
                    else
                    {
                        startTime = GraphBuilder.FromX(startX);
                        endTime = GraphBuilder.FromX(x);
                    }

                    var secondsDiff = (endTime - startTime).TotalSeconds;

                    // The zoom window is never narrower than 10 s. Example: a selection from 100 s
                    // to 104 s has middle 102 s and becomes 97–107 s. Near either end of the log,
                    // the window is pinned to that end instead.
                    if (secondsDiff < 10)
                    {
                        var middle = startTime + TimeSpan.FromSeconds(Math.Round(secondsDiff / 2));
                        startTime = middle - TimeSpan.FromSeconds(5);
                        endTime = middle + TimeSpan.FromSeconds(5);

                        if (startTime < entry.StartTime)
                        {
                            startTime = entry.StartTime;
                            endTime = entry.StartTime + TimeSpan.FromSeconds(10);
                        }
                        else if (endTime > entry.StopTime)
                        {
                            endTime = entry.StopTime;
                            startTime = entry.StopTime - TimeSpan.FromSeconds(10);
                        }
                    }

                    GraphBuilder.StartTime = startTime;
                    GraphBuilder.EndTime = endTime;
                    // The highlight depends only on StartTime and EndTime. Unlike Update, this
                    // branch leaves the navbar trace alone, since that trace always spans the
                    // whole log.
                    UpdateNavbarHighlight();
                    GraphBuilder.Update();
                    AddEvents();
                }
            }
            else if (AddNoteTool.IsChecked.GetValueOrDefault())
            {
                // The note's time comes from the release position, and the tool unchecks after one
                // use whether or not the dialog was accepted.
                var x = e.GetPosition(Graph).X;

                if (x < 0)
                {
                    x = 0;
                }

                if (x > Graph.ActualWidth)
                {
                    x = Graph.ActualWidth;
                }

                var dlg = new NoteDialog()
                {
                    Owner = Window.GetWindow(this),
                    Title = "Add Note",
                    Text = ""
                };

                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    var note = new TextNote()
                    {
                        Text = dlg.Text,
                        Timestamp = GraphBuilder.FromX(x)
                    };

                    HistoryManager.Instance.AddNote(entry, note);
                    report = HistoryManager.Instance.BuildReport(entry);
                    ReportChanged?.Invoke(this, EventArgs.Empty);
                    AddEvents();
                }

                AddNoteTool.IsChecked = false;
            }

            Mouse.Capture(null);
            Graph.Children.Remove(selectionRect);
            selectionRect = null;
        }

        /// <summary>
        /// Clears the reading as well as the line, then refreshes the key so it stops showing the
        /// cursor's values.
        /// </summary>
        private void HideCursor()
        {
            if (cursor != null)
            {
                Graph.Children.Remove(cursor);
                GraphBuilder.CursorReading = null;
                cursor = null;
                GraphBuilder.UpdateKey();
            }
        }

        #endregion Graph Events

        #region Navbar Events

        /// <summary>
        /// Works only when a highlight exists. Capture is taken only for a press within dragWidth
        /// of the highlight span, and the edges saved here drive Navbar_MouseMove.
        /// </summary>
        private void Navbar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (navbarHighlight != null)
            {
                var x = e.GetPosition(Navbar).X;

                dragStartX0 = Canvas.GetLeft(navbarHighlight);
                dragStartX1 = dragStartX0 + navbarHighlight.ActualWidth;

                if (x >= dragStartX0 - dragWidth && x <= dragStartX1 + dragWidth)
                {
                    // Only capture mouse if within bounds of navbar highlight
                    startX = x;
                    Mouse.Capture(Navbar);
                }
            }
        }

        private void Navbar_MouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == Navbar)
            {
                // Highlight is being dragged
                var x = e.GetPosition(Navbar).X;
                var offset = x - startX;

                // Same three-way edge logic as zone drags, bounded by 0 and the navbar width, with
                // the same 15 px minimum.
                if (startX <= dragStartX0 + dragWidth)
                {
                    // Dragging on the left edge

                    var newX0 = dragStartX0 + offset;
                    var newX1 = dragStartX1;

                    if (newX0 >= (newX1 - dragWidth * 3))
                    {
                        newX0 = newX1 - dragWidth * 3;
                    }

                    if (newX0 < 0)
                    {
                        newX0 = 0;
                    }

                    Canvas.SetLeft(navbarHighlight, newX0);
                    navbarHighlight.Width = newX1 - newX0;
                }
                else if (startX >= dragStartX1 - dragWidth)
                {
                    // Dragging on the right edge

                    var newX0 = dragStartX0;
                    var newX1 = dragStartX1 + offset;

                    if (newX0 >= (newX1 - dragWidth * 3))
                    {
                        newX1 = newX0 + dragWidth * 3;
                    }

                    if (newX1 > Navbar.ActualWidth)
                    {
                        newX1 = Navbar.ActualWidth;
                    }

                    Canvas.SetLeft(navbarHighlight, newX0);
                    navbarHighlight.Width = newX1 - newX0;
                }
                else
                {
                    // Dragging in the middle

                    var newX0 = dragStartX0 + offset;
                    var newX1 = dragStartX1 + offset;

                    // A middle drag clamped at 0 keeps the original width.
                    if (newX0 < 0)
                    {
                        newX0 = 0;
                        newX1 = dragStartX1 - dragStartX0;
                    }

                    if (newX1 > Navbar.ActualWidth)
                    {
                        newX1 = Navbar.ActualWidth;
                        newX0 = Navbar.ActualWidth - (dragStartX1 - dragStartX0);
                    }

                    Canvas.SetLeft(navbarHighlight, newX0);
                    navbarHighlight.Width = newX1 - newX0;
                }
            }
            else if (navbarHighlight == null)
            {
                Navbar.Cursor = Cursors.Arrow;
            }
            else
            {
                // Show cursor if hovering over the left or right edge of the navbar 

                var x = e.GetPosition(Navbar).X;
                var left = Canvas.GetLeft(navbarHighlight);
                var right = left + navbarHighlight.ActualWidth;

                if ((x >= left - dragWidth && x <= left + dragWidth) ||
                    (x >= right - dragWidth && x <= right + dragWidth))
                {
                    Navbar.Cursor = Cursors.SizeWE;
                }
                else
                {
                    Navbar.Cursor = Cursors.Arrow;
                }
            }
        }

        private void Navbar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Highlight was being dragged
            if (Mouse.Captured == Navbar)
            {
                var x0 = Canvas.GetLeft(navbarHighlight);
                // Width is read rather than ActualWidth, because MouseMove has just set Width and
                // layout may not have updated ActualWidth yet.
                var x1 = x0 + navbarHighlight.Width;

                // The pixel edges become the new visible range, rounded to whole seconds by
                // FromNavbarX.
                GraphBuilder.StartTime = FromNavbarX(x0);
                GraphBuilder.EndTime = FromNavbarX(x1);
                UpdateNavbarHighlight();
                GraphBuilder.Update();
                AddEvents();
            }

            Mouse.Capture(null);
        }

        /// <summary>
        /// A full Update follows, and since the range now equals the log's range,
        /// UpdateNavbarHighlight removes the highlight.
        /// </summary>
        private void NavbarReset_Click(object sender, RoutedEventArgs e)
        {
            GraphBuilder.StartTime = entry.StartTime;
            GraphBuilder.EndTime = entry.StopTime;
            Update();
        }

        #endregion Navbar Events

        /// <summary>
        /// In Add Note mode, releases over the notes row also place a note; Graph_MouseUp measures
        /// the position relative to Graph.
        /// </summary>
        private void Notes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (AddNoteTool.IsChecked.GetValueOrDefault())
            {
                Graph_MouseUp(sender, e);
            }
        }

        /// <summary>
        /// When the toggle is unchecked, the Y limits are clamped to 0–150, swapped if reversed,
        /// and forced at least 20 apart before saving and redrawing. Example: 140 and 145 give YMin
        /// 125; 50 and 60 give YMax 70. When it is checked, only the cursor is hidden.
        /// </summary>
        private void Overlay_Click(object sender, RoutedEventArgs e)
        {
            if (!((ToggleButton)sender).IsChecked.GetValueOrDefault())
            {
                if (GraphBuilder.Settings.YMax > 150)
                {
                    GraphBuilder.Settings.YMax = 150;
                }
                else if (GraphBuilder.Settings.YMax < 0)
                {
                    GraphBuilder.Settings.YMax = 0;
                }

                if (GraphBuilder.Settings.YMin > 150)
                {
                    GraphBuilder.Settings.YMin = 150;
                }
                else if (GraphBuilder.Settings.YMin < 0)
                {
                    GraphBuilder.Settings.YMin = 0;
                }

                if (GraphBuilder.Settings.YMin > GraphBuilder.Settings.YMax)
                {
                    var temp = GraphBuilder.Settings.YMin;
                    GraphBuilder.Settings.YMin = GraphBuilder.Settings.YMax;
                    GraphBuilder.Settings.YMax = temp;
                }

                if (GraphBuilder.Settings.YMax - GraphBuilder.Settings.YMin < 20)
                {
                    if (GraphBuilder.Settings.YMin <= 130)
                    {
                        GraphBuilder.Settings.YMax = GraphBuilder.Settings.YMin + 20;
                    }
                    else
                    {
                        GraphBuilder.Settings.YMin = GraphBuilder.Settings.YMax - 20;
                    }
                }

                GraphBuilder.Settings.Save();
                Update();
            }
            else
            {
                HideCursor();
            }
        }

        #region Playback

        /// <summary>
        /// Clicking the marker that holds the loaded clip toggles between stopping and playing it.
        /// Another marker stops the current clip and loads its own. The button shows "■" while
        /// playing and is reset by the completion handler.
        /// </summary>
        private void Play(Button button, string location)
        {
            // Declared before it is assigned so the lambda can unsubscribe itself once it runs.
            SoundPlayer.PlayCompletedHandler onPlayCompleted = null;
            onPlayCompleted = () =>
            {
                soundPlayer.PlayCompleted -= onPlayCompleted;

                // Dispatcher.Invoke makes the button change on the control's UI thread.
                Dispatcher.Invoke(() =>
                {
                    button.Content = "A";
                });
            };

            if (location.Equals(soundPlayer.SoundLocation))
            {
                if (soundPlayer.IsPlaying)
                {
                    soundPlayer.Stop();
                }
                else
                {
                    soundPlayer.PlayCompleted += onPlayCompleted;

                    button.Content = "■";
                    soundPlayer.Play();
                }
            }
            else
            {
                if (soundPlayer.IsPlaying)
                {
                    soundPlayer.Stop();
                }

                soundPlayer.SoundLocation = location;
                soundPlayer.PlayCompleted += onPlayCompleted;

                button.Content = "■";
                soundPlayer.Play();
            }
        }
        #endregion Playback

        /// <summary>
        /// The line is created once, 1 px wide, white and full height. Each call moves it and sets
        /// CursorReading to the record found at that x's time.
        /// </summary>
        private void ShowCursor(double x)
        {
            if (cursor == null)
            {
                cursor = new Rectangle()
                {
                    Height = Graph.ActualHeight,
                    Fill = Brushes.White,
                    Width = 1
                };
                Canvas.SetTop(cursor, 0);
                Panel.SetZIndex(cursor, 1);
                Graph.Children.Add(cursor);
            }

            Canvas.SetLeft(cursor, x);
            GraphBuilder.CursorReading = GraphBuilder.FindRecord(GraphBuilder.FromX(x));
            GraphBuilder.UpdateKey();
        }

        private Polyline StartNewNavbarLine()
        {
            var polyline = new Polyline();
            polyline.StrokeLineJoin = PenLineJoin.Round;
            Navbar.Children.Add(polyline);
            return polyline;
        }

        /// <summary>
        /// Maps the log's full range linearly onto the navbar. Example: a two-hour log, width 720
        /// and a timestamp 30 minutes in give 180.
        /// </summary>
        private double ToNavbarX(DateTime timestamp)
        {
            return Navbar.ActualWidth * (timestamp - entry.StartTime).TotalSeconds / (entry.StopTime - entry.StartTime).TotalSeconds;
        }

        /// <summary>
        /// The highlight is rebuilt from scratch and exists only when the visible range differs
        /// from the log's full range.
        /// </summary>
        private void UpdateNavbarHighlight()
        {
            if (navbarHighlight != null)
            {
                Navbar.Children.Remove(navbarHighlight);
            }

            if (GraphBuilder.StartTime != entry.StartTime || GraphBuilder.EndTime != entry.StopTime)
            {
                navbarHighlight = new Rectangle()
                {
                    Height = Navbar.ActualHeight,
                    Width = ToNavbarX(GraphBuilder.EndTime) - ToNavbarX(GraphBuilder.StartTime)
                };

                Canvas.SetTop(navbarHighlight, 0);
                Canvas.SetLeft(navbarHighlight, ToNavbarX(GraphBuilder.StartTime));
                Navbar.Children.Add(navbarHighlight);
            }
            else
            {
                navbarHighlight = null;
            }
        }

        /// <summary>
        /// Same exclusive-toggle rule as AddNoteTool_Click.
        /// </summary>
        private void ZonesTool_Click(object sender, RoutedEventArgs e)
        {
            if (ZonesTool.IsChecked.GetValueOrDefault())
            {
                HideCursor();
                ZoomTool.IsChecked = false;
                AddNoteTool.IsChecked = false;
            }
        }

        /// <summary>
        /// Same exclusive-toggle rule, with Zoom as the active tool.
        /// </summary>
        private void ZoomTool_Click(object sender, RoutedEventArgs e)
        {
            if (ZoomTool.IsChecked.GetValueOrDefault())
            {
                HideCursor();
                ZonesTool.IsChecked = false;
                AddNoteTool.IsChecked = false;
            }
        }
    }
}

/*
 * Fills a printable graph control. Build hands its named canvases to a GraphBuilder and binds the
 * builder's key text to the Key list. It then places text-note events as labels on the Notes
 * canvas, calls Update and refreshes layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace pelmeDex.Controls {
	public partial class PrintGraph : UserControl {
		public PrintGraph() {
			InitializeComponent();
		}

		public void Build(HistoryEntry entry, DosimeterLog log, Report report, bool includeZones) {
			var builder = new GraphBuilder(new GraphAdapter {
				Graph = Graph,
				WallTime = WallTime,
				Level = Level,
				ElapsedTime = ElapsedTime,
				Motion = Motion
			}, entry, log, includeZones);
			Key.ItemsSource = builder.KeyText;
			AddEvents(builder, report);
			builder.Update();
			UpdateLayout();
		}

		void AddEvents(GraphBuilder builder, Report report) {
			Notes.Children.Clear();
			bool hasValidEvents = false;
			foreach (var evt in report.Events) {
				var note = evt as Report.TextNoteEvent;
				if (note == null)
					continue;
				hasValidEvents = true;
				// Only notes strictly between StartTime and EndTime get a label; notes exactly at
				// either end are left out.
				if (evt.Timestamp > builder.StartTime && evt.Timestamp < builder.EndTime) {
					var tb = new TextBlock {
						DataContext = note,
						Style = FindResource("GraphNote") as Style
					};
					// Centres each label on its note's timestamp by shifting it left by half its
					// Width.
					Canvas.SetLeft(tb, builder.ToX(note.Timestamp) - tb.Width / 2);
					Notes.Children.Add(tb);
				}
			}
			// Any text note keeps the strip visible, even when none fell in range.
			Notes.Visibility = (hasValidEvents) ? Visibility.Visible : Visibility.Collapsed;
			UpdateLayout();
		}
	}
}

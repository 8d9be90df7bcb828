/*
 * Holds one run's data for export: device identity, history entry, log, export flags, the reading
 * codes to show, and the event subtypes stored with a run. Static helpers load image bytes from
 * embedded resources or files and turn reading and response codes into display strings, and
 * RenderGraph draws the run as PNG bytes for the PDF.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Text;
using System.Collections.Generic;

using System.Threading;

using FTD2XX_NET;
using alphaLIB.IO;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Timers;
using System.Data;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Win32;

using System.Text.Json;
using System.Text.Json.Serialization;
using Squirrel;

namespace pelmeDex
{
	public class Report
	{
		public struct OverloadEvent
		{
			public TimeSpan ElapsedTime { get; set; }
			public TimeSpan Duration { get; set; }
		}

		public List<Event> Events { get; set; } = new List<Event>();

		public class Event
		{
			public DateTime Timestamp { get; set; }
		}

		public class VoiceNoteEvent : Event
		{
			public TimeSpan Duration { get; set; }
		}

		/// <summary>
		/// Graph size in inches; the PDF draws it 468 pt wide, which is 6.5 inches.
		/// </summary>
		public const double GraphWidth = 6.5;
		public const double GraphHeight = 3.25;

		public string DeviceName { get; set; }
		public string SerialNumber { get; set; }

		public HistoryEntry History { get; set; }
		public DosimeterLog Log { get; set; }

		public bool ExportGraph { get; set; }
		public bool ExportOriginal { get; set; }
		public bool ExportModified { get; set; }

		public SortedSet<int> ReadingsToShow { get; set; } = new SortedSet<int>();

		public static byte[] LoadImage(string name)
		{
			// The name is the full manifest resource name, such as "pelmeDex.logo.png"; a missing
			// resource throws ArgumentException.
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			{
				if (stream == null)
				{
					throw new ArgumentException("No resource with name " + name);
				}

				int streamLength = (int)stream.Length;
				byte[] data = new byte[streamLength];
				stream.Read(data, 0, streamLength);

				return data;
			}
		}

		public static byte[] LoadImageFile(string path)
		{
			return File.ReadAllBytes(path);
		}

		public class TextNoteEvent : Event, INotifyPropertyChanged
		{
			private string note;

			public string Note
			{
				get { return note; }
				set { note = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note))); }
			}

			/// <summary>
			/// Excluded from JSON, so the index is not saved with the note.
			/// </summary>
			[JsonIgnore]
			public int Index { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;
		}

		public class StartEvent : Event
		{
		}

		public class StopEvent : Event
		{
			public TimeSpan ElapsedTime { get; set; }
		}

		public class PreCalEvent : Event
		{
		}

		public class PostCalEvent : Event
		{
			public double Difference { get; set; }
		}

		public class AutomaticRecordEvent : Event
		{
			public bool Available { get; set; }
		}

		public class PauseEvent : Event
		{
			public TimeSpan ElapsedTime { get; set; }
		}

		public class ResumeEvent : Event
		{
			public TimeSpan ElapsedTime { get; set; }
			public TimeSpan Duration { get; set; }
		}

		public static string ReadingString(int reading)
		{
			// Returns null when the converter's result is not a string.
			return new ReadingIntToStringConverter().Convert(reading, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string;
		}

		public static string ResponseString(char response)
		{
			return new ResponseCharToStringConverter().Convert(response, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string;
		}

		public byte[] RenderGraph()
		{
			var printGraph = new Controls.PrintGraph();

			// Laid out at 96 units per inch, so 6.5 × 3.25 inches becomes 624 × 312.
			var size = new Size(Report.GraphWidth * 96.0, Report.GraphHeight * 96.0);
			
			printGraph.Measure(size);
			printGraph.Arrange(new Rect(size));
			printGraph.UpdateLayout();

			printGraph.Build(History, Log, this, ExportModified);

			// Rendered at 300 dpi, so the same area becomes 1950 × 975 pixels.
			var bitmap = new RenderTargetBitmap((int)Math.Round(Report.GraphWidth * 300.0), (int)Math.Round(Report.GraphHeight * 300.0), 300.0, 300.0, System.Windows.Media.PixelFormats.Pbgra32);
			bitmap.Render(printGraph);

			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

			var stream = new System.IO.MemoryStream();
			encoder.Save(stream);

			return stream.ToArray();
		}
	}
}

using System;
using System.Globalization;

namespace pelmeDex
{
    /// <summary>
    /// A logged event at a wall-clock time. CSV: event type number, round-trip timestamp.
    /// </summary>
    public class EventRecord : ICSVSerializable
    {
        public EventType Type { get; set; }
        public DateTime Timestamp { get; set; }

        public void Save(CsvRecord record)
        {
            record.Add((int)Type, Timestamp.ToString("o"));
        }

        public void Load(CsvRecord record)
        {
            Type = (EventType)(int)record.Number(0);
            Timestamp = DateTime.Parse(record.Fields[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}

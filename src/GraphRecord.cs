/*
 * Plain data holders: GraphRecord pairs a detail row with its wall-clock time, zone offset and
 * dosimeter rows; GraphPause spans one logging pause, with Duration as End minus Start.
 */
using System;
using System.Windows;

namespace pelmeDex
{
    public class GraphRecord
    {
        public DateTime Timestamp { get; set; }
        public DetailRecord Detail { get; set; }
        public double Offset { get; set; }
        public IVirtualDosimeterRecord[] VirtualDosimeterDetail = new IVirtualDosimeterRecord[DosimeterSettings.MaxVirtualDosimeters];
    }
    public class GraphPause
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public TimeSpan Duration { get { return End - Start; } }
    }
    public class GraphZone
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public OffsetZone Zone { get; set; }
    }
}

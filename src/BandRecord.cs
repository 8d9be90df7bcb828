/*
 * Stores a fixed number of band levels with one elapsed time and maps them to a CSV record:
 * elapsed seconds in field 0, then each band in array order. The two subclasses fix the count at
 * 10 or 30.
 */
using System;

namespace pelmeDex
{
    /// <summary>
    /// Band levels in dB logged at one elapsed time. CSV: elapsed seconds, then every band.
    /// </summary>
    public abstract class BandRecord : ICSVSerializable, IElapsedTime
    {
        protected BandRecord(int bands)
        {
            Bands = new double[bands];
        }

        public TimeSpan ElapsedTime { get; set; }
        public double[] Bands { get; }

        public void Save(CsvRecord record)
        {
            record.Add(ElapsedTime.TotalSeconds);
            foreach (var band in Bands)
            {
                record.Add(band);
            }
        }

        public void Load(CsvRecord record)
        {
            ElapsedTime = TimeSpan.FromSeconds(record.Number(0));
            for (int i = 0; i < Bands.Length; i++)
            {
                // The index is shifted by one past the time field. An octave record reads fields 1
                // to 10, so the record needs Bands.Length + 1 fields.
                Bands[i] = record.Number(i + 1);
            }
        }
    }

    public class OctaveRecord : BandRecord
    {
        public OctaveRecord() : base(10) { }
    }

    public class ThirdOctaveRecord : BandRecord
    {
        public ThirdOctaveRecord() : base(30) { }
    }
}

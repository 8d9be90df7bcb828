/*
 * Writes one detail sample as five CSV fields and reads it back by position: elapsed seconds,
 * status, motion, peak and max G.
 */
using System;

namespace pelmeDex
{
    /// <summary>
    /// One detail log sample. CSV: elapsed seconds, status, motion, peak, max G.
    /// </summary>
    public class DetailRecord : ICSVSerializable, IElapsedTime
    {
        public TimeSpan ElapsedTime { get; set; }
        public byte Status { get; set; }
        public byte Motion { get; set; }
        public double Peak { get; set; }
        public double MaxG { get; set; }

        public void Save(CsvRecord record)
        {
            record.Add(ElapsedTime.TotalSeconds, Status, Motion, Peak, MaxG);
        }

        public void Load(CsvRecord record)
        {
            ElapsedTime = TimeSpan.FromSeconds(record.Number(0));
            // Status and Motion are written as whole numbers from 0 to 255, so the byte cast gives
            // back the saved value.
            Status = (byte)record.Number(1);
            Motion = (byte)record.Number(2);
            Peak = record.Number(3);
            MaxG = record.Number(4);
        }
    }
}

using System;

namespace pelmeDex
{
    /// <summary>
    /// Battery voltage, temperature and pressure at one elapsed time. CSV: elapsed seconds,
    /// battery, temperature, pressure.
    /// </summary>
    public class BatteryRecord : ICSVSerializable, IElapsedTime
    {
        public TimeSpan ElapsedTime { get; set; }
        public double Battery { get; set; }
        public int Temperature { get; set; }
        public int Pressure { get; set; }

        public void Save(CsvRecord record)
        {
            record.Add(ElapsedTime.TotalSeconds, Battery, Temperature, Pressure);
        }

        public void Load(CsvRecord record)
        {
            ElapsedTime = TimeSpan.FromSeconds(record.Number(0));
            Battery = record.Number(1);
            Temperature = (int)record.Number(2);
            Pressure = (int)record.Number(3);
        }
    }
}

using System;

namespace pelmeDex
{
    /// <summary>
    /// A detail record of a version 1 log: Lmax, C-A and one average level, which is Leq or Lavg
    /// as the dosimeter's setting says. CSV: elapsed seconds, Lmax, the average, C-A.
    /// </summary>
    public class VirtualDosimeterDetailRecordV1 : IVirtualDosimeterRecord
    {
        public TimeSpan ElapsedTime { get; set; }
        public double Lmax { get; set; }
        public double Lavg { get; set; }
        public double Leq { get; set; }
        public double CMinusA { get; set; }

        public bool HasLavg { get; set; }
        public bool HasLeq { get; set; }
        public bool HasLmax => true;
        public bool HasCMinusA => true;
        public bool HasTWA => false;
        public bool HasDose => false;
        public bool HasExposure => false;
        public bool HasLmin => false;
        public bool HasSEL => false;
        public bool HasProjectedTWA => false;
        public bool HasProjectedDose => false;
        public bool HasLepd => false;
        public bool HasLex => false;
        public bool HasExposurePoints => false;
        public bool HasExposurePointsPerHour => false;

        public double TWA => 0;
        public double Dose => 0;
        public double Exposure => 0;
        public double Lmin => 0;
        public double SEL => 0;
        public double ProjectedTWA => 0;
        public double ProjectedDose => 0;
        public double Lepd => 0;
        public double Lex => 0;
        public double ExposurePoints => 0;
        public double ExposurePointsPerHour => 0;

        public void Save(CsvRecord record)
        {
            record.Add(ElapsedTime.TotalSeconds, Lmax, HasLeq ? Leq : Lavg, CMinusA);
        }

        /// <summary>
        /// HasLeq or HasLavg must be set first: it tells where the average goes.
        /// </summary>
        public void Load(CsvRecord record)
        {
            ElapsedTime = TimeSpan.FromSeconds(record.Number(0));
            Lmax = record.Number(1);
            if (HasLeq)
            {
                Leq = record.Number(2);
            }
            else
            {
                Lavg = record.Number(2);
            }
            CMinusA = record.Number(3);
        }
    }
}

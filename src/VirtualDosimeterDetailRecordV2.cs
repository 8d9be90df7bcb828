using System;
using System.Collections.Generic;
using System.Linq;

namespace pelmeDex
{
    /// <summary>
    /// A detail record of a version 2 log, covering Interval seconds. RawDose is the share of the
    /// full criterion dose that the interval took in (1 = 100 %), RawExposure its sound exposure
    /// in Pa²s. Every level is worked out from these two with the dosimeter's settings, so records
    /// can be summed (Combine) and shifted (Offset). CSV: elapsed seconds, RawDose, RawExposure,
    /// Lmax, Lmin, C-A, Interval.
    /// </summary>
    public class VirtualDosimeterDetailRecordV2 : IVirtualDosimeterRecord
    {
        public TimeSpan ElapsedTime { get; set; }
        public double RawDose { get; set; }
        public double RawExposure { get; set; }
        public double Lmax { get; set; }
        public double Lmin { get; set; }
        public double CMinusA { get; set; }
        public int Interval { get; set; }
        public VirtualDosimeter Dosimeter { get; set; }
        public double ProjectedCriterionTime { get; set; } = 8;

        public bool HasTWA => true;
        public bool HasDose => true;
        public bool HasLavg => true;
        public bool HasLeq => true;
        public bool HasExposure => true;
        public bool HasLmax => true;
        public bool HasLmin => true;
        public bool HasSEL => true;
        public bool HasProjectedTWA => true;
        public bool HasProjectedDose => true;
        public bool HasCMinusA => true;
        public bool HasLepd => true;
        public bool HasLex => true;
        public bool HasExposurePoints => true;
        public bool HasExposurePointsPerHour => true;

        /// <summary>
        /// The exchange rate as a level factor: q = exchange / log10(2).
        /// </summary>
        double Q => Dosimeter.Exchange / Math.Log10(2);

        /// <summary>
        /// reference + factor·log10(ratio); nothing taken in (a ratio of zero) gives 0.
        /// </summary>
        static double Level(double reference, double factor, double ratio)
        {
            return ratio > 0 ? reference + factor * Math.Log10(ratio) : 0;
        }

        public double Dose => 100 * RawDose;
        public double TWA => Level(Dosimeter.CriterionLevel, Q, Dose / 100);
        public double Lavg => Level(Dosimeter.CriterionLevel, Q, Dose / 100 * Dosimeter.CriterionTime * 3600 / Interval);
        public double Leq => Level(0, 10, RawExposure / (Dosimeter.ReferenceSquared * Interval));
        public double Exposure => RawExposure / 3600;
        public double SEL => Level(0, 10, RawExposure / Dosimeter.ReferenceSquared);
        public double Lepd => Level(0, 10, RawExposure / (Dosimeter.ReferenceSquared * 28800));
        public double Lex => Lepd;
        public double ProjectedDose => Interval > 0 ? Dose * ProjectedCriterionTime * 3600 / Interval : 0;
        public double ProjectedTWA => Level(Dosimeter.CriterionLevel, Q, ProjectedDose / 100);
        /// <summary>
        /// 100 points at an LEP,d of 85 dB.
        /// </summary>
        public double ExposurePoints => 100 * RawExposure / (Dosimeter.ReferenceSquared * 28800) / Math.Pow(10, 8.5);
        public double ExposurePointsPerHour => Interval > 0 ? ExposurePoints * 3600 / Interval : 0;

        public void Save(CsvRecord record)
        {
            record.Add(ElapsedTime.TotalSeconds, RawDose, RawExposure, Lmax, Lmin, CMinusA, Interval);
        }

        public void Load(CsvRecord record)
        {
            ElapsedTime = TimeSpan.FromSeconds(record.Number(0));
            RawDose = record.Number(1);
            RawExposure = record.Number(2);
            Lmax = record.Number(3);
            Lmin = record.Number(4);
            CMinusA = record.Number(5);
            Interval = (int)record.Number(6);
        }

        /// <summary>
        /// A copy with every level raised by dB (lowered when negative).
        /// </summary>
        public VirtualDosimeterDetailRecordV2 Offset(double dB)
        {
            var copy = (VirtualDosimeterDetailRecordV2)MemberwiseClone();
            copy.RawDose *= Math.Pow(10, dB / Q);
            copy.RawExposure *= Math.Pow(10, dB / 10);
            copy.Lmax += dB;
            copy.Lmin += dB;
            return copy;
        }

        /// <summary>
        /// One record for the whole list: raw sums, the extremes, the exposure-weighted energy
        /// average of C-A, and Interval the total seconds.
        /// </summary>
        public static VirtualDosimeterDetailRecordV2 Combine(List<VirtualDosimeterDetailRecordV2> records, VirtualDosimeter settings)
        {
            var combined = new VirtualDosimeterDetailRecordV2
            {
                Dosimeter = settings,
                RawDose = records.Sum(r => r.RawDose),
                RawExposure = records.Sum(r => r.RawExposure),
                Interval = records.Sum(r => r.Interval),
            };
            if (records.Count > 0)
            {
                combined.ProjectedCriterionTime = records[0].ProjectedCriterionTime;
                combined.Lmax = records.Max(r => r.Lmax);
                combined.Lmin = records.Min(r => r.Lmin);
                combined.CMinusA = Level(0, 10, records.Sum(r => r.RawExposure * Math.Pow(10, r.CMinusA / 10)) / combined.RawExposure);
            }
            return combined;
        }
    }
}

/*
 * One virtual dosimeter's sound-level settings: name, RMS and Response chars, threshold, upper
 * limit, exchange rate, criterion level and Leq. Every setter raises PropertyChanged. The
 * IDataErrorInfo indexer validates four of the integer fields, and the settings window checks
 * those before accepting. Equals and GetHashCode cover all settings plus CriterionTime, so two
 * instances holding the same values compare equal. Presets supplies a fixed, shared list of named
 * configurations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace pelmeDex
{
    public class VirtualDosimeter : INotifyPropertyChanged, IDataErrorInfo
    {
        private string name;
        private char rms;
        private char response;
        private int threshold;
        private int upperLimit;
        private int exchange;
        private int criterionLevel;
        private int leq;
        /// <summary>
        /// Fixed at 8 and never set by either constructor or by Presets, yet still part of Equals
        /// and GetHashCode.
        /// </summary>
        public readonly double CriterionTime = 8;
        /// <summary>
        /// Evaluates per instance to (2e-5)² = 4e-10.
        /// </summary>
        public readonly double ReferenceSquared = Math.Pow(2e-5, 2);

        public override bool Equals(object obj)
        {
            // Comparing GetType rejects subclasses, which keeps equality symmetric. This
            // instance's Name must be non-null, or Name.Equals below throws.
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            VirtualDosimeter vd = obj as VirtualDosimeter;

            if (Name.Equals(vd.Name) && RMS == vd.RMS && Response == vd.Response && Threshold == vd.Threshold && UpperLimit == vd.UpperLimit && Exchange == vd.Exchange && CriterionLevel == vd.CriterionLevel && Leq == vd.Leq && CriterionTime == vd.CriterionTime)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same fields Equals compares, so equal objects get equal hashes. Because
            // the fields are mutable, an instance changed while it is a dictionary key or set
            // member can no longer be found there.
            return (Name, RMS, Response, Threshold, UpperLimit, Exchange, CriterionLevel, Leq, CriterionTime).GetHashCode();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        public char RMS
        {
            get => rms;
            set
            {
                rms = value;
                OnPropertyChanged("RMS");
            }
        }

        public char Response
        {
            get => response;
            set
            {
                response = value;
                OnPropertyChanged("Response");
            }
        }

        public int Threshold
        {
            get => threshold;
            set
            {
                threshold = value;
                OnPropertyChanged("Threshold");
            }
        }

        public int UpperLimit
        {
            get => upperLimit;
            set
            {
                upperLimit = value;
                OnPropertyChanged("UpperLimit");
            }
        }

        public int Exchange
        {
            get => exchange;
            set
            {
                exchange = value;
                OnPropertyChanged("Exchange");
            }
        }

        public int CriterionLevel
        {
            get => criterionLevel;
            set
            {
                criterionLevel = value;
                OnPropertyChanged("CriterionLevel");
            }
        }

        public int Leq
        {
            get => leq;
            set
            {
                leq = value;
                OnPropertyChanged("Leq");
            }
        }

        /// <summary>
        /// Object-level error is always null, so validation happens only per property through the
        /// indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Returns a message for an out-of-range field and string.Empty for a valid or unchecked
        /// one. For example, Exchange 4 passes, Exchange 6 returns the rate message and Threshold
        /// 65 returns the 70-140 message.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Threshold":
                        if (Threshold < 70 || Threshold > 140)
                        {
                            return "Threshold must be 70-140 dB";
                        }
                        break;

                    case "UpperLimit":
                        if (UpperLimit < 80 || UpperLimit > 140)
                        {
                            return "Upper Limit must be 80-140 dB";
                        }
                        break;

                    case "Exchange":
                        if (Exchange != 3 && Exchange != 4 && Exchange != 5)
                        {
                            return "Exchange Rate must be 3, 4 or 5";
                        }
                        break;

                    case "CriterionLevel":
                        if (CriterionLevel < 80 || CriterionLevel > 140)
                        {
                            return "Criterion Level must be 80-140 dB";
                        }
                        break;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The defaults '9' and -1 fall outside the validated ranges, so an unset instance fails
        /// every indexer check until real values are assigned.
        /// </summary>
        public VirtualDosimeter()
        {
            Name = "";
            RMS = '9';
            Response = '9';
            Threshold = -1;
            UpperLimit = -1;
            Exchange = -1;
            CriterionLevel = -1;
            Leq = -1;
        }

        /// <summary>
        /// Because every parameter is optional, new VirtualDosimeter() still binds to the
        /// parameterless constructor, not to this one.
        /// </summary>
        public VirtualDosimeter(string name = "",
                                char rms = '9',
                                char response = '9',
                                int threshold = -1,
                                int upperlimit = -1,
                                int exchange = -1,
                                int criterionlevel = -1,
                                int leq = -1)
        {
            this.Name = name;
            this.RMS = rms;
            this.Response = response;
            this.Threshold = threshold;
            this.UpperLimit = upperlimit;
            this.Exchange = exchange;
            this.CriterionLevel = criterionlevel;
            this.Leq = leq;
        }

        /// <summary>
        /// Created once and shared, so changing a preset in place changes it for every caller. Each
        /// preset passes the indexer checks; ACGIH, for example, uses threshold 80, upper limit
        /// 115, exchange 3 and criterion 85.
        /// </summary>
        public static List<VirtualDosimeter> Presets { get; } = new List<VirtualDosimeter>
        {
            new VirtualDosimeter("OSHA - HC", 'A', 'S', 80, 115, 5, 90, 0),
            new VirtualDosimeter("OSHA - PEL", 'A', 'S', 90, 115, 5, 90, 0),
            new VirtualDosimeter("MSHA - HC", 'A', 'S', 80, 117, 5, 90, 0),
            new VirtualDosimeter("MSHA - PEL", 'A', 'S', 90, 117, 5, 90, 0),
            new VirtualDosimeter("ACGIH", 'A', 'S', 80, 115, 3, 85, 1),
            new VirtualDosimeter("User Custom Option", 'A', 'S', 80, 115, 5, 90, 0)
        };

    }
}

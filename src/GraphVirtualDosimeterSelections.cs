/*
 * Holds, for one dosimeter, which measurement series are available (the Has flags) and which the
 * user wants shown (the Show flags). Show flags raise change notifications that GraphSettings
 * listens to, while Has flags do not. Load and Save turn the Show flags into and out of a
 * comma-separated list of flag names. CountNumChecked reports how many series are both available
 * and shown.
 */
using System.ComponentModel;
using System.Linq;

namespace pelmeDex
{
    public class GraphVirtualDosimeterSelections : INotifyPropertyChanged
    {
        private string name;
        private bool showTWA;
        private bool showLavg;
        private bool showLeq;
        private bool showLmax;
        private bool showLmin;
        private bool showSEL;
        private bool showProjectedTWA;
        private bool showCMinusA;
        private bool showLepd;
        private bool showLex;
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get { return name; } set { name = value; OnPropertyChanged(nameof(Name)); } }
        /// <summary>
        /// Has flags are plain properties without notification, so changing one leaves a listening
        /// NumChecked stale until some other change triggers a recount.
        /// </summary>
        public bool HasTWA { get; set; }
        public bool ShowTWA { get { return showTWA; } set { showTWA = value; OnPropertyChanged(nameof(ShowTWA)); } }
        public bool HasLavg { get; set; }
        public bool ShowLavg { get { return showLavg; } set { showLavg = value; OnPropertyChanged(nameof(ShowLavg)); } }
        public bool HasLeq { get; set; }
        public bool ShowLeq { get { return showLeq; } set { showLeq = value; OnPropertyChanged(nameof(ShowLeq)); } }
        public bool HasLmax { get; set; }
        public bool ShowLmax { get { return showLmax; } set { showLmax = value; OnPropertyChanged(nameof(ShowLmax)); } }
        public bool HasLmin { get; set; }
        public bool ShowLmin { get { return showLmin; } set { showLmin = value; OnPropertyChanged(nameof(ShowLmin)); } }
        public bool HasSEL { get; set; }
        public bool ShowSEL { get { return showSEL; } set { showSEL = value; OnPropertyChanged(nameof(ShowSEL)); } }
        public bool HasProjectedTWA { get; set; }
        public bool ShowProjectedTWA { get { return showProjectedTWA; } set { showProjectedTWA = value; OnPropertyChanged(nameof(ShowProjectedTWA)); } }
        public bool HasCMinusA { get; set; }
        public bool ShowCMinusA { get { return showCMinusA; } set { showCMinusA = value; OnPropertyChanged(nameof(ShowCMinusA)); } }
        public bool HasLepd { get; set; }
        public bool ShowLepd { get { return showLepd; } set { showLepd = value; OnPropertyChanged(nameof(ShowLepd)); } }
        public bool HasLex { get; set; }
        public bool ShowLex { get { return showLex; } set { showLex = value; OnPropertyChanged(nameof(ShowLex)); } }

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Each flag is set by an exact, case-sensitive match of a whole comma-separated token, so
        /// "ShowTWA,ShowLex" turns on just those two and an empty string clears them all. A null
        /// argument throws at Split. Backing fields are written directly, so no PropertyChanged is
        /// raised, and Name and the Has flags keep their values.
        /// </summary>
        public void Load(string settings)
        {
            var parts = settings.Split(',');
            showTWA = parts.Contains("ShowTWA");
            showLavg = parts.Contains("ShowLavg");
            showLeq = parts.Contains("ShowLeq");
            showLmax = parts.Contains("ShowLmax");
            showLmin = parts.Contains("ShowLmin");
            showSEL = parts.Contains("ShowSEL");
            showProjectedTWA = parts.Contains("ShowProjectedTWA");
            showCMinusA = parts.Contains("ShowCMinusA");
            showLepd = parts.Contains("ShowLepd");
            showLex = parts.Contains("ShowLex");
        }

        /// <summary>
        /// Writes the shown flags in a fixed order regardless of the Has flags, so the output
        /// round-trips through Load; with none shown it returns an empty string.
        /// </summary>
        public string Save()
        {
            var settings = new System.Collections.Generic.List<string>();
            if (ShowTWA) { settings.Add("ShowTWA"); }
            if (ShowLavg) { settings.Add("ShowLavg"); }
            if (ShowLeq) { settings.Add("ShowLeq"); }
            if (ShowLmax) { settings.Add("ShowLmax"); }
            if (ShowLmin) { settings.Add("ShowLmin"); }
            if (ShowSEL) { settings.Add("ShowSEL"); }
            if (ShowProjectedTWA) { settings.Add("ShowProjectedTWA"); }
            if (ShowCMinusA) { settings.Add("ShowCMinusA"); }
            if (ShowLepd) { settings.Add("ShowLepd"); }
            if (ShowLex) { settings.Add("ShowLex"); }
            return string.Join(",", settings);
        }

        /// <summary>
        /// A series counts only when it is both available and shown, so a shown series this
        /// dosimeter lacks adds nothing; the result ranges from 0 to 10.
        /// </summary>
        public int CountNumChecked()
        {
            var numChecked = 0;
            if (HasTWA && ShowTWA) { numChecked++; }
            if (HasLavg && ShowLavg) { numChecked++; }
            if (HasLeq && ShowLeq) { numChecked++; }
            if (HasLmax && ShowLmax) { numChecked++; }
            if (HasLmin && ShowLmin) { numChecked++; }
            if (HasSEL && ShowSEL) { numChecked++; }
            if (HasProjectedTWA && ShowProjectedTWA) { numChecked++; }
            if (HasCMinusA && showCMinusA) { numChecked++; }
            if (HasLepd && ShowLepd) { numChecked++; }
            if (HasLex && ShowLex) { numChecked++; }
            return numChecked;
        }
    }
}

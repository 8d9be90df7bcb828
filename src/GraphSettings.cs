/*
 * Keeps the graph's Y-axis range, the peak toggle and a list of per-dosimeter selections, and
 * tracks how many series are switched on. The constructor hooks every dosimeter added to the list,
 * so a property change on any of them recomputes NumChecked. ShowPeak recomputes the count from
 * its own setter. Load and Save copy these values to and from the application settings store for
 * at most the first four dosimeters, so the list must be filled before Load is called.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace pelmeDex
{
    public class GraphSettings : INotifyPropertyChanged
    {
        private int yMin;
        private int yMax;
        private bool showPeak;
        public int YMin { get { return yMin; } set { yMin = value; OnPropertyChanged(nameof(YMin)); } }
        public int YMax { get { return yMax; } set { yMax = value; OnPropertyChanged(nameof(YMax)); } }
        public bool ShowPeak { get { return showPeak; } set { showPeak = value; OnPropertyChanged(nameof(ShowPeak)); UpdateNumChecked(this, null); } }
        public int NumChecked {get; private set;}
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
        /// <summary>
        /// Only entries at positions 0 to 3 are persisted by Load and Save; any further entries
        /// keep their selections only in memory.
        /// </summary>
        public ObservableCollection<GraphVirtualDosimeterSelections> VirtualDosimeters = new ObservableCollection<GraphVirtualDosimeterSelections>();
        public GraphSettings()
        {
            // Moving the subscription from removed items to added items keeps NumChecked live.
            // Adding an item does not itself recompute the count; that waits for the item's next
            // property change, a ShowPeak change or Load.
            VirtualDosimeters.CollectionChanged += new NotifyCollectionChangedEventHandler((sender, e) => {
                if (e.OldItems != null){
                    foreach (INotifyPropertyChanged item in e.OldItems){
                        item.PropertyChanged -= UpdateNumChecked;
                    }
                }
                if (e.NewItems != null){
                    foreach (INotifyPropertyChanged item in e.NewItems){
                        item.PropertyChanged += UpdateNumChecked;
                    }
                }
            });

        }

        public void Load()
        {
            YMin = Properties.Settings.Default.GraphYMin;
            YMax = Properties.Settings.Default.GraphYMax;
            ShowPeak = Properties.Settings.Default.GraphShowPeak;
            if (VirtualDosimeters.Count >= 1) { VirtualDosimeters[0].Load(Properties.Settings.Default.GraphVirtualDosimeter1); }
            if (VirtualDosimeters.Count >= 2) { VirtualDosimeters[1].Load(Properties.Settings.Default.GraphVirtualDosimeter2); }
            if (VirtualDosimeters.Count >= 3) { VirtualDosimeters[2].Load(Properties.Settings.Default.GraphVirtualDosimeter3); }
            if (VirtualDosimeters.Count >= 4) { VirtualDosimeters[3].Load(Properties.Settings.Default.GraphVirtualDosimeter4); }
            // This call is needed because dosimeter Load writes backing fields without raising
            // PropertyChanged, so the subscriptions made in the constructor never fire during
            // loading.
            UpdateNumChecked(this, null);
        }

        public void Save()
        {
            Properties.Settings.Default.GraphYMin = YMin;
            Properties.Settings.Default.GraphYMax = YMax;
            Properties.Settings.Default.GraphShowPeak = ShowPeak;
            if (VirtualDosimeters.Count >= 1) { Properties.Settings.Default.GraphVirtualDosimeter1 = VirtualDosimeters[0].Save(); }
            if (VirtualDosimeters.Count >= 2) { Properties.Settings.Default.GraphVirtualDosimeter2 = VirtualDosimeters[1].Save(); }
            if (VirtualDosimeters.Count >= 3) { Properties.Settings.Default.GraphVirtualDosimeter3 = VirtualDosimeters[2].Save(); }
            if (VirtualDosimeters.Count >= 4) { Properties.Settings.Default.GraphVirtualDosimeter4 = VirtualDosimeters[3].Save(); }
            // Slots beyond the current count are left untouched and keep their earlier stored
            // strings; this call then writes all settings to storage.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Counts the peak toggle plus each dosimeter's enabled series. For example, ShowPeak on
        /// and one dosimeter with TWA shown and available plus Leq shown but unavailable gives 1 +
        /// 1 = 2. NumChecked is notified only when the total changes.
        /// </summary>
        private void UpdateNumChecked(object sender, PropertyChangedEventArgs e)
        {
            int numChecked = 0;
            if (ShowPeak) { numChecked++; }
            foreach (GraphVirtualDosimeterSelections vd in VirtualDosimeters){
                numChecked += vd.CountNumChecked();
            }
            if (numChecked != NumChecked)
            {
                NumChecked = numChecked;
                OnPropertyChanged(nameof(NumChecked));
            }
        }
    }
}

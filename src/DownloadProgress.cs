/*
 * Tracks a paged download for display and exposes a derived percentage, which is announced again
 * whenever either page count is set.
 */
using System.ComponentModel;
using alphaLIB.IO;

namespace pelmeDex
{
    public class DownloadProgress : INotifyPropertyChanged, IPercentProgress
    {
        public event PropertyChangedEventHandler PropertyChanged;

        int totalPages;
        public int TotalPages
        {
            get { return totalPages; }
            set
            {
                totalPages = value;
                OnPropertyChanged("TotalPages");
                OnPropertyChanged("Percent");
            }
        }

        int pagesDownloaded;
        public int PagesDownloaded
        {
            get { return pagesDownloaded; }
            set
            {
                pagesDownloaded = value;
                OnPropertyChanged("PagesDownloaded");
                OnPropertyChanged("Percent");
            }
        }

        /// <summary>
        /// Computed on each read rather than stored: 3 of 12 pages gives 25.0, and a total of zero
        /// or less gives 0.0 instead of dividing by it.
        /// </summary>
        public double Percent
        {
            get
            {
                if (totalPages > 0)
                {
                    // Multiplying by 100.0 first makes the division floating-point.
                    return 100.0 * pagesDownloaded / totalPages;
                }
                return 0.0;
            }
        }
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

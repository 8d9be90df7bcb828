/*
 * Holds a timestamp with total and downloaded page counts for one recording.
 */
using System;

namespace pelmeDex
{
    public class AudioRecord
    {
        public DateTime TimeStamp { get; set; }
        public int Pages { get; set; }
        public int PagesDownloaded { get; set; }
    }
}

/*
 * Treats two history entries as equal when their virtual dosimeters hold equal Settings in the
 * same order. The hash XORs the hash of each Settings, so equal sequences always get equal hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace pelmeDex
{
    class HistoryEntrySettingsComparerer : IEqualityComparer<HistoryEntry>
    {
        public bool Equals(HistoryEntry x, HistoryEntry y)
        {
            return x.VirtualDosimeters.
                Select(d => d.Settings).
                SequenceEqual(y.VirtualDosimeters.
                Select(d => d.Settings));
        }

        public int GetHashCode(HistoryEntry obj)
        {
            return
                obj.VirtualDosimeters.Aggregate(0, (code, d) => 
                    d.Settings.GetHashCode() ^ code
                );
        }
    }
}

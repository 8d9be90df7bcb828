/*
 * Describes a time span of a log with an offset, where a zero offset marks an exclusion zone; JSON
 * stores the bounds as whole seconds, truncating fractions, so 90.7 s becomes 90.
 */
using System;
using System.Text.Json.Serialization;

namespace pelmeDex
{
    public class OffsetZone
    {
        [JsonIgnore] public TimeSpan Start { get; set; }
        [JsonIgnore] public TimeSpan End { get; set; }
        public double Offset { get; set; }
        public bool IsExclusionZone => Offset == 0;
        public int StartSeconds 
        { 
            get => (int)Start.TotalSeconds; 
            set => Start = TimeSpan.FromSeconds(value); 
        }
        public int EndSeconds 
        { 
            get => (int)End.TotalSeconds; 
            set => End = TimeSpan.FromSeconds(value); 
        }
    }
}

/*
 * Keeps one log line as text fields. Typed records append values with Add and read numbers back by
 * index with Number, while Load and Save move the whole list to and from one comma-joined line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace pelmeDex
{
    /// <summary>
    /// One line of a log file: comma-separated fields, numbers in the invariant culture.
    /// </summary>
    public class CsvRecord
    {
        public List<string> Fields { get; } = new List<string>();

        public void Add(params object[] values)
        {
            foreach (var value in values)
            {
                // The invariant culture writes 1.5 as "1.5". A comma decimal would turn into two
                // fields when the line is split.
                Fields.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        public double Number(int index)
        {
            return double.Parse(Fields[index], CultureInfo.InvariantCulture);
        }

        public void Load(StreamReader reader)
        {
            // Cleared first so one record object can be reused line after line.
            Fields.Clear();
            Fields.AddRange(reader.ReadLine().Split(','));
        }

        public void Save(StreamWriter writer)
        {
            writer.WriteLine(string.Join(",", Fields));
        }
    }
}

/*
 * Holds a piece of text together with its timestamp.
 */
using System;

namespace pelmeDex
{
    class TextNote
    {
        public DateTime Timestamp { get; set; }
        public string Text { get; set; }
    }
}

/*
 * Holds a tick offset and five settable canvases as the IGraphLayout implementation.
 */
using System.Windows.Controls;

namespace pelmeDex
{
    public class GraphAdapter : IGraphLayout
    {
        public double YTickOffset { get; set; }

        public Canvas WallTime { get; set; }

        public Canvas Graph { get; set; }

        public Canvas Level { get; set; }

        public Canvas Motion { get; set; }

        public Canvas ElapsedTime { get; set; }
    }
}

/*
 * Supplies the five WPF canvases that a graph is drawn onto.
 */
using System.Windows.Controls;

namespace pelmeDex {
	public interface IGraphLayout {
		Canvas WallTime { get; }
		Canvas Graph    { get; }
		Canvas Level    { get; }
		Canvas Motion   { get; }
		Canvas ElapsedTime { get; }
	}
}

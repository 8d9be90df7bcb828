/*
 * Contract exposing read-only progress as a double named Percent.
 */
namespace pelmeDex {
	public interface IPercentProgress {
		double Percent { get; }
	}
}

/*
 * Contract exposing an elapsed duration as a settable TimeSpan.
 */
using System;

namespace pelmeDex {
	public interface IElapsedTime {
		TimeSpan ElapsedTime { get; set; }
	}
}

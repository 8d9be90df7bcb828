/*
 * Numbered kinds of logged events, with values fixed explicitly from zero.
 */
namespace pelmeDex {
	public enum EventType {
		Pause            = 0,
		Resume           = 1,
		LowBattery       = 2,
		AudioRecording   = 3,
	}
}

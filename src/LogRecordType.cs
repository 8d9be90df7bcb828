/*
 * Numbered kinds of records in a dosimeter log, starting at one.
 */
namespace pelmeDex {
	public enum LogRecordType {
		Octave						= 1,
		ThirdOctave					= 2,
		VirtualDosimeterDetailV1    = 3,
		Detail						= 4,
		Event						= 5,
		Battery						= 6,
		VirtualDosimeterDetailV2	= 7,
	}
}

/*
 * Read-only noise measurement results for one record, which is also CSV serializable and carries a
 * settable elapsed time. Each value, such as TWA or Lmax, has a matching Has flag. The flag tells
 * callers whether the record supplies that measurement, since a plain double cannot mark absence.
 */
namespace pelmeDex {
	public interface IVirtualDosimeterRecord : ICSVSerializable, IElapsedTime {
		bool HasTWA				{ get; }
		bool HasDose			{ get; }
		bool HasLavg			{ get; }
		bool HasLeq				{ get; }
		bool HasExposure		{ get; }
		bool HasLmax			{ get; }
		bool HasLmin			{ get; }
		bool HasSEL				{ get; }
		bool HasProjectedTWA	{ get; }
		bool HasProjectedDose	{ get; }
		bool HasCMinusA			{ get; }
		bool HasLepd			{ get; }
		bool HasLex				{ get; }
		bool HasExposurePoints		{ get; }
		bool HasExposurePointsPerHour { get; }

		double TWA				{ get; }
		double Dose				{ get; }
		double Lavg				{ get; }
		double Leq				{ get; }
		double Exposure			{ get; }
		double Lmax				{ get; }
		double Lmin				{ get; }
		double SEL				{ get; }
		double ProjectedTWA		{ get; }
		double ProjectedDose	{ get; }
		double CMinusA			{ get; }
		double Lepd				{ get; }
		double Lex				{ get; }
		double ExposurePoints	{ get; }
		double ExposurePointsPerHour { get; }
	}
}

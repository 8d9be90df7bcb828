/*
 * Read-only text fields for a report header, including a logo file path.
 */
namespace pelmeDex {
	public interface IReportFields {
		string ReportTitle	{ get; }
		string Company		{ get; }
		string Location		{ get; }
		string Subject		{ get; }
		string Manager		{ get; }
		string Calibrator	{ get; }
		string Comments		{ get; }
		string LogoPath		{ get; }
	}
}

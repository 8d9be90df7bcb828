/*
 * Contract for types that write themselves to and read themselves from a CsvRecord.
 */
namespace pelmeDex {
	public interface ICSVSerializable {
		void Save(CsvRecord record);
		void Load(CsvRecord record);
	}
}

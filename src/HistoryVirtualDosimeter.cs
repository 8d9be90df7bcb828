/*
 * Stored result values for one virtual dosimeter in a run, serialized with System.Text.Json.
 * TimeSpan properties are ignored by the serializer and persisted through companion seconds
 * properties, so each duration round-trips as a double.
 */
using System;
using System.Text.Json.Serialization;

namespace pelmeDex;

public class HistoryVirtualDosimeter
{
	public VirtualDosimeter Settings { get; set; }

	/// <summary>
	/// MemberwiseClone is shallow, so the copy shares the same Settings object as the original.
	/// </summary>
	public HistoryVirtualDosimeter Copy()
	{
		return (HistoryVirtualDosimeter)MemberwiseClone();
	}

	/// <summary>
	/// Serialized through RuntimeSeconds. For example, a 90-minute runtime is stored as 5400.
	/// </summary>
	[JsonIgnore]
	public TimeSpan Runtime
	{
		get => TimeSpan.FromSeconds(RuntimeSeconds);
		set => RuntimeSeconds = value.TotalSeconds;
	}

	public double TWA { get; set; }
	public double Dose { get; set; }
	public double Lavg { get; set; }
	public double Leq { get; set; }
	public double Exposure { get; set; }
	public double Lmax { get; set; }
	public double Lmin { get; set; }
	public double Peak { get; set; }

	[JsonIgnore]
	public TimeSpan UpperLimit
	{
		get => TimeSpan.FromSeconds(UpperLimitSeconds);
		set => UpperLimitSeconds = value.TotalSeconds;
	}

	public double SEL { get; set; }
	public double ProjectedTWA { get; set; }
	public double ProjectedDose { get; set; }
	public double CMinusA { get; set; }
	public double LEPd { get; set; }
	public double LEx { get; set; }
	public double ExposurePoints { get; set; }
	public double ExposurePointsPerHour { get; set; }
	public int ContinuousUpperLimit { get; set; }

	/// <summary>
	/// There is no seconds counterpart, so this value is not persisted and is 0 after
	/// deserialization.
	/// </summary>
	[JsonIgnore]
	public int ProjectedCriterionTime { get; set; }
	public double RuntimeSeconds { get; set; }
	public double UpperLimitSeconds { get; set; }
}

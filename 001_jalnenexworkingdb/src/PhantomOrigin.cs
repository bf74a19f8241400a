using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Represents a visible phantom polyline that has no matching record in
	/// EntityPropertyIndex (or whose entity has been erased from AutoCAD).
	/// </summary>
	public sealed class PhantomOrigin
	{
		/// <summary>
		/// Identity is fixed at construction by init-only setters; build a new instance rather than
		/// mutating one.
		/// </summary>
		public Guid CircuitId { get; init; }
		public Guid OriginDrawingId { get; init; }

		/// <summary>AutoCAD handle of the polyline requiring repair.</summary>
		public string OriginEntityHandle { get; init; } = string.Empty;

		/// <summary>Circuit device tag, e.g. "EK-20".</summary>
		public string OriginLabel { get; init; } = string.Empty;

		/// <summary>Part number of the orphaned polyline, if available.</summary>
		public string OriginPartNo { get; init; } = string.Empty;

		/// <summary>Drawing display name (e.g. "DSN-NFPA-001.dwg").</summary>
		public string OriginDrawingName { get; init; } = string.Empty;

		/// <summary>True if the origin has been erased.</summary>
		public bool IsErased { get; init; }

		/// <summary>
		/// True if the polyline has no EntityPropertyIndex row at all.
		/// </summary>
		public bool IsMissing { get; init; }

		/// <summary>Live CircuitDevice count still attached to this origin (if any).</summary>
		public int LiveDeviceCount { get; init; }

		/// <summary>Display name of the origin.</summary>
		public string OriginDisplayName =>
			!string.IsNullOrWhiteSpace(OriginPartNo) && OriginPartNo != OriginLabel
				? $"\u2022 {OriginLabel} | {OriginPartNo}"
				: $"\u2022 {OriginLabel}";

		/// <summary>
		/// Only erasure is checked, so a row with both flags false still reads "Missing from
		/// index"; IsMissing never affects this text.
		/// </summary>
		public string StateText =>
			IsErased ? "Erased" : "Missing from index";
	}
}

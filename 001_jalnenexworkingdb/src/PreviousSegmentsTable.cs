using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Represents a PreviousSegmentsTable entity mapped to the PreviousSegmentsTable table.
	/// </summary>
	public class PreviousSegmentsTable
	{
		public Guid Id { get; set; }
		public Guid? CircuitDeviceId { get; set; }
		public Guid SegmentId { get; set; }
		/// <summary>
		/// Null is distinct from false here; treat a missing flag separately when filtering.
		/// </summary>
		public bool? IsVirtual { get; set; }
		public Guid? CircuitId { get; set; }
		/// <summary>
		/// Virtual so Entity Framework Core can substitute lazy-loading proxies for these
		/// navigations.
		/// </summary>
		virtual public SegmentTable SegmentTable { get; set; }
		virtual public CircuitDevice CircuitDevice { get; set; }
		/// <summary>The paired segment's handle (its start key).</summary>
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
		public string StartKey => SegmentTable?.Key;
		/// <summary>The paired segment's end key.</summary>
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
		public string EndKey => SegmentTable?.EndKey;
	}
}

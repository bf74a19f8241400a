using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Specification/reference documents associated with a project.
	/// </summary>
	public class ProjectCode
	{
		/// <summary>Primary key.</summary>
		public Guid ProjectCodeId { get; set; }

		/// <summary>Foreign key to <see cref="ProjectInfo"/>.</summary>
		public Guid? ProjectId { get; set; }

		/// <summary>Category (e.g. Fire Alarm, Emergency Voice, Structural, Electrical, Mechanical).</summary>
		public string Category { get; set; }

		/// <summary>Document identifier (e.g. NFPA 72-2022, NEC-2023, IBC-2024).</summary>
		public string Document { get; set; }

		/// <summary>Edition string (e.g. 2022, 2023).</summary>
		public string Edition { get; set; }

		/// <summary>True if this row was added automatically.</summary>
		public bool IsAutoAdded { get; set; }

		/// <summary>True if the user has explicitly deleted this row.</summary>
		public bool IsRemovedByUser { get; set; }

		/// <summary>Display sort order.</summary>
		public int SortOrder { get; set; }
	}
}

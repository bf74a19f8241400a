using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Project-level revision entry (Rev 1, Rev 2, ...).
	/// </summary>
	public class ProjectRevision
	{
		/// <summary>Primary key.</summary>
		public Guid ProjectRevisionId { get; set; }

		/// <summary>Foreign key to <see cref="ProjectInfo"/>.</summary>
		public Guid? ProjectId { get; set; }

		/// <summary>Short revision identifier (e.g. "REV 1", "REV 2").</summary>
		public string RevisionNumber { get; set; }

		/// <summary>Calendar date of the revision.</summary>
		public DateTime RevisionDate { get; set; }

		/// <summary>Short human-readable summary of what changed.</summary>
		public string Description { get; set; }

		/// <summary>Name of the person who issued the revision.</summary>
		public string IssuedBy { get; set; }

		/// <summary>Display sort order.</summary>
		public int SortOrder { get; set; }
	}
}

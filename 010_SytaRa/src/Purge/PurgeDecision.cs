using System;
using System.Collections.Generic;

namespace SytaRa.Purge
{
	/// <summary>
	/// Per-entity split carried from the purge dialog to the cancel handler:
	/// the entities to keep and the entities to restore instead of cancelling.
	/// A null set is treated as empty.
	/// </summary>
	public sealed class PurgeDecision
	{
		/// <summary>
		/// Null arguments become empty arrays, so Keep and Restore are never null for consumers.
		/// </summary>
		public PurgeDecision(
			IReadOnlyCollection<(Guid Uuid, string Name)>? keep,
			IReadOnlyCollection<(Guid Uuid, string Name)>? restore
		)
		{
			Keep = keep ?? Array.Empty<(Guid Uuid, string Name)>();
			Restore = restore ?? Array.Empty<(Guid Uuid, string Name)>();
		}

		/// <summary>Entities the user chose to keep, by uuid and display name.</summary>
		public IReadOnlyCollection<(Guid Uuid, string Name)> Keep { get; }

		/// <summary>Entities routed to the restore pass instead of cancellation.</summary>
		public IReadOnlyCollection<(Guid Uuid, string Name)> Restore { get; }
	}
}

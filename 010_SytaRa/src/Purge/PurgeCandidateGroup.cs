using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SytaRa.Purge
{
	/// <summary>
	/// One row of the purge dialog: a set of entities sharing a
	/// <see cref="DisplayName"/>, acted on together.
	/// </summary>
	public sealed class PurgeCandidateGroup : INotifyPropertyChanged
	{
		/// <summary>The display name every entity in this group shares.</summary>
		public string DisplayName { get; init; } = string.Empty;

		/// <summary>The common part number shown as the group's subtitle.</summary>
		public string PartNo { get; init; } = string.Empty;

		/// <summary>True when this group holds structural entities.</summary>
		public bool IsStructural { get; init; }

		/// <summary>True when this group's entities originate circuits.
		/// Settable after construction, unlike the init-only properties.</summary>
		public bool OriginatesCircuits { get; set; }

		/// <summary>True when the group is structural or originates circuits.</summary>
		public bool AnchorsCircuits => IsStructural || OriginatesCircuits;

		/// <summary>The (uuid, name) pairs this row covers.</summary>
		public List<(Guid Uuid, string Name)> Entities { get; } = [];

		/// <summary>Raw member count.</summary>
		public int Count => Entities.Count;

		/// <summary>How many erased or missing entities the row covers.</summary>
		public int MissingCount => Count;

		/// <summary>The count-aware name: "{N} {name}" when N &gt; 1, otherwise
		/// the DisplayName alone.</summary>
		public string CountedName => Count > 1 ? $"{Count} {DisplayName}" : DisplayName;

		/// <summary>How many live circuits still reference this group's subject.</summary>
		public int LiveCircuitCount { get; set; }

		/// <summary>How many live devices still reference this group's subject.</summary>
		public int LiveDeviceCount { get; set; }

		/// <summary>True when live devices still reference the subject.</summary>
		public bool AnchorsLiveDevices => LiveDeviceCount > 0;

		/// <summary>Dependents line for the tooltip.</summary>
		public string LiveDependentsNote =>
			$"{LiveDeviceCount} {(LiveDeviceCount == 1 ? "device" : "devices")} "
			+ $"and {LiveCircuitCount} {(LiveCircuitCount == 1 ? "circuit" : "circuits")}";

		/// <summary>The drawing this candidate came from.</summary>
		public Guid ActiveDrawingId { get; set; }

		/// <summary>Entities whose uuid matches <see cref="ActiveDrawingId"/>.</summary>
		public IEnumerable<(Guid Uuid, string Name)> RestorableEntities =>
			Entities.Where(e => e.Uuid == ActiveDrawingId);

		/// <summary>The restorable entities' count.</summary>
		public int RestorableCount => RestorableEntities.Count();

		/// <summary>True when at least one entity is restorable.</summary>
		public bool CanRestore => RestorableCount > 0;

		/// <summary>Why part or all of the row is not restorable; empty when
		/// every entity is restorable.</summary>
		public string RestoreNote
		{
			get
			{
				// With nothing restorable the wording follows Count: one entity gives the
				// singular, otherwise plural.
				if (RestorableCount == 0)
				{
					return Count == 1 ? "Restore not available for this entity" : "Restore not available for these entities";
				}
				// An empty note means every entity can be restored; HasRestoreNote is false in
				// exactly this case.
				if (RestorableCount >= Count)
				{
					return string.Empty;
				}

				// Partial case, for example 5 entities with 3 restorable reads "2 of the 5".
				return $"Restore not available for {Count - RestorableCount} of the {Count} — they will be permanently deleted";
			}
		}

		/// <summary>True when not every entity is restorable.</summary>
		public bool HasRestoreNote => RestorableCount < Count;

		/// <summary>True when the row holds the program's own leftover message blocks.</summary>
		public bool IsJalnenexGroup { get; init; }

		/// <summary>How many protected blocks of this group are kept, not purged.</summary>
		public int KeptProtectedCount { get; set; }

		/// <summary>
		/// New rows start as Delete, so every group is purged unless the user changes it.
		/// </summary>
		private PurgeAction action = PurgeAction.Delete;
		public PurgeAction Action
		{
			get => action;
			set
			{
				// The equality guard stops redundant change notifications and re-entrant loops
				// through the Purge and Restore setters.
				if (action == value)
				{
					return;
				}

				action = value;
				OnPropertyChanged(nameof(Action));
				// Purge and Restore derive from action, so both are re-raised on every change to
				// keep bound checkboxes in sync.
				OnPropertyChanged(nameof(Purge));
				OnPropertyChanged(nameof(Restore));
			}
		}

		public bool Purge
		{
			get => action == PurgeAction.Delete;
			set
			{
				// Clearing Purge only falls back to Keep when Delete was current; clearing it
				// while Restore is chosen leaves Restore intact.
				if (value)
				{
					Action = PurgeAction.Delete;
				}
				else if (action == PurgeAction.Delete)
				{
					Action = PurgeAction.Keep;
				}
			}
		}

		public bool Restore
		{
			get => action == PurgeAction.Restore;
			set
			{
				// Clearing Restore only falls back to Keep when Restore was current, so unchecking
				// never overrides a Delete choice.
				if (value)
				{
					Action = PurgeAction.Restore;
				}
				else if (action == PurgeAction.Restore)
				{
					Action = PurgeAction.Keep;
				}
			}
		}
		public event PropertyChangedEventHandler? PropertyChanged;
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

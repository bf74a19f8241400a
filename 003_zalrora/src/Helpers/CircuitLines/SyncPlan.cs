/*
 * Collects a sync's outcome: segment handles to erase, legs to route by segment id, in-place
 * reroutes, and sets of circuits and handles that were kept or skipped. Handle sets compare
 * case-insensitively and Guid sets by value.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// The result of planning one sync.

public sealed class SyncPlan
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<string> _eraseSegmentHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<Guid> _circuits = new HashSet<Guid>();

	/// <summary>
	/// A list rather than a set, so the same segment and leg can be queued twice.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<(Guid SegmentId, Leg Leg)> _legsToRoute = new List<(Guid, Leg)>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<Guid> _skippedLocked = new HashSet<Guid>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<string> _keptOverridden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<string> _rerouteInPlace = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<Guid> _inPlaceCircuits = new HashSet<Guid>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly HashSet<string> _keptByHand = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public HashSet<string> EraseSegmentHandles => _eraseSegmentHandles;

	public HashSet<Guid> Circuits => _circuits;

	public List<(Guid SegmentId, Leg Leg)> LegsToRoute => _legsToRoute;

	public HashSet<Guid> SkippedLocked => _skippedLocked;

	public HashSet<string> KeptOverridden => _keptOverridden;

	public HashSet<string> RerouteInPlace => _rerouteInPlace;

	public HashSet<Guid> InPlaceCircuits => _inPlaceCircuits;

	public HashSet<string> KeptByHand => _keptByHand;

	/// <summary>
	/// Only the erase, route and in-place reroute collections count here; a plan holding only
	/// skipped, kept or circuit entries is still empty.
	/// </summary>
	public bool IsEmpty
	{
		get
		{
			if (EraseSegmentHandles.Count == 0 && LegsToRoute.Count == 0)
			{
				return RerouteInPlace.Count == 0;
			}
			return false;
		}
	}
}

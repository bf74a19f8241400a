/*
 * Groups the polygons and segments a routing pass works against into four collections that callers
 * fill in place; the fields are readonly, so each collection instance stays fixed while its
 * contents change.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// The areas, devices and existing segments the router works against.

public sealed class RoutingScene
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<Polygon> _containment = new List<Polygon>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<Polygon> _keepOut = new List<Polygon>();

	/// <summary>
	/// Device keys use the default string comparer, so lookups here are case-sensitive, unlike the
	/// handle sets in SyncPlan.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly Dictionary<string, Polygon> _devices = new Dictionary<string, Polygon>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly List<ExistingSegment> _segments = new List<ExistingSegment>();

	public List<Polygon> Containment => _containment;

	public List<Polygon> KeepOut => _keepOut;

	public Dictionary<string, Polygon> Devices => _devices;

	public List<ExistingSegment> Segments => _segments;
}

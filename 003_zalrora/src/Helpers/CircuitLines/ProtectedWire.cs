/*
 * A mutable record tying a wire's handle to a segment id and a Leg; Handle starts as an empty
 * string and SegmentId as Guid.Empty until set.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// A wire segment identified by its handle, segment id and leg.

public sealed class ProtectedWire
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Guid _segmentId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Leg _leg;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _handle = string.Empty;

	public string Handle
	{
		get
		{
			return _handle;
		}
		set
		{
			_handle = value;
		}
	}

	public Guid SegmentId
	{
		get
		{
			return _segmentId;
		}
		set
		{
			_segmentId = value;
		}
	}

	public Leg Leg
	{
		get
		{
			return _leg;
		}
		set
		{
			_leg = value;
		}
	}
}

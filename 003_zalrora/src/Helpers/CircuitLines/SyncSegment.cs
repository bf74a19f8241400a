/*
 * A mutable record for a routed segment: its handle, segment id, the device names at its two ends
 * and four flags, all with unchecked setters.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// One routed segment, referenced by its handle.

public sealed class SyncSegment
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Guid _segmentId;

	/// <summary>
	/// Tagged, Locked, Filtered and Overridden all default to false.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _tagged;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _locked;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _filtered;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _overridden;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _handle = string.Empty;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _deviceA = string.Empty;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _deviceB = string.Empty;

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

	public string DeviceA
	{
		get
		{
			return _deviceA;
		}
		set
		{
			_deviceA = value;
		}
	}

	public string DeviceB
	{
		get
		{
			return _deviceB;
		}
		set
		{
			_deviceB = value;
		}
	}

	public bool Tagged
	{
		get
		{
			return _tagged;
		}
		set
		{
			_tagged = value;
		}
	}

	public bool Locked
	{
		get
		{
			return _locked;
		}
		set
		{
			_locked = value;
		}
	}

	public bool Filtered
	{
		get
		{
			return _filtered;
		}
		set
		{
			_filtered = value;
		}
	}

	public bool Overridden
	{
		get
		{
			return _overridden;
		}
		set
		{
			_overridden = value;
		}
	}

	/// <summary>
	/// Built fresh from DeviceA and DeviceB on every read, so it reflects the current end names;
	/// both names start as empty strings.
	/// </summary>
	public Leg Leg => new Leg(DeviceA, DeviceB);
}

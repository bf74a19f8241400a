/*
 * A mutable record for one device in a sync, carrying a device id and handle with a sequence
 * number, an origin flag and optional branch links; every property is a plain get/set with no
 * checks.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// One device of a circuit taking part in a sync, referenced by its handle.

public sealed class SyncMember
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Guid _circuitDeviceId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _masterSequence;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _isOrigin;

	/// <summary>
	/// BranchParent and BranchNo stay null unless set, and each is set independently of the other.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Guid? _branchParent;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int? _branchNo;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string _handle = string.Empty;

	public Guid CircuitDeviceId
	{
		get
		{
			return _circuitDeviceId;
		}
		set
		{
			_circuitDeviceId = value;
		}
	}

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

	public int MasterSequence
	{
		get
		{
			return _masterSequence;
		}
		set
		{
			_masterSequence = value;
		}
	}

	public bool IsOrigin
	{
		get
		{
			return _isOrigin;
		}
		set
		{
			_isOrigin = value;
		}
	}

	public Guid? BranchParent
	{
		get
		{
			return _branchParent;
		}
		set
		{
			_branchParent = value;
		}
	}

	public int? BranchNo
	{
		get
		{
			return _branchNo;
		}
		set
		{
			_branchNo = value;
		}
	}
}

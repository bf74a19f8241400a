/*
 * A mutable bag of settings for the router; every setter stores the value unchecked, and each new
 * instance starts from the defaults set on the fields.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// The router's tuning settings.

public sealed class RouterOptions
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private bool _shareRuns;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private DirectionSet _directions = DirectionSet.Orthogonal;

	/// <summary>
	/// Defaults: Clearance 1.0, SegmentSpacing 1.0 and BendPenalty 4.0, with Directions starting as
	/// DirectionSet.Orthogonal.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double _clearance = 1.0;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double _segmentSpacing = 1.0;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double _bendPenalty = 4.0;

	/// <summary>
	/// ShareCostFactor defaults to 0.5 while ShareRuns starts false; HeuristicWeight defaults to
	/// 1.5 and MaxExpansions to 20000.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double _shareCostFactor = 0.5;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double _heuristicWeight = 1.5;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int _maxExpansions = 20000;

	public DirectionSet Directions
	{
		get
		{
			return _directions;
		}
		set
		{
			_directions = value;
		}
	}

	public double Clearance
	{
		get
		{
			return _clearance;
		}
		set
		{
			_clearance = value;
		}
	}

	public double SegmentSpacing
	{
		get
		{
			return _segmentSpacing;
		}
		set
		{
			_segmentSpacing = value;
		}
	}

	public double BendPenalty
	{
		get
		{
			return _bendPenalty;
		}
		set
		{
			_bendPenalty = value;
		}
	}

	public bool ShareRuns
	{
		get
		{
			return _shareRuns;
		}
		set
		{
			_shareRuns = value;
		}
	}

	public double ShareCostFactor
	{
		get
		{
			return _shareCostFactor;
		}
		set
		{
			_shareCostFactor = value;
		}
	}

	public double HeuristicWeight
	{
		get
		{
			return _heuristicWeight;
		}
		set
		{
			_heuristicWeight = value;
		}
	}

	public int MaxExpansions
	{
		get
		{
			return _maxExpansions;
		}
		set
		{
			_maxExpansions = value;
		}
	}
}

/*
 * Decides which devices changed pose between a snapshot and now, and which devices a command
 * should check. CandidatesFor picks the names, and MovedDevices filters them through Moved, which
 * compares position against a tolerance and rotation modulo a full turn.
 */
namespace zalrora.Helpers.CircuitLines;

// Finds which of the circuit's devices were moved.

public static class SyncMove
{
	/// <summary>
	/// The comparison is strict: with a tolerance of 0.5, a shift of exactly 0.5 on both axes is
	/// not a move.
	/// </summary>
	public static bool Moved(double x0, double y0, double x1, double y1, double tolerance)
	{
		if (!(Math.Abs(x1 - x0) > tolerance))
		{
			return Math.Abs(y1 - y0) > tolerance;
		}
		return true;
	}

	public static bool Moved(DevicePose before, DevicePose now, double tolerance)
	{
		if (!Moved(before.X, before.Y, now.X, now.Y, tolerance))
		{
			// IEEERemainder folds the angle difference into [-π, π], so a turn of exactly 2π
			// counts as unchanged.
			return Math.Abs(Math.IEEERemainder(now.Rotation - before.Rotation, Math.PI * 2.0)) > 1E-09;
		}
		return true;
	}

	public static List<string> MovedDevices(IReadOnlyDictionary<string, DevicePose> snapshot, IReadOnlyDictionary<string, DevicePose> now, IEnumerable<string> candidates, double tolerance)
	{
		List<string> list = new List<string>();
		// Candidates are deduplicated ignoring case and kept in first-seen order; a name missing
		// from either dictionary is skipped rather than reported.
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (string candidate in candidates)
		{
			if (string.IsNullOrEmpty(candidate) || !seen.Add(candidate))
			{
				continue;
			}
			if (!snapshot.TryGetValue(candidate, out var before) || !now.TryGetValue(candidate, out var current))
			{
				continue;
			}
			if (Moved(before, current, tolerance))
			{
				list.Add(candidate);
			}
		}
		return list;
	}

	public static IReadOnlyCollection<string> CandidatesFor(string command, IEnumerable<string> modified, IEnumerable<string> allDevices)
	{
		bool isUndo = CircuitLinesSync.IsUndoCommand(command);
		IReadOnlyCollection<string> result;
		// Undo commands yield no candidates, transform commands check every device, and other
		// commands check only the modified ones.
		if (isUndo)
		{
			result = Array.Empty<string>();
		}
		else
		{
			bool isTransform = IsTransformCommand(command);
			result = (isTransform ? allDevices.ToList() : modified.ToList());
		}
		return result;
	}

	public static bool IsTransformCommand(string globalCommandName)
	{
		if (string.IsNullOrWhiteSpace(globalCommandName))
		{
			return false;
		}
		// Normalised before matching, so " _.abc " becomes "ABC".
		string text = globalCommandName.Trim().TrimStart('_', '.', '-').ToUpperInvariant();
		if (text.StartsWith(ar.ys(-2141182969), StringComparison.Ordinal))
		{
			return true;
		}
		return text == ar.ys(-2141182925)
			|| text == ar.ys(-2141182920)
			|| text == ar.ys(-2141182934)
			|| text == ar.ys(-2141183019)
			|| text == ar.ys(-2141183039)
			|| text == ar.ys(-2141183028)
			|| text == ar.ys(-2141182984)
			|| text == ar.ys(-2141182997)
			|| text == ar.ys(-2141183084)
			|| text == ar.ys(-2141183098)
			|| text == ar.ys(-2141183049)
			|| text == ar.ys(-2141183072)
			|| text == ar.ys(-2141183149)
			|| text == ar.ys(-2141183140);
	}
}

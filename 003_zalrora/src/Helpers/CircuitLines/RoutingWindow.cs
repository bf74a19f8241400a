/*
 * Sizes a search box around wire endpoints and checks whether a loaded box is big enough for a
 * wire.
 */
namespace zalrora.Helpers.CircuitLines;

// The bounded part of the sheet that routing runs against.

public static class RoutingWindow
{
	/// <summary>
	/// Takes the largest of 10·clearance, half the longer side and the floor clipped at zero; a
	/// 40×10 box with clearance 1 and floor 0 gives max(10, 20, 0) = 20.
	/// </summary>
	public static double Margin(BoxD legs, double clearance, double floor)
	{
		return Math.Max(Math.Max(clearance * 10.0, Math.Max(legs.Width, legs.Height) * 0.5), Math.Max(0.0, floor));
	}

	public static BoxD? For(IEnumerable<(double X, double Y)> endpoints, double clearance, double floor)
	{
		BoxD? around = BoxD.Around(endpoints);
		if (!around.HasValue)
		{
			return null;
		}
		BoxD value = around.Value;
		double margin = Margin(value, clearance, floor);
		return value.Expand(margin);
	}

	/// <summary>
	/// An infinite loaded box and a wire with no points both count as covered.
	/// </summary>
	public static bool Covers(BoxD loaded, IEnumerable<(double X, double Y)> wire, double clearance)
	{
		if (loaded.IsInfinite)
		{
			return true;
		}
		BoxD? around = BoxD.Around(wire);
		if (around.HasValue)
		{
			BoxD expanded = around.Value.Expand(2.0 * Math.Max(0.0, clearance));
			return loaded.Contains(expanded);
		}
		return true;
	}
}

/*
 * Immutable record types holding analysis data; each compares by value across its fields.
 */
using System.Collections.Generic;

internal static class Analysis
{
	/// <summary>
	/// Two keys are equal only when all five fields match exactly.
	/// </summary>
	internal readonly record struct SizeKey(int rows, int columns, int count, double width, double height);

	internal sealed record ConductorRating(int firstIndex, int firstCount, int secondIndex, int secondCount, double firstWidth, double secondWidth, int localCoreCount, int labelSlot);

	internal readonly record struct Section(double wireX, double minY, double maxY, double barY, int coreCount);

	/// <summary>
	/// Equality compares the list reference, not its contents.
	/// </summary>
	internal readonly record struct PointSeries(IReadOnlyList<(double y, double height)> entries);
}

/// <summary>
/// Holds one immutable record that bundles every setting for a layout run, including its layers,
/// bounds, exclusions and cost weights.
/// </summary>
internal static class LayoutModels2
{
	/// <summary>
	/// Bounds and Spacing are nullable and may be left unset, and records compare by value, not by
	/// reference.
	/// </summary>
	internal sealed record class LayoutOptions(System.Collections.Generic.List<string> Layers, System.Nullable<BlockExportHelper.BoundingBox> Bounds, System.Collections.Generic.List<string> Excluded, System.Nullable<double> Spacing, double Clearance, bool DryRun, bool AvoidLineCrossings, int MaxIterations, double OverlapWeight, double CrossingWeight, double MoveWeight);
}

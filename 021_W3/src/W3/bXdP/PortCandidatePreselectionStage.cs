// Data keys that W3/PortCandidatePreselectionStage.cs takes from the library's key registry.
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind b7t4.</summary>
    internal static readonly EdgeDataKey<LayoutPortCandidate> SX2j = new EdgeDataKey<LayoutPortCandidate>("bXdP.SX2j");
    /// <summary>The key behind h7tz.</summary>
    internal static readonly EdgeDataKey<LayoutPortCandidate> VX2w = new EdgeDataKey<LayoutPortCandidate>("bXdP.VX2w");
  }
}

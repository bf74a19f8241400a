// Data keys that W3/OverlapRemovalStage.cs takes from the library's key registry.
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind AffectedNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> EXgv = new NodeDataKey<bool>("bXdP.EXgv");
  }
}

// Data keys that W3/CompactDiskSubLayout.cs takes from the library's key registry.
using zaldaNia.Geometry;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind DisconnectedNodesKey.</summary>
    internal static readonly ValueDataKey<YList<Node>> xXd6 = new ValueDataKey<YList<Node>>("bXdP.xXd6");
  }
}

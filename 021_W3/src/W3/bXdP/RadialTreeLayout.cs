// Data keys that zaldaNia/Layout/Tree/RadialTreeLayout.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind InterleavedNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> TXXu = new NodeDataKey<bool>("bXdP.TXXu");
    /// <summary>The key behind SelectedRootDataKey.</summary>
    internal static readonly NodeDataKey<bool> zXXM = new NodeDataKey<bool>("bXdP.zXXM");
    /// <summary>The key behind ReversedEdgesDataKey.</summary>
    internal static readonly EdgeDataKey<bool> aXXe = new EdgeDataKey<bool>("bXdP.aXXe");
    /// <summary>The key behind OutEdgeComparisonDataKey.</summary>
    internal static readonly NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>> KXXR = new NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>>("bXdP.KXXR");
  }
}

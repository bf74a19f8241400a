// Data keys that zaldaNia/Layout/Radial/RadialLayout.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind OutEdgeComparisonDataKey.</summary>
    internal static readonly NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>> fX7r = new NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>>("bXdP.fX7r");
    /// <summary>The key behind CenterNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> PX78 = new NodeDataKey<bool>("bXdP.PX78");
    /// <summary>The key behind NodePlacementResultDataKey.</summary>
    internal static readonly NodeDataKey<zaldaNia.Layout.Radial.RadialLayout.NodePlacementResult> EX7O = new NodeDataKey<zaldaNia.Layout.Radial.RadialLayout.NodePlacementResult>("bXdP.EX7O");
    /// <summary>The key behind wWB7.</summary>
    internal static readonly NodeDataKey<zaldaNia.Layout.Graph.Node> VX7o = new NodeDataKey<zaldaNia.Layout.Graph.Node>("bXdP.VX7o");
    /// <summary>The key behind LayerIdDataKey.</summary>
    internal static readonly NodeDataKey<int> nX7P = new NodeDataKey<int>("bXdP.nX7P");
  }
}

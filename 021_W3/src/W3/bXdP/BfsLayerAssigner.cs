// Data keys that zaldaNia/Layout/Hierarchical/BfsLayerAssigner.cs takes from the library's key registry.
using YNodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind CoreNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> pXWT = new NodeDataKey<bool>("bXdP.pXWT");
  }
}

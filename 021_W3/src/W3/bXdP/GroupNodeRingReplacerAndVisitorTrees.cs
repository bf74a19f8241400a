// Data keys that W3/GroupNodeRingReplacerAndVisitorTrees.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind f2zq.</summary>
    internal static readonly EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>> xXgk = new EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>>("bXdP.xXgk");
    /// <summary>The key behind U2zk.</summary>
    internal static readonly EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>> JXgq = new EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>>("bXdP.JXgq");
    /// <summary>The key behind V2zh.</summary>
    internal static readonly EdgeDataKey<zaldaNia.Layout.Graph.Node> QXgt = new EdgeDataKey<zaldaNia.Layout.Graph.Node>("bXdP.QXgt");
  }
}

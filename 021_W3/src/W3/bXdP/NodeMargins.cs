// The node margin key, which LayoutKeys (NodeMarginDataKey) and NodeMarginSupport take from the library's key registry.
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodeMarginDataKey.</summary>
    internal static readonly NodeDataKey<InsetsD?> TXgL = new NodeDataKey<InsetsD?>("bXdP.TXgL");
  }
}

// More of the key registry for zaldaNia/Layout/Organic/OrganicLayout.cs: the key behind Kgev,
// typed by ConstraintNode, so it waits out of the build until the constraint types build.
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind Kgev.</summary>
    internal static readonly NodeDataKey<W3.ConstraintNode> TXgQ = new NodeDataKey<W3.ConstraintNode>("bXdP.TXgQ");
  }
}

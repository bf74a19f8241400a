// Data keys that zaldaNia/Layout/Partial/FillAreaLayout.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ComponentIdDataKey.</summary>
    internal static readonly NodeDataKey<object> iX7E = new NodeDataKey<object>("bXdP.iX7E");
    /// <summary>The key behind FixedNodeDataKey.</summary>
    internal static readonly NodeDataKey<bool> jX73 = new NodeDataKey<bool>("bXdP.jX73");
  }
}

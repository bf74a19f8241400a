// Data keys that W3/p2Sz.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind N2Dl.</summary>
    internal static readonly EdgeDataKey<p2Sz> rXgs = new EdgeDataKey<p2Sz>("bXdP.rXgs");
    /// <summary>The key behind o2Du.</summary>
    internal static readonly EdgeDataKey<p2Sz> vXg6 = new EdgeDataKey<p2Sz>("bXdP.vXg6");
  }
}

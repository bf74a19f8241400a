// Data keys that W3/UQy.cs takes from the library's key registry.
using HR6;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind zQN.</summary>
    internal static readonly EdgeDataKey<RGF> TX2K = new EdgeDataKey<RGF>("bXdP.TX2K");
    /// <summary>The key behind HQL.</summary>
    internal static readonly EdgeDataKey<RGF> nX2b = new EdgeDataKey<RGF>("bXdP.nX2b");
  }
}

// Data keys that W3/x2j1.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind H2j4.</summary>
    internal static readonly EdgeDataKey<bool> BXgC = new EdgeDataKey<bool>("bXdP.BXgC");
  }
}

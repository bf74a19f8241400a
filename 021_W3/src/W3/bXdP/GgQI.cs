// Data keys that W3/GgQI.cs takes from the library's key registry.
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind UgQZ.</summary>
    internal static readonly NodeDataKey<bool> EXga = new NodeDataKey<bool>("bXdP.EXga");
  }
}

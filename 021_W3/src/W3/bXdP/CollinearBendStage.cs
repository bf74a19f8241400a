// Data keys that W3/CollinearBendStage.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind AffectedEdgesDataKey.</summary>
    internal static readonly EdgeDataKey<bool> oX7n = new EdgeDataKey<bool>("bXdP.oX7n");
  }
}

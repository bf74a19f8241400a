// Data keys that W3/EdgeLabelCellDataProvider.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind MixedLabelDataKey.</summary>
    internal static readonly EdgeLabelDataKey<bool> SX7S = new EdgeLabelDataKey<bool>("bXdP.SX7S");
  }
}

// Data keys that W3/PathSearchEngine.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Diagnostics;
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind StatisticsKey.</summary>
    internal static readonly ValueDataKey<List<Tuple<Edge, int>>> uX7f = new ValueDataKey<List<Tuple<Edge, int>>>("bXdP.uX7f");
  }
}

// Data keys that W3/SubstructureAnalyzer.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind pXpt.</summary>
    internal static readonly NodeDataKey<object> bXdH = new NodeDataKey<object>("bXdP.bXdH");
    /// <summary>The key behind eXpc.</summary>
    internal static readonly NodeDataKey<bool> tXdn = new NodeDataKey<bool>("bXdP.tXdn");
    /// <summary>The key behind CXp9.</summary>
    internal static readonly EdgeDataKey<double?> EXdU = new EdgeDataKey<double?>("bXdP.EXdU");
  }
}

// Data keys that W3/PageRankCalculator.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind InitialRankDataKey.</summary>
    internal static readonly NodeDataKey<double> fXdj = new NodeDataKey<double>("bXdP.fXdj");
    /// <summary>The key behind NodeWeightDataKey.</summary>
    internal static readonly NodeDataKey<double> wXdJ = new NodeDataKey<double>("bXdP.wXdJ");
    /// <summary>The key behind EdgeWeightDataKey.</summary>
    internal static readonly EdgeDataKey<double> sXdD = new EdgeDataKey<double>("bXdP.sXdD");
    /// <summary>The key behind EdgeDirectednessDataKey.</summary>
    internal static readonly EdgeDataKey<double?> vXdS = new EdgeDataKey<double?>("bXdP.vXdS");
  }
}

// Data keys that W3/D7bn.cs takes from the library's key registry.
using System;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind B7aA.</summary>
    internal static readonly NodeDataKey<double> sX2Q = new NodeDataKey<double>("bXdP.sX2Q");
    /// <summary>The key behind X7aE.</summary>
    internal static readonly EdgeDataKey<bool> qX2S = new EdgeDataKey<bool>("bXdP.qX2S");
    /// <summary>The key behind L7a3.</summary>
    internal static readonly EdgeDataKey<double> qX2i = new EdgeDataKey<double>("bXdP.qX2i");
    /// <summary>The key behind A7aY.</summary>
    internal static readonly EdgeDataKey<double> mX2o = new EdgeDataKey<double>("bXdP.mX2o");
    /// <summary>The key behind t7a1.</summary>
    internal static readonly EdgeDataKey<double> yX2G = new EdgeDataKey<double>("bXdP.yX2G");
    /// <summary>The key behind i7al.</summary>
    internal static readonly EdgeDataKey<double> MX2r = new EdgeDataKey<double>("bXdP.MX2r");
    /// <summary>The key behind o7au.</summary>
    internal static readonly EdgeDataKey<double> vX2D = new EdgeDataKey<double>("bXdP.vX2D");
  }
}

// Data keys that W3/W3.CXla.cs takes from the library's key registry.
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind mXlq.</summary>
    internal static readonly NodeDataKey<double> xXWg = new NodeDataKey<double>("bXdP.xXWg");
  }
}

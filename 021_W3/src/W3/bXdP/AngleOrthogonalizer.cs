// Data keys that W3/AngleOrthogonalizer.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind MarkedEdgesKey.</summary>
    internal static readonly EdgeDataKey<bool> CXg0 = new EdgeDataKey<bool>("bXdP.CXg0");
    /// <summary>The key behind NodeInfoKey.</summary>
    internal static readonly NodeDataKey<int> MXgI = new NodeDataKey<int>("bXdP.MXgI");
  }
}

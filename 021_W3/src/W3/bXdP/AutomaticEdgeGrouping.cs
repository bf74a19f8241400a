// Data keys that W3/AutomaticEdgeGrouping.cs takes from the library's key registry.
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind FirstGroupDataKey.</summary>
    internal static readonly EdgeDataKey<object> vXWw = new EdgeDataKey<object>("bXdP.vXWw");
    /// <summary>The key behind SecondGroupDataKey.</summary>
    internal static readonly EdgeDataKey<object> JXWJ = new EdgeDataKey<object>("bXdP.JXWJ");
  }
}

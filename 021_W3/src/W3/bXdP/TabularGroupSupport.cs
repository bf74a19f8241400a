// Data keys that W3/TabularGroupSupport.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind DataKey.</summary>
    internal static readonly ValueDataKey<TabularGroupSupport> QX2n = new ValueDataKey<TabularGroupSupport>("bXdP.QX2n");
  }
}

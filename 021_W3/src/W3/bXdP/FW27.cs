// Data keys that W3/FW27.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind BW2Y.</summary>
    internal static readonly NodeDataKey<rWdy> cX7C = new NodeDataKey<rWdy>("bXdP.cX7C");
  }
}

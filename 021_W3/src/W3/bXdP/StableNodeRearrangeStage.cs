// Data keys that W3/StableNodeRearrangeStage.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind pgEt.</summary>
    internal static readonly NodeDataKey<bool> HXg3 = new NodeDataKey<bool>("bXdP.HXg3");
  }
}

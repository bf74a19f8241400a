// Data keys that W3/FixGroupContentStage.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind AffectedNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> aXWO = new NodeDataKey<bool>("bXdP.aXWO");
  }
}

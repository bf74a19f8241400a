// Data keys that W3/SymmetrySyncStep.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ContourEdgesKey.</summary>
    internal static readonly NodeDataKey<SymmetrySyncStep.ContourEdges> BXgB = new NodeDataKey<SymmetrySyncStep.ContourEdges>("bXdP.BXgB");
  }
}

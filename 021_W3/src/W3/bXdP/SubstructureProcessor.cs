// Data keys that W3/SubstructureProcessor.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind P2tm.</summary>
    internal static readonly EdgeDataKey<bool> eXgh = new EdgeDataKey<bool>("bXdP.eXgh");
  }
}

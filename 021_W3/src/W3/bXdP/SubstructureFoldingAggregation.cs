// Data keys that W3/SubstructureFoldingAggregation.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using static zaldaNia.Utils.Mappers;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind lXpO.</summary>
    internal static readonly NodeDataKey<bool> qXdv = new NodeDataKey<bool>("bXdP.qXdv");
  }
}

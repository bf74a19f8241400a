// Data keys that zaldaNia/Layout/Hierarchical/ConstraintIncrementalLayerAssigner.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind OriginalEdgeDataKey.</summary>
    internal static readonly EdgeDataKey<Edge> yXWb = new EdgeDataKey<Edge>("bXdP.yXWb");
    /// <summary>The key behind AdditionalEdgeWeightDataKey.</summary>
    internal static readonly EdgeDataKey<double> mXWK = new EdgeDataKey<double>("bXdP.mXWK");
  }
}

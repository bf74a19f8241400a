// Data keys that zaldaNia/Layout/SeriesParallel/SeriesParallelLayout.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<SeriesParallelLayoutEdgeDescriptor> zX74 = new EdgeDataKey<SeriesParallelLayoutEdgeDescriptor>("bXdP.zX74");
    /// <summary>The key behind OutEdgeComparisonDataKey.</summary>
    internal static readonly NodeDataKey<Comparison<Edge>> pX7z = new NodeDataKey<Comparison<Edge>>("bXdP.pX7z");
    /// <summary>The key behind PortAssignerDataKey.</summary>
    internal static readonly NodeDataKey<ISeriesParallelLayoutPortAssigner> bXXd = new NodeDataKey<ISeriesParallelLayoutPortAssigner>("bXdP.bXXd");
  }
}

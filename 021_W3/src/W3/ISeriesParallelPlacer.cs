// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.SeriesParallel;

  internal partial interface ISeriesParallelPlacer
  {
    SeriesParallelShape HNG5(Node node, SeriesParallelLayoutContext direction);
  }
}

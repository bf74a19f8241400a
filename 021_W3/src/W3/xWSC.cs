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
  using zaldaNia.Layout.Router;
  using System.Runtime.CompilerServices;
  using System.Linq;

  internal partial interface xWSC
  {
    /// <summary>
    /// The sole member returns nothing, so an implementation acts only through its arguments, such
    /// as the intervals list or the search context, or through its own state.
    /// </summary>
    void VNiA(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell cell, zaldaNia.Layout.Router.OrthogonalInterval interval, System.Collections.Generic.IList<zaldaNia.Layout.Router.OrthogonalInterval> intervals, zaldaNia.Layout.Router.PathSearchContext context);
  }
}

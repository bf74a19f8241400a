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
  using zaldaNia.Layout.Labeling;
  using zaldaNia.Layout.Partial;
  using zaldaNia.Layout.Router;
  using PartialRoutingStyle = zaldaNia.Layout.Partial.RoutingStyle;
  using RouterRoutingStyle = zaldaNia.Layout.Router.RoutingStyle;

  internal abstract partial class hWBH
  {
    protected abstract s27M zNii(LayoutGraph graph, EWzB configuration);
  }
}

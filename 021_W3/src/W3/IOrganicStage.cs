// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using OBNOTO;
  using System;
  using zaldaNia.Algorithms;
  using zaldaNia.Layout.Circular;
  using zaldaNia.Layout.Organic;

  internal partial interface IOrganicStage
  {
    void Apply(OrganicLayoutContext context, OrganicLayoutState state);
  }
}

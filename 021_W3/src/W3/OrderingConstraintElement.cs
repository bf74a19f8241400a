// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  /// <summary>An element of an ordering constraint store, standing for one graph item.</summary>
  internal partial class OrderingConstraintElement
  {
    private readonly OrderingConstraintStore<OrderingConstraintElement> store;

    public OrderingConstraintElement(OrderingConstraintStore<OrderingConstraintElement> store)
    {
      this.store = store;
    }

    /// <summary>The store this element belongs to.</summary>
    public OrderingConstraintStore<OrderingConstraintElement> G7wG() => store;

    /// <summary>Whether the element takes part in a constraint.</summary>
    public bool H7wi() => store.V7E3(this);

    /// <summary>The constraints whose first element is this one.</summary>
    public IEnumerable<OrderingConstraint> Y7ww => store.c7EN(this);
  }
}

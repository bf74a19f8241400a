// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  /// <summary>The ordering constraints (layer or sequence) between items.</summary>
  internal partial class OrderingConstraintStore<T> : ConstraintStore<T, OrderingConstraint>
  {
    /// <summary>A copy holding the same constraints.</summary>
    public OrderingConstraintStore<T> B7wH()
    {
      var copy = new OrderingConstraintStore<T>();
      s7Ee(copy, item => item);
      return copy;
    }

    /// <summary>
    /// Gives each of the items an element of a new store that holds the constraints among them;
    /// the returned map leads from an item to its element.
    /// </summary>
    public IMapper<T, OrderingConstraintElement> G7wU(IEnumerable<T> items)
    {
      var store = new OrderingConstraintStore<OrderingConstraintElement>();
      return S7Ex(items, () => new OrderingConstraintElement(store), store);
    }

    /// <summary>
    /// Copies the constraints into a new store of new elements; <paramref name="mapped"/> is told
    /// each item together with its new element.
    /// </summary>
    public OrderingConstraintStore<OrderingConstraintElement> v7wn(Action<T, OrderingConstraintElement> mapped)
    {
      var store = new OrderingConstraintStore<OrderingConstraintElement>();
      s7Ee(store, item =>
      {
        var element = new OrderingConstraintElement(store);
        mapped(item, element);
        return element;
      });
      return store;
    }

    /// <summary>Whether any constraint is stored.</summary>
    public bool y7Ey() => !C7Eb();
  }
}

using System;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Combines several LayoutData instances and applies each of them.
  /// </summary>
  /// <seealso cref="LayoutData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>
  public sealed class CompositeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Create a new instance and initialize it with the items from the array.
    /// </summary>
    public CompositeLayoutData([NotNull] params LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>[] items)
    {
      // The params array itself is null only when null is passed explicitly; calling with no
      // arguments gives an empty array.
      if (items == null)
      {
        throw new ArgumentNullException("items");
      }

      // Copies the array, so later changes to the caller's array do not affect this instance.
      this.items = new List<LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>>(items);
    }

    private ICollection<LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>> items;
    [NotNull]
    public ICollection<LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>> Items
    {
      // Setting Items to null is allowed; the getter then supplies a fresh empty list.
      get { return items ?? (items = new List<LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>>()); }
      set { items = value; }
    }

    internal override void Apply(GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Reads the field, not the property, so a null Items setting applies nothing instead of
      // allocating a list.
      if (items != null)
      {
        foreach (var item in items)
        {
          // Items apply in collection order, so for the same key a later item can override an
          // earlier one.
          item.Apply(layoutDataGraph);
        }
      }
    }
  }
}

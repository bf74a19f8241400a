/*
 * Holds the per-node inputs for the component layout: which components are affected, component
 * ids, node margins, node types and a layout algorithm per component. Each property creates an
 * empty collection or mapping the first time it is read, so callers can fill it in place. Apply
 * then passes each backing field to LoadData under its ComponentLayout or LayoutKeys data key.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Provides LayoutData instances for the <see cref="ComponentLayout"/> algorithm.
  /// </summary>
  /// <seealso cref="LayoutData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>
  public sealed class ComponentLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Stays null until its property is read or set. Apply reads this field directly, so a property
    /// that was never touched is passed to LoadData as null, not as an empty collection.
    /// </summary>
    private ItemCollection<TNode> affectedComponents;
    [NotNull]
    public ItemCollection<TNode> AffectedComponents
    {
      get { return affectedComponents ?? (affectedComponents = new ItemCollection<TNode>()); }
      set { affectedComponents = value; }
    }

    private ItemMapping<TNode, IComparable> componentIds;
    [NotNull]
    public ItemMapping<TNode, IComparable> ComponentIds
    {
      // Setting a property to null is accepted, and the next read replaces it with a new empty
      // mapping, which keeps the NotNull promise of the getter.
      get { return componentIds ?? (componentIds = new ItemMapping<TNode, IComparable>(null)); }
      set { componentIds = value; }
    }

    private ItemMapping<TNode, InsetsD?> nodeMargins;
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(null)); }
      set { nodeMargins = value; }
    }

    private ItemMapping<TNode, object> nodeTypes;
    [NotNull]
    public ItemMapping<TNode, object> NodeTypes
    {
      get { return nodeTypes ?? (nodeTypes = new ItemMapping<TNode, object>(null)); }
      set { nodeTypes = value; }
    }

    private ItemMapping<TNode, ILayoutAlgorithm> componentLayouts;
    [NotNull]
    public ItemMapping<TNode, ILayoutAlgorithm> ComponentLayouts
    {
      get { return componentLayouts ?? (componentLayouts = new ItemMapping<TNode, ILayoutAlgorithm>(null)); }
      set { componentLayouts = value; }
    }

    /// <summary>
    /// Each call passes the backing field rather than the property, so Apply never creates the lazy
    /// defaults itself.
    /// </summary>
    internal override void Apply(GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, ComponentLayout.AffectedComponentsDataKey, affectedComponents);
      LoadData(layoutDataGraph, ComponentLayout.ComponentIdDataKey, componentIds);
      LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypes);
      LoadData(layoutDataGraph, ComponentLayout.ComponentLayoutDataKey, componentLayouts);
    }
  }
}

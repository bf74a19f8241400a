using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Grouping
{
  /// <summary>
  /// The data provider tailored for the dedicated settings of <c>RadialGroupLayout</c>.
  /// </summary>
  public sealed class RadialGroupLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    private ItemMapping<TNode, InsetsD?> nodeMargins;
    private ItemCollection<TNode> collapsedSubtreeRoots;
    private ItemMapping<TNode, double> parentOverlapRatios;
    private ItemMapping<TEdge, EdgeBundleDescriptor> edgeBundleDescriptors;
    private Comparison<TNode> childNodeComparison;
    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;

    ///<summary>
    /// Specifies a mapping from the given nodes to their corresponding margins.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get
      {
        // Created on first read with a null default, so nodes without an entry have no margin.
        return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(default(InsetsD?)));
      }
      set
      {
        nodeMargins = value;
      }
    }

    /// <summary>
    /// Specifies a set of nodes which are final roots of a collapsed sub tree.
    /// </summary>
    [NotNull]
    public ItemCollection<TNode> CollapsedSubtreeRoots
    {
      get
      {
        // Created on first read, so callers can add nodes without assigning a collection first.
        return collapsedSubtreeRoots ?? (collapsedSubtreeRoots = new ItemCollection<TNode>());
      }
      set
      {
        collapsedSubtreeRoots = value;
      }
    }

    /// <summary>
    /// Specifies mappings from nodes to parent overlap ratios.
    /// </summary>
    /// <remarks>
    /// Nodes without a mapped value use a ratio of 0.2.
    /// </remarks>
    [NotNull]
    public ItemMapping<TNode, double> ParentOverlapRatios
    {
      get
      {
        if (parentOverlapRatios == null)
        {
          // The mapping is built with 0 and then given a default of 0.2, so
          // nodes without an entry get 0.2 rather than 0.
          var mapping = new ItemMapping<TNode, double>(0d);
          mapping.DefaultValue = 0.2;
          parentOverlapRatios = mapping;
        }
        return parentOverlapRatios;
      }
      set
      {
        // Setting a mapping gives it the default 0.2, so the 0.2 fallback for unmapped nodes
        // matches the one applied by the lazy getter.
        value.DefaultValue = 0.2;
        parentOverlapRatios = value;
      }
    }

    /// <summary>
    /// Specifies a mapping for edges to obtain which belong to a bundle.
    /// </summary>
    /// <remarks>
    /// Untouched edges, or those that are mapped to <c>null</c> are not considered
    /// to be part of a bundle.
    /// </remarks>
    [NotNull]
    public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors
    {
      get
      {
        // Created on first read with a null default, which leaves unmapped edges outside any
        // bundle.
        return edgeBundleDescriptors ?? (edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null));
      }
      set
      {
        edgeBundleDescriptors = value;
      }
    }

    /// <summary>
    /// Gets or sets the comparison that determines the sorting
    /// of child nodes of a given node.
    /// </summary>
    /// <remarks>
    /// If no comparison is specified, nothing is stored for the layout.
    /// </remarks>
    [CanBeNull]
    public Comparison<TNode> ChildNodeComparison
    {
      get
      {
        return childNodeComparison;
      }
      set
      {
        childNodeComparison = value;
      }
    }

    /// <summary>
    /// Gets or sets the port data of the involved nodes and edges.
    /// </summary>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      get { return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { ports = value; }
    }

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Stores read the backing fields rather than the getters, so a mapping that was never
      // accessed is passed as null and the lazy defaults are never created here.
      LoadData<InsetsD?>(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData(layoutDataGraph, RadialGroupLayout.CollapsedSubtreeRootsDataKey, collapsedSubtreeRoots);
      LoadData<double>(layoutDataGraph, RadialGroupLayout.ParentOverlapRatioDataKey, parentOverlapRatios);
      LoadData<EdgeBundleDescriptor>(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, edgeBundleDescriptors);
      // Ports that were never accessed or assigned are skipped by the null check, so no port data
      // is stored for them.
      ports?.Apply(layoutDataGraph);
      // The comparison is stored only when one is set. With no comparison, no key is written, so
      // the layout gets no child ordering from this data.
      var comparison = ChildNodeComparison;
      if (comparison != null)
      {
        LoadNodeLocaltoOrig(layoutDataGraph, RadialGroupLayout.GroupNodeComparer, comparison);
      }
    }
  }
}

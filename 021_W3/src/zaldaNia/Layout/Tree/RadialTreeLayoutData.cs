/*
 * Collects per-item settings for a radial tree layout and hands them to a layout graph in one
 * pass. Each property creates an empty collection or mapping the first time it is read, so callers
 * can fill it without checking for null. Apply then registers each backing field under its own
 * data key. The child order is first turned into out-edge comparisons for that graph, and the port
 * data applies itself.
 */
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.PortLabeling;
using zaldaNia.Layout.Tree;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Represents a <see cref="ILayoutData"/> instance that holds several
  /// data providers for RadialTreeLayout related properties.
  /// </summary>
  /// <typeparam name="TNode">The type of the nodes</typeparam>
  /// <typeparam name="TEdge">The type of the edges</typeparam>
  /// <typeparam name="TNodeLabel">The type of the node labels</typeparam>
  /// <typeparam name="TEdgeLabel">The type of the edge labels</typeparam>
  public sealed class RadialTreeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class {
    private ItemCollection<TNode> interleavedNodes;

    [NotNull]
    public ItemCollection<TNode> InterleavedNodes {
      // The empty collection is created only on the first read and then kept, so later reads
      // return the same instance that callers have filled.
      get { return interleavedNodes ?? (interleavedNodes = new ItemCollection<TNode>()); } 
      // Assigning null is allowed. The next read then creates a fresh empty collection in its
      // place.
      set { interleavedNodes = value; }
    }

    private ItemMapping<TNode, InsetsD?> nodeMargins;

    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins {
      // The default value is a nullable InsetsD with no value, so a node that has no entry maps to
      // null rather than to zero insets.
      get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(new InsetsD?())); }
      set { nodeMargins = value; }
    }

    private ItemCollection<TNode> treeRoot;

    [NotNull]
    public ItemCollection<TNode> TreeRoot {
      get { return treeRoot ?? (treeRoot = new ItemCollection<TNode>()); }
      set { treeRoot = value; }
    }

    private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> edgeLabelPreferredPlacements;

    [NotNull]
    public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements {
      // Labels that have no entry map to null, meaning no preferred placement is supplied for
      // them.
      get { return edgeLabelPreferredPlacements ?? (edgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null)); }
      set { edgeLabelPreferredPlacements = value; }
    }

    private ChildOrderData<TNode, TEdge> childOrder;

    [NotNull]
    public ChildOrderData<TNode, TEdge>  ChildOrder {
      get { return childOrder ?? (childOrder = new ChildOrderData<TNode, TEdge>()); }
      set { childOrder = value; }
    }

    private ItemMapping<TNode, object> nodeTypes;

    [NotNull]
    public ItemMapping<TNode, object> NodeTypes {
      get { return nodeTypes ?? (nodeTypes = new ItemMapping<TNode, object>(null)); }
      set { nodeTypes = value; }
    }

    private ItemCollection<TEdge> nonTreeEdges;

    [NotNull]
    public ItemCollection<TEdge> NonTreeEdges {
      get { return nonTreeEdges ?? (nonTreeEdges = new ItemCollection<TEdge>()); } 
      set { nonTreeEdges = value; }
    }

    private ItemMapping<TEdge, EdgeBundleDescriptor> edgeBundleDescriptors;

    [NotNull]
    public ItemMapping<TEdge, EdgeBundleDescriptor>  EdgeBundleDescriptors {
      get { return edgeBundleDescriptors ?? (edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null)); }
      set { edgeBundleDescriptors = value; }
    }

    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>  ports;

    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>  Ports {
      get { return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { ports = value; }
    }

    /// <summary>
    /// Apply reads the backing fields and not the properties, so applying never creates empty
    /// collections. A setting that was never read or assigned is passed on as null.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph) {
      LoadData(layoutDataGraph, RadialTreeLayout.InterleavedNodesDataKey, interleavedNodes);
      LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData(layoutDataGraph, RadialTreeLayout.SelectedRootDataKey, treeRoot);
      LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, edgeLabelPreferredPlacements);
      // The comparisons depend on the given layout graph, so they are built here at apply time,
      // and only when a child order was set up.
      if (childOrder != null) {
        LoadDataEdgeLocaltoOrig(layoutDataGraph, RadialTreeLayout.OutEdgeComparisonDataKey, childOrder.GetOutEdgeComparisons(layoutDataGraph));
      }
      LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypes);
      LoadData(layoutDataGraph, TreeReductionStage.NonTreeEdgesDataKey, nonTreeEdges);
      LoadData(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, edgeBundleDescriptors);
      // Ports load their own data keys. Apply skips this step when the port data was never read or
      // assigned.
      ports?.Apply(layoutDataGraph);
    }
  }
}

using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using W3;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Circular
{
  /// <summary>
  /// Used for the layout to define layout information on a per node/edge context.
  /// A registered <see cref="P:zaldaNia.Layout.Circular.CircularLayoutData`4.ExteriorEdges" /> collection will modify the routing slightly, for instance.
  /// </summary>
  /// <typeparam name="TNode">
  /// The type of the objects which this data refers to.
  /// </typeparam>
  /// <typeparam name="TEdge">
  /// The type of the objects which this data refers to.
  /// </typeparam>
  /// <typeparam name="TNodeLabel">
  /// The type of the objects which this data refers to.
  /// </typeparam>
  /// <typeparam name="TEdgeLabel">
  /// The type of the objects which this data refers to.
  /// </typeparam>
  /// <seealso cref="T:zaldaNia.Layout.Circular.CircularLayout" />
  public sealed class CircularLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {
    private readonly IMapper<TNode, int?> _circleIdsResult = new DictionaryMapper<TNode, int?>(default(int?));
    private ItemMapping<TNode, object> _partitions;
    private ItemMapping<TNode, InsetsD?> _nodeMargins;
    private Comparison<TNode> _nodeComparison;
    private ItemMapping<TNode, object> _nodeTypes;
    private ItemMapping<TEdge, EdgeBundleDescriptor> _edgeBundleDescriptors;
    private ItemCollection<TEdge> _exteriorEdges;
    private ItemMapping<TEdge, double> _edgeDirectedness;
    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> _ports;

    /// <summary>
    /// The resulting id of the circle for each node in a <see cref="T:zaldaNia.Layout.Circular.CircularLayout">CircularLayout</see> layout.
    /// Nodes with the same id are located on the same circle.
    /// </summary>
    [NotNull]
    public IMapper<TNode, int?> CircleIdsResult
    {
      get
      {
        return _circleIdsResult;
      }
    }

    /// <summary>
    /// Can be used to fix the circle ids of single nodes or sets of nodes, i.e., to provide a certain
    /// partitioning of the graph. 
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, object> Partitions
    {
      get
      {
        // Lazily creates a mapping whose default is null, so unmapped nodes carry no partition.
        return _partitions ?? (_partitions = new ItemMapping<TNode, object>(null));
      }

      set
      {
        _partitions = value;
      }
    }

    /// <summary>
    /// Can be used to set margins for the nodes.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get
      {
        return _nodeMargins ?? (_nodeMargins = new ItemMapping<TNode, InsetsD?>(default(InsetsD?)));
      }

      set
      {
        _nodeMargins = value;
      }
    }

    /// <summary>
    /// Can be used to fix the order of the nodes on the circle(s), e.g., alphabetical.
    /// </summary>
    [CanBeNull]
    public Comparison<TNode> NodeComparison
    {
      get
      {
        return _nodeComparison;
      }

      set
      {
        _nodeComparison = value;
      }
    }

    /// <summary>
    /// Can be used to assign node types to nodes.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, object> NodeTypes
    {
      get
      {
        return _nodeTypes ?? (_nodeTypes = new ItemMapping<TNode, object>(null));
      }

      set
      {
        _nodeTypes = value;
      }
    }

    /// <summary>
    /// Can be used to explicitly specify
    /// bundled edges and to provide an <see cref="T:zaldaNia.Layout.EdgeBundleDescriptor" />.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors
    {
      get
      {
        return _edgeBundleDescriptors ?? (_edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null));
      }

      set
      {
        _edgeBundleDescriptors = value;
      }
    }

    /// <summary>
    /// Specifies which edges should be considered to be <em>exterior</em>. The special routing style
    /// <see cref="F:zaldaNia.Layout.Circular.OnCircleRoutingStyle.RouteExterior" activated="false">Exterior</see> is applied for edges which are registered here.
    /// </summary>
    /// <seealso cref="F:zaldaNia.Layout.Circular.OnCircleRoutingStyle.RouteExterior" />
    [NotNull]
    public ItemCollection<TEdge> ExteriorEdges
    {
      get
      {
        return _exteriorEdges ?? (_exteriorEdges = new ItemCollection<TEdge>());
      }

      set
      {
        _exteriorEdges = value;
      }
    }

    /// <summary>
    /// Can be used to specify directed edges.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, double> EdgeDirectedness
    {
      get
      {
        // Unmapped edges default to 0.0 directedness.
        return _edgeDirectedness ?? (_edgeDirectedness = new ItemMapping<TEdge, double>(0.0));
      }

      set
      {
        _edgeDirectedness = value;
      }
    }

    /// <summary>
    /// Provides access to port-related data.
    /// </summary>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      get
      {
        return _ports ?? (_ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
      }

      set
      {
        _ports = value;
      }
    }

    /// <summary>
    /// Writes the LayoutData to the given data provider instance by adding all non-null
    /// IDataMappings to the provider.
    /// </summary>
    /// <param name="dataHolder"> The provider where the layout data shall be written. </param>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> dataHolder)
    {
      ((DictionaryMapper<TNode, int?>) CircleIdsResult).Clear();
      // The result mapper is cleared just above and then registered as a result, so each run
      // refills it from scratch and entries from an earlier layout never linger.
      LoadData<int?>(dataHolder, CircularLayout.CircleIdResultDataKey, CircleIdsResult);
      // Private fields are passed instead of the properties so that mappings never touched stay
      // null and are not registered, whereas reading a property would create an empty mapping.
      LoadData<object>(dataHolder, CircularLayout.PartitionDataKey, _partitions);
      LoadData<InsetsD?>(dataHolder, LayoutKeys.NodeMarginDataKey, _nodeMargins);
      LoadData<object>(dataHolder, LayoutKeys.NodeTypeDataKey, _nodeTypes);
      LoadData<EdgeBundleDescriptor>(dataHolder, EdgeBundling.EdgeBundleDescriptorDataKey, _edgeBundleDescriptors);
      // NodeComparison has no lazy default, so a null comparison reaches the provider unchanged.
      LoadNodeLocaltoOrig(dataHolder, CircularLayout.NodeComparisonDataKey, NodeComparison);
      LoadData(dataHolder, CircularLayout.ExteriorEdgesDataKey, _exteriorEdges);
      // The provider expects nullable values, so each double is widened to double? here; unset
      // edges keep the default of 0.0.
      LoadData<double, double?>(dataHolder, LayoutKeys.EdgeDirectednessDataKey, _edgeDirectedness, (double dir) => dir);
      // Port data is applied only when Ports was read or assigned, since the getter creates it
      // lazily.
      if (_ports != null)
      {
        _ports.Apply(dataHolder);
      }
    }
  }
}

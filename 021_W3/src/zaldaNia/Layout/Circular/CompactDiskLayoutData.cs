using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Circular
{
  /// <summary>
  /// Additional layout data for <see cref="CompactDiskLayout"/>.
  /// </summary>
  public sealed class CompactDiskLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Get or set the node margins used during layout calculation.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      // Created on first read with a null default margin, so the getter never returns null;
      // assigning null makes the next read create a fresh mapping.
      get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(default(InsetsD?))); }
      set { nodeMargins = value; }
    }

    /// <summary>
    /// Get or sets the node types for each node used during layout calculation.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, object> NodeTypes
    {
      // Created lazily with a null default type, so reading never yields null.
      get { return nodeTypes ?? (nodeTypes = new ItemMapping<TNode, object>(null)); }
      set { nodeTypes = value; }
    }

    /// <summary>
    /// Gets or sets the port identifications and constraints.
    /// </summary>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      // Lazily created like the other mappings; setting null discards any port data already
      // configured.
      get { return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { ports = value; }
    }

    /// <summary>
    /// Reads the backing fields rather than the properties, so mappings never touched are passed as
    /// null and ports are skipped instead of being created here.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData<InsetsD?>(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData<object>(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypes);
      ports?.Apply(layoutDataGraph);
    }

    public CompactDiskLayoutData()
    {
    }

    ItemMapping<TNode, InsetsD?> nodeMargins;
    ItemMapping<TNode, object> nodeTypes;
    BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;
  }
}

using zaldaNia.Algorithms;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// <see cref="LayoutData{TNode, TEdge, TNodeLabel, TEdgeLabel}"/> implementation that allows configuring the behavior of the
  /// <see cref="BundledEdgeRouter"/>.
  /// </summary>
  public sealed class BundledEdgeRouterData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class
                                                       where TEdge : class
                                                       where TNodeLabel : class
                                                       where TEdgeLabel : class
  {
    private ItemMapping<TEdge, EdgeBundleDescriptor> edgeBundleDescriptors;

    /// <summary>
    /// Gets or sets the mapping associating <see cref="EdgeBundleDescriptor"/> instances
    /// with the corresponding edges.
    /// </summary>
    /// <remarks>
    /// The mapping is created on first access if none has been set.
    /// </remarks>
    [NotNull]
    public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors
    {
      get
      {
        // Lazily creates and stores the mapping on first read, so later reads return the same
        // instance that callers have filled in.
        return edgeBundleDescriptors ?? (edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null));
      }
      set
      {
        // Setting null is allowed; the next read then creates a new, empty mapping.
        edgeBundleDescriptors = value;
      }
    }

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Passes the field, not the property, so an unset mapping stays null and reading here never
      // creates one. The key is optional, so edges with no descriptor are still laid out.
      LoadData<EdgeBundleDescriptor>(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, edgeBundleDescriptors);
    }
  }
}

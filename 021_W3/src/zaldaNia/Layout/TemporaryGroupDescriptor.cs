using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// describes a group node's padding and margins, a minimum size, and has a <see cref="RecursiveGroupLayoutAlgorithm"/>.
  /// </summary>
  public sealed class TemporaryGroupDescriptor
  {
    [CanBeNull]
    private ILayoutAlgorithm recursiveGroupLayoutAlgorithm;

    [CanBeNull]
    private TemporaryGroupDescriptor parent;

    private InsetsD padding = InsetsD.Empty;
    private SizeD minimumSize = SizeD.Empty;
    private InsetsD margins = InsetsD.Empty;

    /// <summary>
    /// Empty until the layout sets it through the internal setter.
    /// </summary>
    private RectD _computedBounds = RectD.Empty;

    /// <summary>
    /// The recursive layout to apply to the group node's child graph or null.
    /// </summary>
    [CanBeNull]
    public ILayoutAlgorithm RecursiveGroupLayoutAlgorithm
    {
      get
      {
        return this.recursiveGroupLayoutAlgorithm;
      }
      set
      {
        this.recursiveGroupLayoutAlgorithm = value;
      }
    }


    /// <summary>
    /// The descriptor of this' parent.
    /// </summary>
    [CanBeNull]
    public TemporaryGroupDescriptor Parent
    {
      get
      {
        return this.parent;
      }
      set
      {
        this.parent = value;
      }
    }


    /// <summary>
    /// Parameter specifying the padding needed inside the group node bounds.
    /// </summary>
    [NotNull]
    public InsetsD Padding
    {
      get
      {
        return this.padding;
      }
      set
      {
        this.padding = value;
      }
    }


    /// <summary>
    /// Parameter specifying the minimum size of the group node.
    /// </summary>
    [NotNull]
    public SizeD MinimumSize
    {
      get
      {
        return this.minimumSize;
      }
      set
      {
        this.minimumSize = value;
      }
    }


    /// <summary>
    /// Parameter specifying the margins needed outside the group node bounds.
    /// </summary>
    [NotNull]
    public InsetsD Margins
    {
      get
      {
        return this.margins;
      }
      set
      {
        this.margins = value;
      }
    }


    /// <summary>
    /// Group bounds written back by the layout; callers can only read them.
    /// </summary>
    public RectD ComputedBounds
    {
      get
      {
        return this._computedBounds;
      }
      internal set
      {
        this._computedBounds = value;
      }
    }


    /// <summary>
    /// Padding, margins and minimum size start empty and are set through the properties.
    /// </summary>
    public TemporaryGroupDescriptor([CanBeNull] TemporaryGroupDescriptor parent = null, [CanBeNull] ILayoutAlgorithm recursiveGroupLayoutAlgorithm = null)
    {
      this.Parent = parent;
      this.RecursiveGroupLayoutAlgorithm = recursiveGroupLayoutAlgorithm;
    }
  }


  /// <summary>
  /// A layout data implementation that specifies temporary group node descriptors for those group node which will
  /// not receive a computed size from a recursive group layout algorithm, but are expected to receive their
  /// size from an enclosing recursive group layout algorithm.
  /// The recursive group layout algorithm needs to handle group node layout and the <see cref="TemporaryGroupInsertionStage.TemporaryGroupDescriptorDataKey"/>.
  /// </summary>
  /// <typeparam name="TNode">The node type.</typeparam>
  /// <typeparam name="TEdge">The edge type.</typeparam>
  /// <typeparam name="TNodeLabel">The node label type.</typeparam>
  /// <typeparam name="TEdgeLabel">The edge label type.</typeparam>
  public sealed class TemporaryGroupInsertionData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
      where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {

    private ItemCollectionMapping<TNode, TemporaryGroupDescriptor> temporaryGroups;


    /// <summary>
    /// Specifies temporary group node descriptor for specific group nodes.
    /// </summary>
    /// <remarks>
    /// Note that temporary group nodes are nodes which will not receive a computed size from a recursive group layout
    /// algorithm, but are expected to receive their size from an enclosing recursive group layout algorithm.
    /// The recursive group layout algorithm needs to handle group node layout and the <see cref="TemporaryGroupInsertionStage.TemporaryGroupDescriptorDataKey"/>.
    /// </remarks>
    [NotNull]
    public ItemCollectionMapping<TNode, TemporaryGroupDescriptor> TemporaryGroups
    {
      get { return this.temporaryGroups ?? (this.temporaryGroups = new ItemCollectionMapping<TNode, TemporaryGroupDescriptor>()); }
      set { this.temporaryGroups = value; }
    }

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Only installed when TemporaryGroups was read or assigned; otherwise the data key is left
      // unset.
      if (this.temporaryGroups != null)
      {
        this.temporaryGroups.Install(
          layoutDataGraph, TemporaryGroupInsertionStage.TemporaryGroupDescriptorDataKey);
      }
    }
  }
}

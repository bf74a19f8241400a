using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace W3
{
  /// <summary>
  ///   Class that represents the area of a node (a data object) and the corresponding bounds.
  /// </summary>
  internal sealed class NodeMap<TNode> : IPlaneObject
  {
    /// <summary>
    /// Pairs a node with fixed bounds. The bounds are captured at construction and do not follow
    /// later changes to the node.
    /// </summary>
    private readonly TNode node;
    private readonly RectD bounds;

    /// <summary>
    ///   Creates an instance of this type.
    /// </summary>
    /// <param name="node">The data object.</param>
    /// <param name="bounds">The <see cref="RectD"/> corresponding to the extent of the data object.</param>
    public NodeMap(TNode node, RectD bounds)
    {
      this.node = node;
      this.bounds = bounds;
    }

    /// <summary>
    ///   Gets the underlying data object of this instance.
    /// </summary>
    public TNode Node
    {
      get
      {
        return node;
      }
    }

    /// <summary>
    ///   Gets the bounds of this instance.
    /// </summary>
    public RectD Bounds
    {
      get
      {
        return bounds;
      }
    }
  }
}

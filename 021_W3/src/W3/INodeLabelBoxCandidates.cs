using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Node label candidates that can place a label box at a node.
  /// </summary>
  internal interface INodeLabelBoxCandidates
  {
    /// <summary>The candidate box nearest to the given box at the node.</summary>
    OrientedRectangle FindCandidateBox(Node node, IOrientedRectangle box);

    /// <summary>A candidate box of the given size at the node.</summary>
    OrientedRectangle GetDefaultCandidateBox(Node node, ISize size);
  }
}

using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Analysis
{
  /// <summary>
  /// A dart is normally interpreted as half an edge. Therefore, an opposite dart is also stored.
  /// This is the "reversed" edge as in the pseudocode for the face traversal algorithm.
  /// Within jalsaTro, darts are mainly used to represent the faces of a planar graph.
  /// </summary>
  public sealed class Dart
  {
    private readonly Edge myAssociatedEdge;
    private readonly bool myReversed;
    private Dart myOppositeDart;
    /// <summary>
    /// Darts on the same face share one list, so this is a reference to that shared list and not a
    /// private copy.
    /// </summary>
    private readonly IList<Dart> myFace;
    private readonly Edge myCopyEdge;
 
    /// <summary>
    /// The opposite dart is not passed here and has to be linked afterwards through SetOppositeDart
    /// once both halves exist.
    /// </summary>
    internal Dart(Edge associatedEdge, bool isReversed, IList<Dart> face, Edge copyEdge)
    {
      myAssociatedEdge = associatedEdge;
      // When this is true the dart runs against the direction of its associated edge.
      myReversed = isReversed;
      myFace = face;
      // This value can be null when the edge did not need a copy because it did not belong to more
      // than one face.
      myCopyEdge = copyEdge;
    }

    [NotNull]
    public Edge AssociatedEdge
    {
      get { return myAssociatedEdge; }
    }

    public bool Reversed
    {
      get { return myReversed; }
    }

    //The opposite dart is an edge with opposite direction.
    [CanBeNull]
    public Dart OppositeDart
    {
      get { return myOppositeDart; }
      private set { myOppositeDart = value; }
    }

    /// <summary>
    /// The link is set on one side only, so pairing two darts needs a call on each of them.
    /// </summary>
    internal void SetOppositeDart(Dart oppositeDart)
    {
      OppositeDart = oppositeDart;
    }

    /// <summary>
    /// The face containing this dart.
    /// </summary>
    [NotNull]
    public IList<Dart> Face
    {
      get { return myFace; }
    }

    /// <summary>
    /// The copy of the <see cref="Dart.AssociatedEdge">associated edge</see> that was automatically
    /// inserted into the graph in case an edge belonged to multiple faces.
    /// </summary>
    internal Edge GetCopyEdge()
    {
      return myCopyEdge;
    }
  }
}

using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Implementations map a label to one of their allowed spots; both methods are declared to return
  /// a rectangle even when no spot fits.
  /// </summary>
  internal interface IEdgeLabelSnapper
  {
    /// <summary>
    /// Returns the candidate closest to the center of the given label bounds.
    /// </summary>
    /// <param name="edge">The owner of the label.</param>
    /// <param name="bounds">The current bounds of the label.</param>
    [NotNull]
    OrientedRectangle FindClosestCandidate([NotNull] Edge edge, [NotNull] IOrientedRectangle bounds);

    /// <summary>
    /// Returns the candidate at the preferred default position.
    /// </summary>
    /// <param name="edge">The owner of the label.</param>
    /// <param name="size">The size of the label.</param>
    [NotNull]
    OrientedRectangle GetDefaultCandidate([NotNull] Edge edge, [NotNull] ISize size);
  }
}

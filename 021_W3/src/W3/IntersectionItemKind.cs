// Missing from the first commit; written from its callers (IntersectionFinder's intersection collector).
namespace W3
{
  /// <summary>The kinds of drawing items that meet in a <see cref="zaldaNia.Analysis.LayoutGraphAlgorithms.Intersection"/>.</summary>
  internal enum IntersectionItemKind
  {
    /// <summary>Two nodes.</summary>
    qXyT,
    /// <summary>Two edge segments.</summary>
    vXyz,
    /// <summary>Two labels.</summary>
    oXyO,
    /// <summary>A node and an edge segment.</summary>
    mXys,
    /// <summary>A node and a label.</summary>
    pXyQ,
    /// <summary>An edge segment and a label.</summary>
    EdgeLabel,
  }
}

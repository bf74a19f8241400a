// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;

  public abstract partial class RotatableSubtreePlacerBase
  {
    /// <summary>
    /// Subclasses must supply the child connector direction, the placement of the children and a
    /// from-sketch comparison of edges.
    /// </summary>
    protected abstract ParentConnectorDirection GetChildConnectorDirection([NotNull] Node child);
    protected abstract RotatedSubtreeShape PlaceChildren([NotNull] Node localRoot, ParentConnectorDirection parentLocation);
    public abstract Comparison<Edge> CreateFromSketchComparison();
    internal abstract partial class RootAligner
    {
      /// <summary>
      /// Gets the root's shape, the child shapes, their bounds and the spacing, and returns
      /// nothing, so it works by changing the passed shapes or its own state.
      /// </summary>
      protected abstract void AlignRoot(RotatedSubtreeShape shape, IList<RotatedSubtreeShape> children, RectD childBounds, double spacing);
    }
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class ShapeArrangementConstraint
  {
    /// <summary>Adds a node to the constraint.</summary>
    internal abstract void lg84(Node node);

    internal partial interface IShapeContext
    {
    }
    internal abstract partial class PeripheryShapeConstraint : ShapeArrangementConstraint
    {
      protected abstract ArrayList<PointD> aNDr(PointD origin, double width, double height, sbyte dir);
      protected virtual void HNDS(PointD originVector, double boundingCircleWidth) { }
    }
  }
}

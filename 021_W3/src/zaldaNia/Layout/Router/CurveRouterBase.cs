// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;
  using CanBeNullAttribute = zaldaNia.Annotations.CanBeNullAttribute;
  using LayoutInternals;

  public abstract partial class CurveRouterBase
  {
    public abstract void Route();
    protected abstract double GetMinimumFirstSegmentLength(zaldaNia.Layout.Graph.Edge a);
    protected abstract double GetMinimumLastSegmentLength(zaldaNia.Layout.Graph.Edge a);
    protected abstract double GetMinimumEdgeDistance(zaldaNia.Layout.Graph.Edge a);
    protected abstract double GetMinimumNodeToEdgeDistance(zaldaNia.Layout.Graph.Node a);
    protected abstract double GetMinimumNodeToEdgeDistance(zaldaNia.Layout.Graph.Edge a);
    protected abstract bool ShouldCreateControlPoints(zaldaNia.Layout.Graph.Edge a);
    protected abstract bool IsRoutable(zaldaNia.Layout.Graph.Edge a);
    protected abstract bool AllowsShortcuts(zaldaNia.Layout.Graph.Edge a, bool b);
    protected abstract double GetUTurnSymmetry(zaldaNia.Layout.Graph.Edge a);
    protected abstract CurveConnectionStyle GetConnectionStyle(zaldaNia.Layout.Graph.Edge a, bool b);
    protected abstract LabelInfo[] GetLabelInfos(zaldaNia.Layout.Graph.Node a);
    protected abstract LabelInfo[] GetLabelInfos(zaldaNia.Layout.Graph.Edge a);
  }
}

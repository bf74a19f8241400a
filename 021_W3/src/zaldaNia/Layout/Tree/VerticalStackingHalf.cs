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
  using System.Linq;
  using Debug = System.Diagnostics.Debug;
  using Math = System.Math;
  using CursorHelper = zaldaNia.Utils.LinkedItemEnumerableExtensions;

  public abstract partial class VerticalStackingHalf
  {
    /// <summary>
    /// CombineHalves and CreateWedge both take the lhs and rhs profile tables and an array of
    /// halves, while ArrangeNode and CreateWedge share a StackingContext.
    /// </summary>
    public abstract void CombineHalves( int width, int height, ProfileTable lhs, ProfileTable rhs, ProfileTable[] halves );
    public abstract void ArrangeNode( Node node, SizeD size, StackingContext context );
    public abstract StackingArrangement GetArrangement();
    public abstract void CreateWedge( Node localRoot, ProfileTable lhs, ProfileTable rhs, ProfileTable[] halves, StackingContext context );
  }
}

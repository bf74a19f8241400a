// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using CellDescriptor = zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor;
  using Column = zaldaNia.Layout.Grid.LayoutGrid.Column;
  using Row = zaldaNia.Layout.Grid.LayoutGrid.Row;

  internal abstract partial class pwF
  {
    /// <summary>
    /// Empty by default, like jNoo and CleanUp, so a subclass overrides only the steps it needs.
    /// </summary>
    protected virtual void vNoP(LayoutGraph a) { }
    protected virtual void jNoo(ConstraintLayouter a, ConstraintOrientation b, GMH.AlignmentLine c, IConstraintLayoutNode d) { }
    /// <summary>
    /// Returns the default of CellDescriptor unless overridden, and callers must cope with that
    /// value.
    /// </summary>
    protected virtual CellDescriptor INor(GMH.AlignmentLineGroup a) { return default; }
    /// <summary>
    /// The only abstract member here, so every concrete subclass must decide this test for each
    /// alignment line group.
    /// </summary>
    protected abstract bool UNoO(GMH.AlignmentLineGroup a);
    protected virtual void CleanUp(LayoutGraph a) { }
    internal partial class t5Xb
    {
    }
  }
}

// Missing from the first commit; its readable twin is GridConstraintHelper, which this shell only
// passes on to until its subclass (cgxQ) names GridConstraintHelper itself.
namespace W3
{
  using zaldaNia.Layout.Grid;

  internal abstract partial class Qg1I : GridConstraintHelper
  {
    internal Qg1I(LayoutGrid.Row[] rows, LayoutGrid.Column[] columns) : base(rows, columns)
    {
    }
  }
}

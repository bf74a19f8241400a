// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  public enum LayerMergingPolicy
  {
    // The aligned values share GroupAlignmentPolicy's bits (Top 0x10, Bottom 0x20, Center 0x40, with
    // 0x02 for right and 0x01 for left), since the recursive group layering casts that policy here.
    AddRightTopAligned = 0x12, AddAbove = 0x04, AddLeftTopAligned = 0x11, AddRightBottomAligned = 0x22, AddLeftBottomAligned = 0x21, AddRightCenterAligned = 0x42, AddLeftCenterAligned = 0x41, AddBelow = 0x08
  }
}

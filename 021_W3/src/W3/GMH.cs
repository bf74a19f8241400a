// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class GMH
  {
    internal abstract partial class hX4S
    {
      public abstract TXuR KNJL();
      public abstract int[] NNJm();
    }
    internal partial class eX4R
    {
    }
    internal partial class cX4E
    {
    }
  }
}

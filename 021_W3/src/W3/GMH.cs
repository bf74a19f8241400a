// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  public partial class GMH
  {
    public abstract partial class hX4S
    {
      public abstract TXuR KNJL();
      public abstract int[] NNJm();
    }
    public partial class eX4R
    {
    }
    public partial class cX4E
    {
    }
  }
}

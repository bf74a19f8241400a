// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Grouping
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class Pair
  {
    public Pair(object first, object second)
    {
      First = first;
      Second = second;
    }

    public object First { get; }

    public object Second { get; }

    /// <summary>Two pairs are equal when both of their members are equal, in order.</summary>
    public override bool Equals(object obj)
    {
      return obj is Pair other && Equals(First, other.First) && Equals(Second, other.Second);
    }

    public override int GetHashCode()
    {
      return System.HashCode.Combine(First, Second);
    }
  }
}

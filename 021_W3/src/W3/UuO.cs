// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class UuO
  {
    internal UuO(object first, object second)
    {
      JuS = first;
      Ouj = second;
    }

    /// <summary>The first member.</summary>
    internal object JuS { get; }

    /// <summary>The second member.</summary>
    internal object Ouj { get; }

    internal static UuO Xuo(object first, object second)
    {
      return new UuO(first, second);
    }

    /// <summary>Two pairs are equal when both of their members are equal, in order.</summary>
    public override bool Equals(object obj)
    {
      return obj is UuO other && Equals(JuS, other.JuS) && Equals(Ouj, other.Ouj);
    }

    public override int GetHashCode()
    {
      return (JuS == null ? 0 : JuS.GetHashCode()) * 31 + (Ouj == null ? 0 : Ouj.GetHashCode());
    }
  }
}

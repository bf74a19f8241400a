// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class IdentityDictionary<T1, T2> : IMapper<T1, T2>
  {
    private readonly System.Collections.Generic.Dictionary<T1, T2> values = new System.Collections.Generic.Dictionary<T1, T2>(new IdentityComparer());

    /// <summary>The value kept for the key, which is told apart by identity; the default value when none is kept.</summary>
    public T2 this[T1 key]
    {
      get { return values.TryGetValue(key, out T2 value) ? value : default(T2); }
      set { values[key] = value; }
    }

    private sealed class IdentityComparer : System.Collections.Generic.IEqualityComparer<T1>
    {
      public bool Equals(T1 x, T1 y) => ReferenceEquals(x, y);

      public int GetHashCode(T1 obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
  }
}

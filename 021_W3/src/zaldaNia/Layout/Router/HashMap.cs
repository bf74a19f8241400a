// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class HashMap<T1, T2> : System.Collections.Generic.Dictionary<T1, T2>, System.Collections.Generic.IDictionary<T1, T2>
  {
    public HashMap()
    {
    }

    public HashMap(int capacity) : base(capacity)
    {
    }

    /// <summary>The value kept for the key; the default value (null) for an unknown key.</summary>
    public new T2 this[T1 key]
    {
      get { return TryGetValue(key, out T2 value) ? value : default(T2); }
      set { base[key] = value; }
    }

    T2 System.Collections.Generic.IDictionary<T1, T2>.this[T1 key]
    {
      get { return this[key]; }
      set { base[key] = value; }
    }
  }
}

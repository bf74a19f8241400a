// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Internal
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class InstanceConfiguration<T1, T2>
  {
    private readonly System.Collections.Generic.Dictionary<T1, T2> values = new System.Collections.Generic.Dictionary<T1, T2>();

    /// <summary>The value kept for the instance; the default value when none is kept.</summary>
    public T2 this[T1 key]
    {
      get { return values.TryGetValue(key, out T2 value) ? value : default(T2); }
      set { values[key] = value; }
    }

    /// <summary>Forgets every kept value.</summary>
    public void Clear()
    {
      values.Clear();
    }
  }
}

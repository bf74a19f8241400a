// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class DataRegistryRestorer
  {
    private readonly System.Collections.Generic.List<RestoreToken> tokens = new System.Collections.Generic.List<RestoreToken>();

    /// <summary>Keeps the token so that <see cref="Restore"/> undoes its change.</summary>
    public void Register([CanBeNull] RestoreToken token)
    {
      if (token != null)
      {
        tokens.Add(token);
      }
    }

    /// <summary>Undoes every registered change, the latest first, and forgets the tokens.</summary>
    public void Restore()
    {
      for (int i = tokens.Count - 1; i >= 0; i--)
      {
        tokens[i].Restore();
      }
      tokens.Clear();
    }
  }
}

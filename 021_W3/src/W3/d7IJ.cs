// Missing from the first commit; written from its callers.
namespace W3
{
  using zaldaNia.Layout.Graph;

  internal static partial class d7IJ
  {
    /// <summary>
    /// Marks the edges that the hierarchical layout may merge with others; where nothing is
    /// registered under it, every edge counts as mergeable.
    /// </summary>
    internal static readonly EdgeDataKey<bool> R7ZL = new EdgeDataKey<bool>("W3.d7IJ.R7ZL");
  }
}

// Missing from the first commit; written from its callers: the debug output that PlanarEmbedding's
// and PlanarizationInfo's print methods write to.
namespace W3
{
  using System.Diagnostics;

  internal static class DebugOutput
  {
    /// <summary>Writes a line of debug output.</summary>
    internal static void WriteLine(string text)
    {
      Debug.WriteLine(text);
    }

    /// <summary>Writes a line of debug output at the given level.</summary>
    internal static void WriteLine(int level, string text)
    {
      Debug.WriteLine(text);
    }
  }
}

// Missing from the first commit; written from its callers.
// Splits a graph's nodes into parts by the key a mapper gives each node, and shows the parts one at
// a time by hiding the rest: SXN8 hides every part, GXNM shows only the part of one key, YXNP shows
// the whole graph again.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class kXN1<T>
  {
    private static readonly object NullKey = new object();
    private readonly LayoutGraphHider hider;
    private readonly Dictionary<object, YList<Node>> parts = new Dictionary<object, YList<Node>>();

    internal kXN1(LayoutGraph graph, IMapper<Node, T> keys)
    {
      hider = new LayoutGraphHider(graph);
      foreach (Node node in graph.Nodes)
      {
        object key = (object)keys[node] ?? NullKey;
        YList<Node> part;
        if (!parts.TryGetValue(key, out part))
        {
          part = new YList<Node>();
          parts[key] = part;
        }
        part.Add(node);
      }
    }

    /// <summary>Hides all parts.</summary>
    internal void SXN8()
    {
      hider.HideAll();
    }

    /// <summary>Shows only the part of the given key, with the edges between its nodes.</summary>
    internal void GXNM(T key)
    {
      YList<Node> part;
      if (!parts.TryGetValue((object)key ?? NullKey, out part))
      {
        part = new YList<Node>();
      }
      hider.ShowOnly(part, true);
    }

    /// <summary>Shows the whole graph again.</summary>
    internal void YXNP()
    {
      hider.UnhideAll();
    }
  }
}

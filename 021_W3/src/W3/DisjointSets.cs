// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Disjoint sets (union-find) with union by rank and path compression; each element carries
  /// the object it was made for.
  /// </summary>
  internal partial class DisjointSets
  {
    /// <summary>Makes a one-element set for the object and returns its element.</summary>
    public DisjointSetElement MakeSet(object value) => new DisjointSetElement(value);

    /// <summary>The representative element of the element's set.</summary>
    public DisjointSetElement Find(DisjointSetElement element)
    {
      DisjointSetElement root = element;
      while (root.Parent != root) root = root.Parent;
      while (element != root)
      {
        DisjointSetElement next = element.Parent;
        element.Parent = root;
        element = next;
      }
      return root;
    }

    /// <summary>Joins the sets of the two elements.</summary>
    public void Union(DisjointSetElement first, DisjointSetElement second)
    {
      DisjointSetElement a = Find(first), b = Find(second);
      if (a == b) return;
      if (a.Rank < b.Rank) (a, b) = (b, a);
      b.Parent = a;
      if (a.Rank == b.Rank) a.Rank++;
    }

    /// <summary>The object the element was made for.</summary>
    public object GetValue(DisjointSetElement element) => element.Value;

    /// <summary>An element of a set.</summary>
    internal partial class DisjointSetElement
    {
      internal DisjointSetElement(object value)
      {
        Value = value;
        Parent = this;
      }

      internal readonly object Value;
      internal DisjointSetElement Parent;
      internal int Rank;
    }
  }
}

// Missing from the first commit; written from its callers and subclasses.
// A layer or track at one side of a node (NodeSideCell): the edges in it, in order along the side.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class EdgeBucket
  {
    private readonly YList<Edge> edges = new YList<Edge>();

    public YList<Edge> GetEdges()
    {
      return edges;
    }

    public void Clear()
    {
      edges.Clear();
    }

    public void AddLast(Edge edge)
    {
      edges.Add(edge);
    }

    public void AddFirst(Edge edge)
    {
      edges.AddFirst(edge);
    }
  }
}

// Missing from the first commit: F2Tn is the spanning-tree data of this version
// (SpanningTreeData); its callers use that class's members.
namespace W3
{
  using zaldaNia.Layout.Graph;

  internal partial class F2Tn : SpanningTreeData
  {
    public F2Tn(LayoutGraph graph) : base(graph)
    {
    }
  }
}

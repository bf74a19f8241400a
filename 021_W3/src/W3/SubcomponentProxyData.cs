// Missing from the first commit; written from its callers: the data that a subcomponent's proxy
// node carries, the nodes of the subcomponent it stands for.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class SubcomponentProxyData
  {
    internal SubcomponentProxyData(YList<Node> nodes)
    {
      Nodes = nodes;
    }

    /// <summary>The nodes of the subcomponent that the proxy stands for.</summary>
    internal YList<Node> Nodes { get; }
  }
}

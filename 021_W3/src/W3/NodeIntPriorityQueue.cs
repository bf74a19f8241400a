// Missing from the first commit; written from its callers (yCPck's independent sets and core
// numbers): a queue of the graph's nodes by integer priority, lowest first.
namespace W3
{
  using zaldaNia.Layout.Graph;

  internal sealed class NodeIntPriorityQueue : INodeIntPriorityQueue
  {
    private readonly NodePriorityQueue queue;

    public NodeIntPriorityQueue(LayoutGraph graph)
    {
      queue = new NodePriorityQueue(graph);
    }

    public bool Empty => queue.Empty;

    public void Add(Node node, int priority) => queue.Add(node, priority);

    public bool Contains(Node node) => queue.Contains(node);

    /// <summary>Removes and returns the node of lowest priority.</summary>
    public Node yNre() => queue.RemoveMin();

    /// <summary>The lowest priority in the queue.</summary>
    public int UAj() => (int) queue.GetMinPriority();

    public int ANrM(Node node) => (int) queue.GetPriority(node);

    public void gNrR(Node node, int priority) => queue.ChangePriority(node, priority);

    public void sAD(Node node) => queue.Remove(node);

    public void Clear() => queue.Clear();
  }
}

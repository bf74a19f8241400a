using zaldaNia.Geometry;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;

namespace zaldaNia.Layout.Tree
{
  internal sealed class RootChildNode
  {
    internal LayoutGraph graph;
    internal Node node;
    /// <summary>
    /// Creates an instance for the given graph, using its first node without in edges as root.
    /// </summary>
    public RootChildNode( LayoutGraph g )
    {
      graph = g;
      // If no node lacks in-edges, node stays null and Height returns -1.
      MakeImplicitChild();
    }

    /// <summary>
    /// Creates an instance for the given graph and root node.
    /// </summary>
    public RootChildNode( LayoutGraph g, Node n )
    {
      graph = g;
      node = n;
    }

    /// <summary>
    /// The parent of the given node.
    /// </summary>
    /// <returns>the parent of node or null if node has no in edges.</returns>
    [CanBeNull]
    public Node Parent(Node n)
    {
      Edge edge = EdgeToParent( n );
      return edge == null ? null : edge.Source;
    }

    ///<returns>the edge to the parent of the given node.</returns>
    [CanBeNull]
    public Edge EdgeToParent( Node node )
    {
      // In a tree a node has at most one in-edge, so the first one is the parent edge.
      return node.FirstInEdge;
    }

    /// <summary>
    /// Whether the given node is the root node.
    /// </summary>
    /// <returns>True if and only if the given node is the root of this instance.</returns>
    public bool IsRootNode(Node node)
    {
      return this.node == node;
    }

    /// <summary>
    /// The root node.
    /// </summary>
    public Node Node
    {
      get{
        if( node == null ){
          // Worked out on first access, so the root is null only when every node has an in-edge.
          MakeImplicitChild();
        }
        return node;
      }
    }

    /// <summary>
    /// The number of levels below and including the root, or -1 if there is no root.
    /// </summary>
    public int Height
    {
      get{
        if( node == null ){
          return -1;
        }
        return ComputeHeight( node );
      }
    }

    private int ComputeHeight( Node root )
    {
      IMapper<Node, int> levels = Mappers.CreateMapper<Node, int>();
      if( root == null ){
        return -1;
      }
      // The root counts as level 1, so a single node has height 1.
      int maxLevel = 1;
      YList<object> stack = new YList<object>();
      stack.Push( root );
      levels[root] = maxLevel;
      while( stack.Size != 0 ){
        Node current = (Node) stack.Pop();
        int level = levels[current];
        if( level > maxLevel ){
          maxLevel = level;
        }
        foreach( Node child in current.Successors ){
          // Each node is reached only from its parent in a tree, so every level is set once.
          levels[child] = level + 1;
          stack.Push( child );
        }
      }
      return maxLevel;
    }

    /// <summary>
    /// Whether the given node has no children.
    /// </summary>
    public bool IsLeaf( Node node )
    {
      return node.OutDegree == 0;
    }

    private void MakeImplicitChild()
    {
      foreach( Node n in graph.Nodes ){
        if( n.InDegree == 0 ){
          node = n;
          return;
        }
      }
    }
  }
}

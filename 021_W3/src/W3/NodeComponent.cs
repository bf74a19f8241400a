/*
 * Treats a group of layout nodes as one unit. It answers membership queries and collects adjacent
 * nodes and incoming, outgoing and inner edges that callers add. It also holds routing tracks, a
 * port minimum distance flag and the bounds. For a directed component the bounds and the location
 * follow the first node's layout. Otherwise the bounds are the union of all node bounds, computed
 * at construction and then shifted by Move.
 */
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  sealed class NodeComponent
  {
    private readonly LayoutGraph _graph;
    private readonly ISet<Node> _nodeSet;
    private RectD _bounds;
    private readonly bool _directedFragment;
    private readonly bool _directed;
    private readonly YList<Node> _nodes;
    private readonly Node _firstNode;
    private readonly YList<Node> _adjacentNodes;
    private bool _reachedPortMinimumDistance;
    private readonly YList<Edge> _incomingEdges;
    private readonly YList<Edge> _outgoingEdges;
    private readonly YList<Edge> _innerEdges;
    private ISortedSet<RoutingTrack> _tracks;

    internal NodeComponent([NotNull] YList<Node> nodes, bool directed, bool isFragment, [NotNull] LayoutGraph graph)
    {
      _nodes = nodes;
      // Contains answers from this set, which is built once here, so nodes added to the list later
      // are not found by Contains.
      _nodeSet = new HashSet<Node>(nodes);
      _directed = directed;
      // True only when the component is directed and was also created as a fragment.
      _directedFragment = directed && isFragment;
      _graph = graph;
      _adjacentNodes = new YList<Node>();
      _incomingEdges = new YList<Edge>();
      _outgoingEdges = new YList<Edge>();
      _innerEdges = new YList<Edge>();
      _firstNode = nodes.First;
      UpdateBounds();
    }

    public bool IsDirectedFragment()
    {
      return _directedFragment;
    }

    public bool IsDirected()
    {
      return _directed;
    }

    public bool Contains(Node node)
    {
      return _nodeSet.Contains(node);
    }

    public YList<Node> GetNodes()
    {
      return GetNodeList();
    }

    [NotNull]
    public YList<Node> GetNodeList()
    {
      return _nodes;
    }

    public PointD GetLocation()
    {
      var b = GetBounds();
      return new PointD(RectangleOps.CenterX(b), RectangleOps.CenterY(b));
    }

    [NotNull]
    public Node GetFirstNode()
    {
      return _firstNode;
    }

    [NotNull]
    public YList<Node> GetAdjacentNodes()
    {
      return _adjacentNodes;
    }

    internal void AddAdjacentNode(Node node)
    {
      GetAdjacentNodes().Add(node);
    }

    public bool HasReachedPortMinimumDistance()
    {
      return _reachedPortMinimumDistance;
    }

    private void StoreReachedPortMinimumDistance(bool value)
    {
      _reachedPortMinimumDistance = value;
    }

    internal void SetReachedPortMinimumDistance(bool reachedPortMinimumDistance)
    {
      StoreReachedPortMinimumDistance(reachedPortMinimumDistance);
    }

    [NotNull]
    public YList<Edge> GetIncomingEdges()
    {
      return _incomingEdges;
    }

    internal void AddIncomingEdge(Edge edge)
    {
      GetIncomingEdges().Add(edge);
    }

    [NotNull]
    public YList<Edge> GetOutgoingEdges()
    {
      return _outgoingEdges;
    }

    internal void AddOutgoingEdge(Edge edge)
    {
      GetOutgoingEdges().Add(edge);
    }

    [NotNull]
    public YList<Edge> GetInnerEdges()
    {
      return _innerEdges;
    }

    internal void AddInnerEdge(Edge edge)
    {
      GetInnerEdges().Add(edge);
    }

    public int GetNodeCount()
    {
      return GetNodeList().Count;
    }

    public ISortedSet<RoutingTrack> GetTracks()
    {
      return _tracks;
    }

    private void StoreTracks(ISortedSet<RoutingTrack> value)
    {
      _tracks = value;
    }

    internal void SetTracks(ISortedSet<RoutingTrack> value)
    {
      StoreTracks(value);
    }

    public RectD GetBounds()
    {
      if (IsDirected())
      {
        // Directed components re-read the first node's bounds on every call and overwrite the
        // cached value, so the union from UpdateBounds is not used for them.
        _bounds = GetFirstNode().Layout.Bounds;
      }
      return _bounds;
    }

    internal void UpdateBounds()
    {
      // Recomputes the union of all node bounds; needed after nodes are moved by anything other
      // than Move, which only offsets the cached rectangle.
      _bounds = LayoutGeometry.GetNodeBounds(GetNodeList().ToArray());
    }

    internal void Move(double dx, double dy)
    {
      LayoutGeometry.MoveNodes(_graph, GetNodes(), dx, dy);
      var oldBounds = _bounds;
      // Offsets the cached rectangle instead of recomputing it; width and height stay the same.
      _bounds = new RectD(oldBounds.X + dx, oldBounds.Y + dy, oldBounds.Width, oldBounds.Height);
    }

    internal void SetLocation(PointD value)
    {
      if (IsDirected())
      {
        // Only the first node is recentred; the other nodes of the component are not moved here.
        GetFirstNode().Layout.SetCenter(value.X, value.Y);
      }
      else
      {
        var oldBounds = GetBounds();
        // Moves by the difference between the target and the current center: bounds (0,0,10,20)
        // have center (5,10), so SetLocation(15,10) calls Move(10,0) and the bounds become
        // (10,0,10,20).
        Move(value.X - RectangleOps.CenterX(oldBounds), value.Y - RectangleOps.CenterY(oldBounds));
      }
    }
  }
}

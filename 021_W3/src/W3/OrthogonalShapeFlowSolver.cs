/*
 * Turns a planar graph's embedding into an orthogonal shape. jNSB builds a flow network with a
 * vertex per node and per face, plus extra angle vertices for some nodes. JNSC solves it with a
 * min-cost flow solver and decodes the flows into bend strings and per-edge angles, and iNS6 can
 * then reshape tree parts and shift angle units along faces. PNic drives the run and needs eNiT to
 * have supplied the representation and graph first; it starts the clock and reads the abort
 * controller that P2bb checks, then writes the bends into the representation, optionally applies
 * DegreeSixNodeReducer and the two-bend pass, and rebuilds faces. The edge maps N2ai, G2aD, m2ar,
 * B2aG, v2aQ, s2aj and k2aw are created in jNSB and disposed at the end of JNSC, so those two must
 * run once each and in that order.
 */
namespace W3;

/// <summary>
/// Computes the bends of the edges and the angles between adjacent edges of a planar embedding
/// by solving a min-cost flow problem on the nodes and faces.
/// </summary>
internal class OrthogonalShapeFlowSolver : IOrthogonalizer, k2hL
{
    /// <summary>
    /// The graph of the current representation, set together with it in eNiT; the network
    /// construction, the time checks and the post-processing all read it.
    /// </summary>
    protected zaldaNia.Layout.Graph.LayoutGraph planarGraph;

    /// <summary>
    /// Receives the angles from JNSC and the shapes from PNic; it must be set through eNiT before
    /// any run.
    /// </summary>
    protected OrthogonalRepresentation orthogonalRepresentation;

    /// <summary>
    /// Maps each edge of planarGraph to the network arc running from its face vertex into the face
    /// vertex of its reverse edge; JNSC turns the flow on it into '&lt;' characters of that edge's
    /// bend string.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> m2ar;

    /// <summary>
    /// Maps an edge to the right arc from its face vertex into the angle vertex of the next
    /// out-edge; it is set only for nodes that get the extra angle construction, so JNSC reads null
    /// as zero flow.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> B2aG;

    /// <summary>
    /// Maps an edge to the left arc from the face of the following out-edge into the edge's own
    /// angle vertex; like B2aG it stays null for nodes skipped by the extra construction.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> v2aQ;

    /// <summary>
    /// Maps an edge to the arc from its source's node vertex into its face vertex; only sources
    /// with out-degree up to four get one, and the flow on it raises the edge's angle in JNSC.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> N2ai;

    /// <summary>
    /// Maps an edge to the capacity-1 arc from its angle vertex into its source's node vertex; JNSC
    /// subtracts the flow on it from the edge's angle.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> G2aD;

    /// <summary>
    /// Links the left arcs and the right arcs of a node into one cyclic chain each: for a left arc
    /// it holds the arc made one step earlier, for a right arc the one made one step later, with
    /// the ends joined after the loop. It is handed to the solver together with k2aw.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> s2aj;

    /// <summary>
    /// The inverse links of s2aj: for each arc in a chain, the arc whose s2aj entry points to it.
    /// </summary>
    protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> k2aw;

    /// <summary>
    /// Total number of bend characters, returned by dNi9. JNSC adds each edge's bend string length
    /// and then halves the sum, since the strings of an edge and of its reverse are built from the
    /// same six flows.
    /// </summary>
    protected int c2aJ;

    /// <summary>
    /// Cost placed on every supply, demand and direct angle arc and on the arcs out of angle
    /// vertices; the static constructor sets it to 16. Bend arcs and the left and right arcs use
    /// GetEdgeCost instead.
    /// </summary>
    protected static readonly int r2aT;

    /// <summary>
    /// Exposed through P2a3 and Y2aY and read in jNSB to narrow which nodes get the extra angle
    /// construction.
    /// </summary>
    protected bool l2av;

    /// <summary>
    /// The solver used for the min-cost flow problem.
    /// </summary>
    protected IMinCostFlowSolver T2an;

    /// <summary>
    /// The time the computation started.
    /// </summary>
    protected System.DateTime h2aH;

    /// <summary>
    /// A controller allowing to abort a running algorithm.
    /// </summary>
    protected zaldaNia.Layout.Graph.LayoutAbortController F2aK;

    /// <summary>
    /// Optional. When null, GetEdgeCost uses the primary weight alone; otherwise it scales that
    /// weight by D2pV of the edge plus one.
    /// </summary>
    private BusComponentAssigner costFactorProvider;

    /// <summary>
    /// Enables the pass in PNic that turns a straight single-character edge into a two-bend edge.
    /// </summary>
    private bool balanceSingleEdgeBends;

    /// <summary>
    /// Enables DegreeSixNodeReducer in PNic, subject to P2bb.
    /// </summary>
    private bool improveRepresentation;

    /// <summary>
    /// Enables the refinement in iNS6 after the flow is decoded, subject to P2bb.
    /// </summary>
    private bool optimizeFaceBends;

    /// <summary>
    /// Starts at long.MaxValue, which P2bb treats as no limit at all.
    /// </summary>
    private long maximumDuration = 9223372036854775807L;

    public OrthogonalShapeFlowSolver()
    {
        // The configured solver is used only while P2bb holds; otherwise JNSC falls back to a new
        // SimpleMinCostFlowSolver.
        T2an = new SharedCapacityMinCostFlowSolver();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public BusComponentAssigner b2aX()
    {
        return costFactorProvider;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void F2a5(BusComponentAssigner value)
    {
        costFactorProvider = value;
    }

    /// <summary>
    /// Maximum runtime.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public long q2aL()
    {
        // Compared in P2bb against TimeLimitClock.ElapsedMilliseconds since PNic started; only
        // graphs with 20 or more edges are held to it.
        return maximumDuration;
    }

    /// <summary>
    /// Maximum runtime.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public void RNi6(long value)
    {
        maximumDuration = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool c2am()
    {
        return balanceSingleEdgeBends;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void f2aA(bool value)
    {
        balanceSingleEdgeBends = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public virtual bool fNSZ()
    {
        return improveRepresentation;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public virtual void INSs(bool value)
    {
        improveRepresentation = value;
    }

    /// <summary>
    /// Must run before PNic: every later step reads planarGraph, which is taken here from the
    /// representation, and writes into orthogonalRepresentation.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public void eNiT(OrthogonalRepresentation representation)
    {
        orthogonalRepresentation = representation;
        planarGraph = representation.GetGraph();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool P2a3()
    {
        return l2av;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void Y2aY(bool value)
    {
        l2av = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool x2al()
    {
        return optimizeFaceBends;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public void G2au(bool value)
    {
        optimizeFaceBends = value;
    }

    /// <summary>
    /// The solver used for the min-cost flow problem.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public void v2aM(IMinCostFlowSolver solver)
    {
        T2an = solver;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int dNi9()
    {
        return c2aJ;
    }

    /// <summary>
    /// Runs the whole computation. F2aK is set here, so P2bb, and anything that calls it, needs
    /// PNic to have started.
    /// </summary>
    public virtual void PNic()
    {
        // Taken before the network is built, so every P2bb check, including the one that chooses
        // the solver in JNSC, measures from this point.
        h2aH = TimeLimitClock.Start();
        F2aK = planarGraph.Context.LayoutAbortController;
        // Receives one bend string per edge from JNSC and possibly iNS6; it is disposed once
        // shapes and faces are done.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends = planarGraph.CreateEdgeDataMap<string>();
        G2bF(bends);
        // Hands the bend strings to the representation, passing the first edge and
        // OrthogonalDirection.Up as the starting reference.
        orthogonalRepresentation.AssignShapes(bends, planarGraph.Edges.First, OrthogonalDirection.Up);
        if (fNSZ() && P2bb(planarGraph))
        {
            DegreeSixNodeReducer.Apply(orthogonalRepresentation);
        }
        if (c2am())
        {
            foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
            {
                // This picks nodes with exactly one outgoing edge whose bend string has a single
                // character and whose target is not a node selected by IsBend. A straight edge like
                // this can be turned into two bends that point toward the side holding fewer of
                // the parent's edges.
                if (node.OutDegree == 1 && orthogonalRepresentation.GetShape(node.FirstOutEdge).Length == 1 && !orthogonalRepresentation.IsBend(node.FirstOutEdge.Target))
                {
                    // Example: if the source has three edges leaving in this direction on the
                    // positive side and one on the negative side, the edge gets the non-reversed
                    // pair of bends; equal counts leave it straight.
                    zaldaNia.Layout.Graph.Edge edge = node.FirstInEdge;
                    zaldaNia.Layout.Graph.Node source = edge.Source;
                    OrthogonalDirection direction = orthogonalRepresentation.GetFirstDirection(edge);
                    SidePartition partition = SidePartition.Create(source, direction, orthogonalRepresentation);
                    if (partition.Positive.Count > partition.Negative.Count)
                    {
                        AssignTwoBends(edge, false, orthogonalRepresentation);
                    }
                    else if (partition.Positive.Count < partition.Negative.Count)
                    {
                        AssignTwoBends(edge, true, orthogonalRepresentation);
                    }
                }
            }
        }
        // Faces are rebuilt after every shape change above, so this call comes last, before the
        // bends map is disposed.
        orthogonalRepresentation.InitFaces();
        planarGraph.DisposeDataMap(bends);
    }

    /// <summary>
    /// Returns whether optional or expensive work may still run. An abort request always yields
    /// false. Otherwise graphs under 20 edges or an unlimited maximum pass, and the rest pass only
    /// while the elapsed time is below the maximum. Example: with a maximum of 500 and 600 elapsed
    /// on a 50-edge graph, it returns false.
    /// </summary>
    protected bool P2bb(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
        if (F2aK.Check())
        {
            return false;
        }
        if (graph.Edges.Count < 20 || q2aL() == long.MaxValue)
        {
            return true;
        }
        return q2aL() > TimeLimitClock.ElapsedMilliseconds(h2aH);
    }

    /// <summary>
    /// Replaces a one-character shape with two characters chosen by the first direction, and
    /// reverse picks the alternative second character. Example: an Up edge becomes "^&gt;" normally
    /// and "^&lt;" when reversed. A shape of any other length throws.
    /// </summary>
    private static void AssignTwoBends(zaldaNia.Layout.Graph.Edge edge, bool reverse, OrthogonalRepresentation representation)
    {
        string text = representation.GetShape(edge);
        if (text.Length != 1)
        {
            throw new System.InvalidOperationException();
        }
        OrthogonalDirection direction = OrthogonalDirection.FromCharacter(text[0]);
        string newText;
        if (OrthogonalDirection.Up.IsSameAs(direction))
        {
            newText = (reverse ? "^<" : "^>");
        }
        else if (OrthogonalDirection.Down.IsSameAs(direction))
        {
            newText = (reverse ? "_>" : "_<");
        }
        else if (OrthogonalDirection.Left.IsSameAs(direction))
        {
            newText = (reverse ? "<_" : "<^");
        }
        else
        {
            newText = (reverse ? ">^" : ">_");
        }
        representation.SetShape(edge, newText);
        // The new bend text is written before UpdateReverseShape is called on the edge.
        representation.UpdateReverseShape(edge);
    }

    /// <summary>
    /// Fills subtreeSizes from the deepest layer up, so each child's size is final before its
    /// parent reads it. A node counts itself plus the sizes at the targets of its tree out-edges.
    /// Example: a node whose two tree children are leaves gets 1 + 1 + 1 = 3.
    /// </summary>
    private static void CalculateSubtreeSizes(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] layers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> subtreeSizes)
    {
        for (int layer = layers.Length - 1; layer >= 0; layer--)
        {
            foreach (zaldaNia.Layout.Graph.Node node in layers[layer])
            {
                int size = 1;
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    if (IsTreeEdge(edge, levels))
                    {
                        size += subtreeSizes[edge.Target];
                    }
                }
                subtreeSizes[node] = size;
            }
        }
    }

    /// <summary>
    /// Scores every node of the BFS tree grown from the first node and returns the highest. The
    /// score adds the products of each pair of child subtree sizes and the product of the node's
    /// descendants with the nodes outside its subtree.
    /// </summary>
    private static zaldaNia.Layout.Graph.Node FindCenterNode(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
        int bestValue = -1;
        zaldaNia.Layout.Graph.Node first = graph.Nodes.First;
        zaldaNia.Layout.Graph.Node result = first;
        int count = graph.Nodes.Count;
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> subtreeSizes = W3.ArrayMappers.CreateNodeMapper(new int[count]);
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels = W3.ArrayMappers.CreateNodeMapper(new int[count]);
        // IsTreeEdge reads the levels filled here. The layers are walked from the deepest, so
        // children's subtree sizes are stored before their parents are visited.
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] layers = BfsLayerer.OXn1(graph, new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(first), levels, zaldaNia.Analysis.TraversalDirection.Undirected);
        for (int layer = layers.Length - 1; layer >= 0; layer--)
        {
            foreach (zaldaNia.Layout.Graph.Node node in layers[layer])
            {
                int value = 0;
                int descendants = 0;
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    if (IsTreeEdge(edge, levels))
                    {
                        descendants += subtreeSizes[edge.Target];
                        for (zaldaNia.Layout.Graph.Edge other = edge.Next; other != null; other = other.Next)
                        {
                            if (IsTreeEdge(other, levels))
                            {
                                value += subtreeSizes[edge.Target] * subtreeSizes[other.Target];
                            }
                        }
                    }
                }
                // Adds the pairs with one node inside the subtree and one outside it. Example on
                // the path a-b-c from a: c scores 0, b scores 1 × (3 - 1 - 1) = 1 and a scores 2 ×
                // 0 = 0, so b is returned.
                value += descendants * (count - 1 - descendants);
                subtreeSizes[node] = descendants + 1;
                // The comparison is strict. Because bestValue starts at -1, the first node visited
                // is taken, and later equal scores do not replace it.
                if (value > bestValue)
                {
                    bestValue = value;
                    result = node;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// An edge counts as a tree edge when its target sits exactly one level below its source; -1 at
    /// either end marks an unlevelled node and gives false. The test uses levels only, so any edge
    /// from level L to L+1 qualifies.
    /// </summary>
    private static bool IsTreeEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels)
    {
        int sourceLevel = levels[edge.Source];
        int targetLevel = levels[edge.Target];
        if (sourceLevel != -1 && targetLevel != -1)
        {
            return sourceLevel == targetLevel - 1;
        }
        return false;
    }

    /// <summary>
    /// Returns the first out-edge to a levelled node that is not a tree edge, for example one to
    /// the same level or back to the parent's level, or null when there is none.
    /// </summary>
    private static zaldaNia.Layout.Graph.Edge FindNonTreeEdge(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels)
    {
        foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
        {
            if (levels[outEdge.Target] != -1 && !IsTreeEdge(outEdge, levels))
            {
                return outEdge;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects the out-edges that lead exactly one level deeper, in out-edge order.
    /// </summary>
    private static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetTreeEdges(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels)
    {
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> treeEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
        foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
        {
            if (IsTreeEdge(outEdge, levels))
            {
                treeEdges.Add(outEdge);
            }
        }
        return treeEdges;
    }

    /// <summary>
    /// Breadth-first layering limited to nodes for which include is true, writing each node's level
    /// into levels; the root is placed at level 0 without consulting include. The visited set keeps
    /// each node only in the first layer that reaches it. An empty graph gives an empty array.
    /// </summary>
    private static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] BfsLayers(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node root, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> include, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels)
    {
        zaldaNia.Utils.YList<zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>> layers = new zaldaNia.Utils.YList<zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>>();
        if (graph.IsEmpty)
        {
            return new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[0];
        }
        int level = 0;
        levels[root] = level;
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nextLayer = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(root);
        System.Collections.Generic.ISet<zaldaNia.Layout.Graph.Node> visited = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>();
        visited.Add(root);
        while (nextLayer.tRP != 0)
        {
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> currentLayer = nextLayer;
            layers.AddLast(currentLayer);
            nextLayer = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
            // Raised before the current layer is scanned, so nodes found from layer L are stored
            // at level L+1.
            level++;
            foreach (zaldaNia.Layout.Graph.Node node in currentLayer)
            {
                foreach (zaldaNia.Layout.Graph.Node succeedingNode in node.Neighbors)
                {
                    // include filters the nodes of the component, and AddIfAbsent decides whether the node
                    // is taken at a level.
                    if (include[succeedingNode] && CollectionUtil.AddIfAbsent(visited, succeedingNode))
                    {
                        levels[succeedingNode] = level;
                        nextLayer.AddLast(succeedingNode);
                    }
                }
            }
        }
        return layers.ToArray();
    }

    /// <summary>
    /// Shapes the tree reached from root. It levels the tree and sizes its subtrees, then for each
    /// node taken from a work list it orders the out-edges, writes empty, '&lt;' or '&gt;' bend
    /// strings for each tree edge and its reverse, and sets angles. Faces are recomputed at the
    /// end, after SortOutEdges has reordered the out-edges.
    /// </summary>
    private static void AssignTreeShape(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> include, zaldaNia.Layout.Graph.Node root, OrthogonalRepresentation representation, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends)
    {
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels = W3.ArrayMappers.CreateNodeMapper(new int[graph.Nodes.Count]);
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] layers = BfsLayers(graph, root, include, levels);
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> subtreeSizes = W3.ArrayMappers.CreateNodeMapper(new int[graph.Nodes.Count]);
        CalculateSubtreeSizes(layers, levels, subtreeSizes);
        PlanarEmbedding embedding = representation.GetPlanarInformation();
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> order = W3.ArrayMappers.CreateEdgeMapper(new int[graph.Edges.Count]);
        // Puts larger subtrees first; byOrder sorts by the order values written below.
        System.Comparison<zaldaNia.Layout.Graph.Edge> bySubtreeSize = (first, second) => subtreeSizes[second.Target] - subtreeSizes[first.Target];
        System.Comparison<zaldaNia.Layout.Graph.Edge> byOrder = (first, second) => W3.IEnumerableExtensions.Compare(order[first], order[second]);
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> queue = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
        queue.Add(root);
        zaldaNia.Layout.Graph.Edge edge;
        while (queue.tRP != 0)
        {
            zaldaNia.Layout.Graph.Node node = queue.Pop();
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> treeEdges = GetTreeEdges(node, levels);
            // A root with any non-tree out-edge gets no shape of its own; only its children are
            // queued.
            if (node == root && treeEdges.Count != node.OutDegree)
            {
                foreach (zaldaNia.Layout.Graph.Edge treeEdge in treeEdges)
                {
                    queue.Add(treeEdge.Target);
                }
                continue;
            }
            treeEdges.Sort(bySubtreeSize);
            // A non-tree out-edge, if there is one, closes the rotation. Otherwise one tree edge
            // is popped off the sorted list, made straight and queued here, because the loop below
            // no longer sees it.
            edge = FindNonTreeEdge(node, levels);
            if (edge == null)
            {
                edge = treeEdges.Pop();
                bends[edge] = string.Empty;
                bends[embedding.GetReverse(edge)] = string.Empty;
                queue.Add(edge.Target);
            }
            // Edges.Count exceeds every value given to a tree edge, so after sorting this edge
            // lies last in the node's out-edge order.
            order[edge] = graph.Edges.Count;
            int count = 0;
            foreach (zaldaNia.Layout.Graph.Edge treeEdge in treeEdges)
            {
                // Alternates the sides. In largest-subtree order the values run 0, -1, 2, -3, 4,
                // so the biggest subtree sits in the middle and the others alternate outward, the
                // larger ones nearer the middle.
                int value = ((count % 2 == 1) ? (-count) : count);
                order[treeEdge] = value;
                count++;
            }
            node.SortOutEdges(byOrder);
            treeEdges.Sort(byOrder);
            // Sorted by order, so children with negative values come first, then the one with 0,
            // then the positives.
            zaldaNia.Layout.Graph.Edge[] children = treeEdges.ToArray();
            for (int i = 0; i < children.Length; i++)
            {
                zaldaNia.Layout.Graph.Edge child = children[i];
                queue.Add(child.Target);
                int side = order[child];
                // For children before the middle, the first is straight with angle 1. The rest get
                // a '<' bend (reverse '>'), with angle 1 for the second and 0 after that.
                if (side < 0)
                {
                    if (i == 0)
                    {
                        bends[child] = string.Empty;
                        bends[embedding.GetReverse(child)] = string.Empty;
                        representation.SetAngle(child, 1);
                    }
                    else
                    {
                        bends[child] = "<";
                        bends[embedding.GetReverse(child)] = ">";
                        representation.SetAngle(child, (i == 1) ? 1 : 0);
                    }
                    continue;
                }
                // Children after the middle mirror this: the last is straight with angle 1, and
                // every other one gets '>' (reverse '<') with angle 0.
                if (side > 0)
                {
                    if (i == children.Length - 1)
                    {
                        bends[child] = string.Empty;
                        bends[embedding.GetReverse(child)] = string.Empty;
                        representation.SetAngle(child, 1);
                    }
                    else
                    {
                        bends[child] = ">";
                        bends[embedding.GetReverse(child)] = "<";
                        representation.SetAngle(child, 0);
                    }
                    continue;
                }
                // The middle child, with order 0, is straight; its angle is 2, 1 or 0 when it is
                // first, second or later in the sorted list.
                bends[child] = string.Empty;
                bends[embedding.GetReverse(child)] = string.Empty;
                int angle;
                if (i == 0)
                {
                    angle = 2;
                }
                else if (i == 1)
                {
                    angle = 1;
                }
                else
                {
                    angle = 0;
                }
                representation.SetAngle(child, angle);
            }
            // The closing edge takes the angle left over by the node's out-degree: 4 when it is
            // alone, 2 with one other edge, 2 or 1 with three edges depending on the first child's
            // angle, and 1 for four or more.
            if (node.OutDegree == 1)
            {
                representation.SetAngle(edge, 4);
            }
            else if (node.OutDegree == 2)
            {
                representation.SetAngle(edge, 2);
            }
            else if (node.OutDegree == 3)
            {
                representation.SetAngle(edge, representation.GetAngle(children[0]) == 1 ? 2 : 1);
            }
            else if (node.OutDegree >= 4)
            {
                representation.SetAngle(edge, 1);
            }
        }
        // An edge of the current outer face is taken before CalculateFaces, so the face that
        // contains it can be made outer again afterwards.
        edge = embedding.GetOuterFace().GetEdges().First;
        embedding.CalculateFaces();
        embedding.SetOuterFace(embedding.GetFace(edge));
    }

    /// <summary>
    /// Shapes tree parts before the face pass of iNS6. A single-face embedding is shaped as one
    /// tree rooted at FindCenterNode, and every edge is marked handled. Otherwise each subtree
    /// found over non-temporary edges with at least five nodes is shaped from its first node, and
    /// the out-edges of its other nodes are marked handled, so the face pass leaves them alone.
    /// </summary>
    private static void AssignTreeShapes(zaldaNia.Layout.Graph.LayoutGraph graph, OrthogonalRepresentation representation, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> handled)
    {
        PlanarEmbedding embedding = representation.GetPlanarInformation();
        if (embedding.FaceCount() == 1)
        {
            zaldaNia.Layout.Graph.Node center = FindCenterNode(graph);
            AssignTreeShape(graph, zaldaNia.Utils.Mappers.FromConstant<zaldaNia.Layout.Graph.Node, bool>(true), center, representation, bends);
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                handled[edge] = true;
            }
            return;
        }
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] components = TreeAlgorithms.GetUndirectedSubtrees(graph, zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Edge, bool>(candidate => !embedding.IsTemporary(candidate)));
        foreach (zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> component in components)
        {
            if (component.Count < 5)
            {
                continue;
            }
            // Marks only this component, so BfsLayers in AssignTreeShape stays inside it.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> include = W3.ArrayMappers.CreateNodeMapper(new bool[graph.Nodes.Count]);
            foreach (zaldaNia.Layout.Graph.Node node in component)
            {
                include[node] = true;
            }
            zaldaNia.Layout.Graph.Node first = component.First;
            AssignTreeShape(graph, include, first, representation, bends);
            foreach (zaldaNia.Layout.Graph.Node node in component)
            {
                if (node != first)
                {
                    foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
                    {
                        handled[outEdge] = true;
                    }
                }
            }
            foreach (zaldaNia.Layout.Graph.Node node in component)
            {
                include[node] = false;
            }
        }
    }

    /// <summary>
    /// Builds the flow network, solves it into bends and angles, and optionally refines the result.
    /// jNSB must come before JNSC, which reads and disposes the maps jNSB creates; the network's
    /// cost and label maps are disposed here.
    /// </summary>
    public void G2bF(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends)
    {
        zaldaNia.Layout.Graph.LayoutGraph network = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> costs = network.CreateEdgeDataMap<int>();
        System.Collections.Generic.List<SharedCapacityEdges> constraints = new System.Collections.Generic.List<SharedCapacityEdges>();
        System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> nodeConstraints = new System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>>();
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, string> labels = network.CreateNodeDataMap<string>();
        zaldaNia.Layout.Graph.Node[] terminals = new zaldaNia.Layout.Graph.Node[2];
        // terminals receives the source and the sink; totalSupply is the sum of all supplies, and
        // it is handed on to the solver.
        int totalSupply = jNSB(network, costs, constraints, terminals, labels, nodeConstraints);
        // Gives the network the solver runs on the same abort controller as the planar graph.
        network.Context.LayoutAbortController = planarGraph.Context.LayoutAbortController;
        JNSC(network, totalSupply, costs, terminals, constraints, nodeConstraints, bends, labels);
        // The budget is checked again after the solve, so a slow solve can skip the refinement.
        if (x2al() && P2bb(planarGraph))
        {
            iNS6(bends);
        }
        network.DisposeDataMap(costs);
        network.DisposeDataMap(labels);
    }

    /// <summary>
    /// Refines the decoded shape. c2a2 is applied with a predicate for non-empty bend strings, tree
    /// parts are reshaped, and each face is walked to move angle units between neighbouring
    /// out-edges of a node. Inner faces with more than four edges then get a local search that
    /// shifts angle units between pairs of turns facing the same neighbour face.
    /// </summary>
    protected virtual void iNS6(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends)
    {
        c2a2(orthogonalRepresentation, bends);
        // handled marks edges whose angles are settled. AssignTreeShapes and the walk below set
        // it, and the walk skips marked edges.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> handled = W3.ArrayMappers.CreateEdgeMapper(new bool[planarGraph.Edges.Count]);
        AssignTreeShapes(planarGraph, orthogonalRepresentation, bends, handled);
        // Face position of each edge, filled by NumberFaceEdges for the face being walked and read
        // by GetIndexDistance.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> indices = W3.ArrayMappers.CreateEdgeMapper(new int[planarGraph.Edges.Count]);
        PlanarEmbedding embedding = orthogonalRepresentation.GetPlanarInformation();
        foreach (Face face in embedding.GetFaces())
        {
            // Faces of up to 30 edges are always processed; larger ones only while P2bb holds. The
            // turn search further down sits inside this same condition.
            if (face.GetEdgeCount() <= 30 || P2bb(planarGraph))
            {
                zaldaNia.Layout.Graph.Edge start = FindStartEdge(face, embedding);
                // The angle walk runs only when the start edge has the same face on both sides.
                if (IsSameFaceOnBothSides(start, embedding))
                {
                    NumberFaceEdges(start, indices, embedding);
                    // turn is the running sum of angle and bend turns along the walk, starting
                    // with the start edge's bends; its sign picks how the next angle pair is
                    // split.
                    int turn = GetBendTurn(start, bends);
                    zaldaNia.Layout.Graph.Edge current = NextInFace(start, embedding);
                    // Covers all but two of the face's edges, beginning after start.
                    for (int i = 0; i < face.GetEdgeCount() - 2; i++)
                    {
                        int angle = orthogonalRepresentation.GetAngle(current);
                        zaldaNia.Layout.Graph.Edge next = embedding.GetCyclicNextOutEdge(current);
                        int nextAngle = orthogonalRepresentation.GetAngle(next);
                        // The units current can take while next keeps at least 1. Each split below
                        // sets current to k and next to angle + nextAngle - k, keeping the pair's
                        // sum, and needs available >= k so next stays at 1 or more. Example:
                        // angles 2 and 2 give available 3, and with turn < 0 current becomes 3 and
                        // next 1.
                        int available = angle + nextAngle - 1;
                        zaldaNia.Layout.Graph.Node source = current.Source;
                        // The pair is left alone when current lacks the same face on both sides,
                        // when both angles are at most 1 at a source whose out-degree is not 3,
                        // when next is current itself, or when either edge is handled; the turn
                        // still advances.
                        if (!IsSameFaceOnBothSides(current, embedding) || (angle <= 1 && nextAngle <= 1 && source.OutDegree != 3) || next == current || handled[current] || handled[next])
                        {
                            turn += GetAngleTurn(current, orthogonalRepresentation);
                            turn += GetBendTurn(current, bends);
                            // Four out-edges with non-zero angles reset the running turn to 0.
                            if (CountNonZeroAngles(source, orthogonalRepresentation) == 4)
                            {
                                turn = 0;
                            }
                            current = NextInFace(current, embedding);
                            continue;
                        }
                        // At a source of out-degree 2 with enough room, both angles become 2.
                        if (source.OutDegree == 2 && available >= 2)
                        {
                            orthogonalRepresentation.SetAngle(current, 2);
                            orthogonalRepresentation.SetAngle(next, 2);
                            handled[current] = true;
                            handled[next] = true;
                        }
                        else if (source.OutDegree == 3 && CountNonZeroAngles(source, orthogonalRepresentation) == 3 && IsSameFaceOnBothSides(next, embedding))
                        {
                            if (GetIndexDistance(current, indices, embedding) - GetIndexDistance(next, indices, embedding) > 0)
                            {
                                if (angle == 1 && nextAngle == 2)
                                {
                                    orthogonalRepresentation.SetAngle(current, 2);
                                    orthogonalRepresentation.SetAngle(next, 1);
                                }
                                else if (angle == 1 && nextAngle == 1)
                                {
                                    orthogonalRepresentation.SetAngle(current, 2);
                                    orthogonalRepresentation.SetAngle(embedding.GetCyclicNextOutEdge(next), 1);
                                }
                            }
                            else if (angle == 1 && nextAngle == 2)
                            {
                                orthogonalRepresentation.SetAngle(next, 1);
                                orthogonalRepresentation.SetAngle(embedding.GetCyclicNextOutEdge(next), 2);
                            }
                            else if (angle == 2 && nextAngle == 1)
                            {
                                orthogonalRepresentation.SetAngle(current, 1);
                                orthogonalRepresentation.SetAngle(embedding.GetCyclicNextOutEdge(next), 2);
                            }
                            handled[current] = true;
                            handled[next] = true;
                            handled[embedding.GetCyclicNextOutEdge(next)] = true;
                        }
                        else if (turn > 0)
                        {
                            if (available >= 1)
                            {
                                orthogonalRepresentation.SetAngle(current, 1);
                                orthogonalRepresentation.SetAngle(next, nextAngle + angle - 1);
                                handled[current] = true;
                                handled[next] = true;
                            }
                        }
                        else if (turn < 0)
                        {
                            if (available >= 3)
                            {
                                orthogonalRepresentation.SetAngle(current, 3);
                                orthogonalRepresentation.SetAngle(next, nextAngle + angle - 3);
                                handled[current] = true;
                                handled[next] = true;
                            }
                            else if (available == 2)
                            {
                                orthogonalRepresentation.SetAngle(current, 2);
                                orthogonalRepresentation.SetAngle(next, nextAngle + angle - 2);
                                handled[current] = true;
                                handled[next] = true;
                            }
                        }
                        else if (available >= 2)
                        {
                            orthogonalRepresentation.SetAngle(current, 2);
                            orthogonalRepresentation.SetAngle(next, nextAngle + angle - 2);
                            handled[current] = true;
                            handled[next] = true;
                        }
                        // The turn advances after any change, so it uses current's updated angle.
                        turn += GetAngleTurn(current, orthogonalRepresentation);
                        turn += GetBendTurn(current, bends);
                        if (CountNonZeroAngles(source, orthogonalRepresentation) == 4)
                        {
                            turn = 0;
                        }
                        current = NextInFace(current, embedding);
                    }
                }
                // The outer face and faces with four edges or fewer skip the turn search.
                if (face.GetEdgeCount() <= 4 || face == embedding.GetOuterFace())
                {
                    continue;
                }
                System.Collections.Generic.IList<Face> neighborFaces = new System.Collections.Generic.List<Face>();
                // Groups the turns by the face on the other side of their edge. The null check
                // below creates a face's list the first time that face is seen, and neighborFaces
                // keeps first-seen order.
                System.Collections.Generic.IDictionary<Face, System.Collections.Generic.List<Turn>> turnsByFace = new Myk<Face, System.Collections.Generic.List<Turn>>();
                System.Collections.Generic.IList<Turn> turnList = new System.Collections.Generic.List<Turn>();
                zaldaNia.Layout.Graph.Edge edge = start;
                int position = 0;
                int index = 0;
                // Makes two Turns per edge, at the source and then at the target, with Index
                // counting 0, 1, 2, ... so turns[Index] finds each one. Position adds the edge's
                // angle turn, from the second edge on, before the source turn and its bend turn
                // before the target turn. Example: angle 3 and bend "<" from position 0 give a
                // source turn at 1 and a target turn at 0.
                for (int j = 0; j < face.GetEdgeCount(); j++)
                {
                    if (j > 0)
                    {
                        position += GetAngleTurn(edge, orthogonalRepresentation);
                    }
                    Turn sourceTurn = new Turn(edge, position, index++, orthogonalRepresentation, atSource: true);
                    turnList.Add(sourceTurn);
                    Face oppositeFace = embedding.GetFace(embedding.GetReverse(edge));
                    System.Collections.Generic.List<Turn> faceTurns = turnsByFace[oppositeFace];
                    if (faceTurns == null)
                    {
                        faceTurns = (turnsByFace[oppositeFace] = new System.Collections.Generic.List<Turn>());
                        neighborFaces.Add(oppositeFace);
                    }
                    faceTurns.Add(sourceTurn);
                    position += GetBendTurn(edge, bends);
                    Turn targetTurn = new Turn(edge, position, index++, orthogonalRepresentation, atSource: false);
                    turnList.Add(targetTurn);
                    faceTurns.Add(targetTurn);
                    edge = NextInFace(edge, embedding);
                }
                Turn[] turns = System.Linq.Enumerable.ToArray(turnList);
                foreach (Face neighbor in neighborFaces)
                {
                    // Edges with the same face on both sides point back to this face and are not
                    // searched.
                    if (neighbor == face)
                    {
                        continue;
                    }
                    System.Collections.Generic.List<Turn> neighborTurns = turnsByFace[neighbor];
                    bool changed = true;
                    // At most 10 rounds per neighbour face, stopping early after a round with no
                    // shift.
                    for (int k = 0; k < 10 && changed; k++)
                    {
                        changed = false;
                        // Recomputed each round because shifts change the slacks.
                        TurnPair[] pairs = FindSwapCandidates(neighborTurns);
                        for (int l = 0; l < pairs.Length; l++)
                        {
                            Turn first = pairs[l].First;
                            Turn second = pairs[l].Second;
                            int bestShift = 0;
                            // A pair is searched only when the unshifted cost is positive;
                            // otherwise bestShift stays 0.
                            int bestCost = CalculateCost(first, second, turns, 0);
                            if (bestCost > 0)
                            {
                                // Tries every shift first can take, from -LowerSlack through
                                // UpperSlack, keeping only those second can absorb in the opposite
                                // direction; the strict < keeps the earliest best shift.
                                int shift = -first.LowerSlack;
                                while (shift <= first.UpperSlack)
                                {
                                    if ((shift < 0 && second.UpperSlack >= -shift) || (shift > 0 && second.LowerSlack >= shift))
                                    {
                                        int cost = CalculateCost(first, second, turns, shift);
                                        if (cost < bestCost)
                                        {
                                            bestCost = cost;
                                            bestShift = shift;
                                        }
                                    }
                                    shift++;
                                }
                            }
                            if (bestShift != 0)
                            {
                                // Each ShiftAngle keeps the sum of the two angles it touches at
                                // its node.
                                ShiftAngle(first, bestShift, orthogonalRepresentation);
                                ShiftAngle(second, -bestShift, orthogonalRepresentation);
                                // Rebuilds the positions and slacks of the whole face with the
                                // rule used when the turns were made, two turns per step; the
                                // inner ++m relies on source and target turns alternating.
                                position = turns[0].Position;
                                for (int m = 0; m < turns.Length; m++)
                                {
                                    Turn sourceSide = turns[m];
                                    if (m > 0)
                                    {
                                        position += GetAngleTurn(sourceSide.Edge, orthogonalRepresentation);
                                    }
                                    sourceSide.Position = position;
                                    sourceSide.UpdateSlack();
                                    position += GetBendTurn(sourceSide.Edge, bends);
                                    Turn targetSide = turns[++m];
                                    targetSide.Position = position;
                                    targetSide.UpdateSlack();
                                }
                                changed = true;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves delta angle units between two consecutive angles at one node, keeping their sum. A
    /// source turn raises the edge's own angle and lowers the next out-edge's angle; a target turn
    /// works at the reverse edge, lowering it and raising the out-edge after it. Example: a source
    /// turn with angles 2 and 1 and delta -1 leaves 1 and 2.
    /// </summary>
    private static void ShiftAngle(Turn turn, int delta, OrthogonalRepresentation representation)
    {
        PlanarEmbedding embedding = representation.GetPlanarInformation();
        if (turn.IsAtSource())
        {
            representation.SetAngle(turn.Edge, representation.GetAngle(turn.Edge) + delta);
            zaldaNia.Layout.Graph.Edge next = embedding.GetCyclicNextOutEdge(turn.Edge);
            representation.SetAngle(next, representation.GetAngle(next) - delta);
            return;
        }
        zaldaNia.Layout.Graph.Edge reverse = embedding.GetReverse(turn.Edge);
        representation.SetAngle(reverse, representation.GetAngle(reverse) - delta);
        zaldaNia.Layout.Graph.Edge following = embedding.GetCyclicNextOutEdge(reverse);
        representation.SetAngle(following, representation.GetAngle(following) + delta);
    }

    /// <summary>
    /// Returns ordered pairs from one neighbour face's turns, where the earlier turn has some slack
    /// and CanSwap accepts the pair. The list was filled in walk order, so First.Index is always
    /// below Second.Index.
    /// </summary>
    private TurnPair[] FindSwapCandidates(System.Collections.Generic.IList<Turn> candidates)
    {
        System.Collections.Generic.IList<TurnPair> pairs = new System.Collections.Generic.List<TurnPair>();
        Turn[] turns = System.Linq.Enumerable.ToArray(candidates);
        for (int i = 0; i < turns.Length - 1; i++)
        {
            Turn first = turns[i];
            if (first.LowerSlack > 0 || first.UpperSlack > 0)
            {
                for (int j = i + 1; j < turns.Length; j++)
                {
                    Turn second = turns[j];
                    if (Turn.CanSwap(first, second))
                    {
                        pairs.Add(new TurnPair(first, second));
                    }
                }
            }
        }
        return System.Linq.Enumerable.ToArray(pairs);
    }

    /// <summary>
    /// Scores the turns after first up to second, adding shift to their positions but leaving
    /// second as is when it is a source turn. Each turn costs 1 if it rises above the previous
    /// position, plus its position when above 0, how far it lies below -4, and how far it falls
    /// outside the range spanned by first and second. Example: first at 0, one turn at 1 and second
    /// at -2 with no shift cost 1 + 1 + 1 = 3.
    /// </summary>
    private static int CalculateCost(Turn first, Turn second, Turn[] turns, int shift)
    {
        int min = System.Math.Min(first.Position, second.Position);
        int max = System.Math.Max(first.Position, second.Position);
        int previous = turns[first.Index].Position;
        if (first.IsAtSource())
        {
            previous += shift;
        }
        int cost = 0;
        for (int i = first.Index + 1; i <= second.Index; i++)
        {
            Turn turn = turns[i];
            int position = ((i == second.Index && second.IsAtSource()) ? turn.Position : (turn.Position + shift));
            if (position > previous)
            {
                cost++;
            }
            if (position > 0)
            {
                cost += position;
            }
            else if (position < -4)
            {
                cost += System.Math.Abs(position + 4);
            }
            if (position < min)
            {
                cost += min - position;
            }
            else if (position > max)
            {
                cost += position - max;
            }
            previous = position;
        }
        return cost;
    }

    /// <summary>
    /// Absolute gap between the face numbers of an edge and of its reverse, as written by
    /// NumberFaceEdges. Example: numbers 2 and 7 give 5.
    /// </summary>
    private static int GetIndexDistance(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> indices, PlanarEmbedding embedding)
    {
        zaldaNia.Layout.Graph.Edge reverse = embedding.GetReverse(edge);
        return System.Math.Abs(indices[edge] - indices[reverse]);
    }

    /// <summary>
    /// Counts the out-edges of node whose angle is above 0.
    /// </summary>
    private static int CountNonZeroAngles(zaldaNia.Layout.Graph.Node node, OrthogonalRepresentation representation)
    {
        int count = 0;
        foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
        {
            if (representation.GetAngle(outEdge) > 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Numbers the face walk from start as 0, 1, 2, ... until the walk returns to start.
    /// </summary>
    private static void NumberFaceEdges(zaldaNia.Layout.Graph.Edge start, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> indices, PlanarEmbedding embedding)
    {
        int index = 0;
        indices[start] = index++;
        for (zaldaNia.Layout.Graph.Edge edge = NextInFace(start, embedding); edge != start; edge = NextInFace(edge, embedding))
        {
            indices[edge] = index++;
        }
    }

    /// <summary>
    /// Returns the angle minus 2 for angles 0 through 4, so 2 means no turn; any other value gives
    /// 0.
    /// </summary>
    private static int GetAngleTurn(zaldaNia.Layout.Graph.Edge edge, OrthogonalRepresentation representation)
    {
        int angle = representation.GetAngle(edge);
        if (angle == 1)
        {
            return -1;
        }
        if (angle == 3)
        {
            return 1;
        }
        if (angle == 4)
        {
            return 2;
        }
        if (angle == 0)
        {
            return -2;
        }
        return 0;
    }

    /// <summary>
    /// Net turn of a bend string: '&lt;' counts -1, '&gt;' counts +1 and other characters 0; null
    /// or empty gives 0. Example: "&lt;&lt;&gt;" gives -1.
    /// </summary>
    private static int GetBendTurn(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends)
    {
        string text = bends[edge];
        if (text == null || text.Length == 0)
        {
            return 0;
        }
        int turn = 0;
        for (int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '<':
                    turn--;
                    break;
                case '>':
                    turn++;
                    break;
            }
        }
        return turn;
    }

    /// <summary>
    /// Next edge of the face walk: cross to the reverse edge and take the cyclic next out-edge at
    /// its source.
    /// </summary>
    private static zaldaNia.Layout.Graph.Edge NextInFace(zaldaNia.Layout.Graph.Edge edge, PlanarEmbedding embedding)
    {
        return embedding.GetCyclicNextOutEdge(embedding.GetReverse(edge));
    }

    /// <summary>
    /// Prefers an edge with the same face on both sides whose source has degree 2. Failing that it
    /// takes the last such edge, and failing that the face's first edge.
    /// </summary>
    private static zaldaNia.Layout.Graph.Edge FindStartEdge(Face face, PlanarEmbedding embedding)
    {
        zaldaNia.Layout.Graph.Edge result = face.GetEdges().First;
        foreach (zaldaNia.Layout.Graph.Edge edge in face.GetEdges())
        {
            if (IsSameFaceOnBothSides(edge, embedding))
            {
                if (edge.Source.Degree == 2)
                {
                    return edge;
                }
                result = edge;
            }
        }
        return result;
    }

    /// <summary>
    /// True when both sides of the edge border the same face.
    /// </summary>
    private static bool IsSameFaceOnBothSides(zaldaNia.Layout.Graph.Edge edge, PlanarEmbedding embedding)
    {
        return embedding.GetFace(edge) == embedding.GetFace(embedding.GetReverse(edge));
    }

    /// <summary>
    /// Cost of one unit of bend flow across the edge. With a provider, an inserted edge is looked
    /// up through its reverse edge and the weight is multiplied by D2pV plus one, so a weight of 3
    /// and a D2pV of 2 give 9. The planar information must be a PlanarizationInfo, or the cast
    /// throws.
    /// </summary>
    private int GetEdgeCost(zaldaNia.Layout.Graph.Edge edge)
    {
        int cost = ((PlanarizationInfo)orthogonalRepresentation.GetPlanarInformation()).GetPrimaryWeight(edge);
        if (b2aX() == null)
        {
            return cost;
        }
        zaldaNia.Layout.Graph.Edge original = (orthogonalRepresentation.IsInsertedEdge(edge) ? orthogonalRepresentation.GetReverseEdge(edge) : edge);
        return (b2aX().D2pV(original) + 1) * cost;
    }

    /// <summary>
    /// Creates the flow network and sets capacity constraints.
    /// </summary>
    /// <returns>The total supply of the source terminal.</returns>
    protected virtual int jNSB(zaldaNia.Layout.Graph.LayoutGraph network, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeWeightMap, System.Collections.Generic.List<SharedCapacityEdges> constraintList, zaldaNia.Layout.Graph.Node[] terminals, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, string> nodeLabelMap, System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> nodeConstraintList)
    {
        // These planar-graph maps and the two network maps below are read and disposed in JNSC, so
        // they are recreated for every solve.
        N2ai = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        G2aD = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        m2ar = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        B2aG = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        v2aQ = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        // nodeVertices and faceVertices map each node and each face to its network vertex;
        // nodeVertices is disposed at the end.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> nodeVertices = planarGraph.CreateNodeDataMap<zaldaNia.Layout.Graph.Node>();
        zaldaNia.Utils.IMapper<Face, zaldaNia.Layout.Graph.Node> faceVertices = orthogonalRepresentation.CreateFaceMap<zaldaNia.Layout.Graph.Node>();
        k2aw = network.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        s2aj = network.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
        // Source S and sink T; every supply arc leaves S and every demand arc enters T.
        zaldaNia.Layout.Graph.Node source = network.CreateNode();
        nodeLabelMap[source] = "S";
        zaldaNia.Layout.Graph.Node sink = network.CreateNode();
        nodeLabelMap[sink] = "T";
        terminals[0] = source;
        terminals[1] = sink;
        int totalSupply = 0;
        foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
        {
            zaldaNia.Layout.Graph.Node nodeVertex = network.CreateNode();
            nodeLabelMap[nodeVertex] = "V(" + node + ")";
            nodeVertices[node] = nodeVertex;
            // A node of in-degree d below 4 gets supply 4 - d from S, counted in totalSupply, and
            // one above 4 sends d - 4 to T. Example: degree 1 gives a supply of 3, degree 6 a
            // demand of 2, and degree 4 neither.
            if (node.InDegree < 4)
            {
                zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source, nodeVertex);
                edgeWeightMap[supplyEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(supplyEdge, 4 - node.InDegree));
                totalSupply += 4 - node.InDegree;
            }
            if (node.InDegree > 4)
            {
                zaldaNia.Layout.Graph.Edge demandEdge = network.CreateEdge(nodeVertex, sink);
                edgeWeightMap[demandEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(demandEdge, node.InDegree - 4));
            }
        }
        int faceIndex = 0;
        foreach (Face face in orthogonalRepresentation.Faces())
        {
            zaldaNia.Layout.Graph.Node faceVertex = network.CreateNode();
            nodeLabelMap[faceVertex] = "F(" + faceIndex++ + ")";
            // Inner faces with fewer than four edges get supply 4 - n, inner faces with more send
            // n - 4 to T, and the outer face sends n + 4. Example: an inner triangle supplies 1,
            // and an outer face of 6 edges takes 10.
            if (face.GetEdges().Count < 4 && orthogonalRepresentation.GetOuterFace() != face)
            {
                zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source, faceVertex);
                edgeWeightMap[supplyEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(supplyEdge, 4 - face.GetEdges().Count));
                totalSupply += 4 - face.GetEdges().Count;
            }
            if (face.GetEdges().Count > 4 && orthogonalRepresentation.GetOuterFace() != face)
            {
                zaldaNia.Layout.Graph.Edge demandEdge = network.CreateEdge(faceVertex, sink);
                edgeWeightMap[demandEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(demandEdge, face.GetEdges().Count - 4));
            }
            if (orthogonalRepresentation.GetOuterFace() == face)
            {
                zaldaNia.Layout.Graph.Edge outerEdge = network.CreateEdge(faceVertex, sink);
                edgeWeightMap[outerEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(outerEdge, face.GetEdges().Count + 4));
            }
            faceVertices[face] = faceVertex;
        }
        foreach (Face face in orthogonalRepresentation.Faces())
        {
            zaldaNia.Layout.Graph.Node faceVertex = faceVertices[face];
            foreach (zaldaNia.Layout.Graph.Edge faceEdge in face.GetEdges())
            {
                zaldaNia.Layout.Graph.Node nodeVertex = nodeVertices[faceEdge.Source];
                // Sources with more than four out-edges get no direct angle arc, so N2ai stays
                // null and JNSC reads zero direct angle flow.
                if (faceEdge.Source.OutDegree <= 4)
                {
                    zaldaNia.Layout.Graph.Edge angleEdge = network.CreateEdge(nodeVertex, faceVertex);
                    edgeWeightMap[angleEdge] = r2aT;
                    // Nodes that IsOriginal selects get a capacity of 0 on their angle arcs. Every other
                    // node gets 3, so that together with the +1 in JNSC an angle never exceeds 4.
                    if (orthogonalRepresentation.IsOriginal(faceEdge.Source))
                    {
                        constraintList.Add(new SharedCapacityEdges(angleEdge, 0));
                    }
                    else
                    {
                        constraintList.Add(new SharedCapacityEdges(angleEdge, 3));
                    }
                    N2ai[faceEdge] = angleEdge;
                }
                // Every face edge also gets a bend arc from its face into the face of its reverse
                // edge, costed by GetEdgeCost, with a capacity of 10000.
                Face oppositeFace = orthogonalRepresentation.GetFace(orthogonalRepresentation.GetReverseEdge(faceEdge));
                zaldaNia.Layout.Graph.Node target = faceVertices[oppositeFace];
                zaldaNia.Layout.Graph.Edge bendEdge = network.CreateEdge(faceVertex, target);
                edgeWeightMap[bendEdge] = GetEdgeCost(faceEdge);
                m2ar[faceEdge] = bendEdge;
                constraintList.Add(new SharedCapacityEdges(bendEdge, 10000));
            }
        }
        // Per-out-edge angle vertices of the nodes built below; they are needed only while wiring
        // and are disposed before returning.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> angleVertices = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
        foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
        {
            // Nodes that IsOriginal selects are always skipped here. When l2av is set, nodes with
            // in-degree up to four are skipped as well, so only nodes of higher degree get the
            // extra construction that follows.
            if (orthogonalRepresentation.IsOriginal(node) || (l2av && node.InDegree <= 4))
            {
                continue;
            }
            zaldaNia.Layout.Graph.Node nodeVertex = nodeVertices[node];
            zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.OutEdges.GetCursor();
            cursor.ToFirst();
            // One angle vertex per out-edge, draining into the node vertex through a capacity-1
            // arc recorded in G2aD.
            while (cursor.Ok)
            {
                zaldaNia.Layout.Graph.Node angleVertex = network.CreateNode();
                Face face = orthogonalRepresentation.GetFace(cursor.Current);
                nodeLabelMap[angleVertex] = "H(" + node + "," + nodeLabelMap[faceVertices[face]] + ")";
                angleVertices[cursor.Current] = angleVertex;
                zaldaNia.Layout.Graph.Edge angleEdge = network.CreateEdge(angleVertex, nodeVertex);
                edgeWeightMap[angleEdge] = r2aT;
                constraintList.Add(new SharedCapacityEdges(angleEdge, 1));
                G2aD[cursor.Current] = angleEdge;
                cursor.Next();
            }
            cursor.ToFirst();
            zaldaNia.Layout.Graph.Edge current = cursor.Current;
            zaldaNia.Layout.Graph.Edge previous = null;
            zaldaNia.Layout.Graph.Edge lastLeft = null;
            zaldaNia.Layout.Graph.Edge firstLeft = null;
            zaldaNia.Layout.Graph.Edge lastRight = null;
            zaldaNia.Layout.Graph.Edge firstRight = null;
            System.Collections.Generic.List<SharedCapacityEdges> angleConstraints = new System.Collections.Generic.List<SharedCapacityEdges>();
            // Walks the node's out-edges again in pairs: previous is the edge read in the last
            // step, and current is read after mXNt.QXNq has been applied to the cursor.
            for (int i = 0; i < node.OutDegree; i++)
            {
                mXNt.QXNq(cursor);
                previous = current;
                current = cursor.Current;
                Face currentFace = orthogonalRepresentation.GetFace(current);
                Face previousFace = orthogonalRepresentation.GetFace(previous);
                zaldaNia.Layout.Graph.Node leftVertex = network.CreateNode();
                zaldaNia.Layout.Graph.Node rightVertex = network.CreateNode();
                nodeLabelMap[leftVertex] = "NC-L (" + previous.Target + "," + node + ")";
                nodeLabelMap[rightVertex] = "NC-R (" + previous.Target + "," + node + ")";
                // Both arcs of a pair cost what a bend on previous costs: the left arc runs from
                // current's face into previous's angle vertex, the right one from previous's face
                // into current's angle vertex.
                int cost = GetEdgeCost(previous);
                zaldaNia.Layout.Graph.Edge leftEdge = network.CreateEdge(faceVertices[currentFace], angleVertices[previous]);
                edgeWeightMap[leftEdge] = cost;
                v2aQ[previous] = leftEdge;
                zaldaNia.Layout.Graph.Edge rightEdge = network.CreateEdge(faceVertices[previousFace], angleVertices[current]);
                edgeWeightMap[rightEdge] = cost;
                B2aG[previous] = rightEdge;
                if (lastLeft != null)
                {
                    s2aj[leftEdge] = lastLeft;
                    k2aw[lastLeft] = leftEdge;
                }
                if (lastRight != null)
                {
                    k2aw[rightEdge] = lastRight;
                    s2aj[lastRight] = rightEdge;
                }
                lastRight = rightEdge;
                lastLeft = leftEdge;
                if (firstRight == null)
                {
                    firstRight = lastRight;
                }
                if (firstLeft == null)
                {
                    firstLeft = lastLeft;
                }
                // One shared capacity of 1 over the pair's left and right arcs; the constraint is
                // also kept per node in angleConstraints for the solver.
                SharedCapacityEdges constraint = new SharedCapacityEdges(1);
                constraint.m2KT(rightEdge);
                constraint.m2KT(leftEdge);
                constraintList.Add(constraint);
                angleConstraints.Add(constraint);
            }
            nodeConstraintList.Add(angleConstraints);
            // Joins the ends so both chains are cyclic.
            s2aj[firstLeft] = lastLeft;
            k2aw[lastLeft] = firstLeft;
            k2aw[firstRight] = lastRight;
            s2aj[lastRight] = firstRight;
        }
        planarGraph.DisposeDataMap(angleVertices);
        planarGraph.DisposeDataMap(nodeVertices);
        return totalSupply;
    }

    /// <summary>
    /// Solves the min-cost flow problem and stores the bends of each edge and the angle at its source.
    /// Returns the objective value of the solution of the min-cost flow problem.
    /// </summary>
    protected virtual double JNSC(zaldaNia.Layout.Graph.LayoutGraph network, int totalEdgeLength, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeWeightMap, zaldaNia.Layout.Graph.Node[] terminals, System.Collections.Generic.List<SharedCapacityEdges> constraintList, System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> nodeConstraintList, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, string> nodeLabels)
    {
        // Flow per network arc, as written by the solver.
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flow = network.CreateEdgeDataMap<int>();
        double result = -1.0;
        // Within the time limit the configured solver is used. Once the limit or an abort is hit,
        // a new SimpleMinCostFlowSolver is used instead.
        if (P2bb(planarGraph))
        {
            // terminals[0] is S and terminals[1] is T; totalEdgeLength carries the total supply
            // from jNSB, and s2aj and k2aw are passed along with both constraint lists.
            result = T2an.XNSc(network, terminals[0], terminals[1], edgeWeightMap, flow, totalEdgeLength, constraintList, nodeConstraintList, s2aj, k2aw);
        }
        else
        {
            result = new SimpleMinCostFlowSolver().XNSc(network, terminals[0], terminals[1], edgeWeightMap, flow, totalEdgeLength, constraintList, nodeConstraintList, s2aj, k2aw);
        }
        // Each edge's bend string lists, in order, its own right and left arc flows, the bend
        // flows across it in both directions, and its reverse's left and right arc flows. Example:
        // a bend flow of 2 on the edge's own arc with all else 0 gives "<<", while a flow of 1 on
        // the reverse's arc gives ">".
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(12);
        foreach (zaldaNia.Layout.Graph.Edge edge in planarGraph.Edges)
        {
            zaldaNia.Layout.Graph.Edge reverse = orthogonalRepresentation.GetReverseEdge(edge);
            stringBuilder.Length = 0;
            zaldaNia.Layout.Graph.Edge leftEdge = v2aQ[edge];
            int leftFlow = ((leftEdge != null) ? flow[leftEdge] : 0);
            zaldaNia.Layout.Graph.Edge rightEdge = B2aG[edge];
            int rightFlow = ((rightEdge != null) ? flow[rightEdge] : 0);
            k2a7(stringBuilder, rightFlow, '<');
            k2a7(stringBuilder, leftFlow, '>');
            int bendFlow = flow[m2ar[edge]];
            int reverseBendFlow = flow[m2ar[reverse]];
            k2a7(stringBuilder, reverseBendFlow, '>');
            k2a7(stringBuilder, bendFlow, '<');
            zaldaNia.Layout.Graph.Edge reverseLeftEdge = v2aQ[reverse];
            int reverseLeftFlow = ((reverseLeftEdge != null) ? flow[reverseLeftEdge] : 0);
            zaldaNia.Layout.Graph.Edge reverseRightEdge = B2aG[reverse];
            int reverseRightFlow = ((reverseRightEdge != null) ? flow[reverseRightEdge] : 0);
            k2a7(stringBuilder, reverseLeftFlow, '<');
            k2a7(stringBuilder, reverseRightFlow, '>');
            c2aJ += stringBuilder.Length;
            bends[edge] = stringBuilder.ToString();
            zaldaNia.Layout.Graph.Edge angleEdge = N2ai[edge];
            int angleFlow = ((angleEdge != null) ? flow[angleEdge] : 0);
            zaldaNia.Layout.Graph.Edge reducingEdge = G2aD[edge];
            int reducingFlow = ((reducingEdge != null) ? flow[reducingEdge] : 0);
            // Angle at the edge's source: one plus the direct angle flow minus the flow out of its
            // angle vertex. Example: a direct flow of 1 and nothing through the angle vertex give
            // 2; no direct arc and one unit through the angle vertex give 0.
            orthogonalRepresentation.SetAngle(edge, angleFlow - reducingFlow + 1);
        }
        c2aJ /= 2;
        // The maps from jNSB are disposed here, so JNSC cannot run again without a fresh jNSB.
        planarGraph.DisposeDataMap(N2ai);
        planarGraph.DisposeDataMap(G2aD);
        planarGraph.DisposeDataMap(m2ar);
        planarGraph.DisposeDataMap(B2aG);
        planarGraph.DisposeDataMap(v2aQ);
        network.DisposeDataMap(flow);
        network.DisposeDataMap(s2aj);
        network.DisposeDataMap(k2aw);
        return result;
    }

    /// <summary>
    /// Passes s2Fp.l2FF the graph, the representation, a predicate true for edges whose bend string
    /// is non-null and non-empty, and the bend strings themselves.
    /// </summary>
    protected void c2a2(OrthogonalRepresentation representation, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> bends)
    {
        s2Fp.l2FF(planarGraph, representation, zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Edge, bool>(edge =>
        {
            string text = bends[edge];
            if (text != null)
            {
                return text.Length > 0;
            }
            return false;
        }), bends);
    }

    /// <summary>
    /// Appends character count times; a count of zero or less appends nothing.
    /// </summary>
    protected static void k2a7(System.Text.StringBuilder builder, int count, char character)
    {
        for (int i = 0; i < count; i++)
        {
            builder.Append(character);
        }
    }

    /// <summary>
    /// Splits the out-edges of a node that leave in one direction by whether IsPositiveTurn holds
    /// for the turn after their first segment.
    /// </summary>
    private sealed class SidePartition
    {
        internal readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> Positive;

        internal readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> Negative;

        private SidePartition(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> positive, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> negative)
        {
            Positive = positive;
            Negative = negative;
        }

        /// <summary>
        /// An out-edge ending at a node selected by IsBend is judged together with the edge that
        /// follows that node. A one-character edge to any other node is set aside as the straight
        /// edge, and a second such edge throws; longer shapes are judged by their first two
        /// characters.
        /// </summary>
        internal static SidePartition Create(zaldaNia.Layout.Graph.Node node, OrthogonalDirection direction, OrthogonalRepresentation representation)
        {
            zaldaNia.Layout.Graph.Edge straightEdge = null;
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> positive = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> negative = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            PlanarEmbedding embedding = representation.GetPlanarInformation();
            foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
            {
                if (!representation.GetFirstDirection(outEdge).IsSameAs(direction))
                {
                    continue;
                }
                string text = representation.GetShape(outEdge);
                if (representation.IsBend(outEdge.Target))
                {
                    zaldaNia.Layout.Graph.Edge reverse = embedding.GetReverse(outEdge);
                    if (IsPositiveDummyPair(outEdge, embedding.GetCyclicNextOutEdge(reverse), representation))
                    {
                        positive.Add(outEdge);
                    }
                    else
                    {
                        negative.Add(outEdge);
                    }
                }
                else if (text.Length == 1)
                {
                    if (straightEdge != null)
                    {
                        throw new System.InvalidOperationException();
                    }
                    straightEdge = outEdge;
                }
                else if (IsPositiveBend(text))
                {
                    positive.Add(outEdge);
                }
                else
                {
                    negative.Add(outEdge);
                }
            }
            return new SidePartition(positive, negative);
        }

        /// <summary>
        /// Throws unless first ends at a node selected by IsBend, has a one-character shape, and
        /// second starts where first ends.
        /// </summary>
        private static bool IsPositiveDummyPair(zaldaNia.Layout.Graph.Edge first, zaldaNia.Layout.Graph.Edge second, OrthogonalRepresentation representation)
        {
            if (!representation.IsBend(first.Target) || representation.GetShape(first).Length != 1 || first.Target != second.Source)
            {
                throw new System.InvalidOperationException();
            }
            return IsPositiveTurn(representation.GetFirstDirection(first), representation.GetFirstDirection(second));
        }

        /// <summary>
        /// Throws for shapes shorter than two characters.
        /// </summary>
        private static bool IsPositiveBend(string text)
        {
            if (text.Length < 2)
            {
                throw new System.InvalidOperationException();
            }
            return IsPositiveTurn(OrthogonalDirection.FromCharacter(text[0]), OrthogonalDirection.FromCharacter(text[1]));
        }

        /// <summary>
        /// A positive turn is one quarter step in a fixed rotation: Up becomes Left, Left becomes
        /// Down, Down becomes Right, and anything else becomes Up.
        /// </summary>
        private static bool IsPositiveTurn(OrthogonalDirection from, OrthogonalDirection to)
        {
            if (OrthogonalDirection.Up.IsSameAs(from))
            {
                return OrthogonalDirection.Left.IsSameAs(to);
            }
            if (OrthogonalDirection.Down.IsSameAs(from))
            {
                return OrthogonalDirection.Right.IsSameAs(to);
            }
            if (OrthogonalDirection.Left.IsSameAs(from))
            {
                return OrthogonalDirection.Down.IsSameAs(to);
            }
            return OrthogonalDirection.Up.IsSameAs(to);
        }
    }

    /// <summary>
    /// A pair found by FindSwapCandidates; First comes earlier in the face walk than Second.
    /// </summary>
    private sealed class TurnPair
    {
        internal readonly Turn First;

        internal readonly Turn Second;

        internal TurnPair(Turn first, Turn second)
        {
            First = first;
            Second = second;
        }
    }

    /// <summary>
    /// One corner of the face walk in iNS6, at either an edge's source or its target, holding its
    /// running turn position and how far its angle pair can shift.
    /// </summary>
    private sealed class Turn
    {
        internal readonly zaldaNia.Layout.Graph.Edge Edge;

        /// <summary>
        /// Running turn total at this corner; iNS6 rewrites it after every shift.
        /// </summary>
        internal int Position;

        internal int LowerSlack;

        internal int UpperSlack;

        /// <summary>
        /// Position of this turn in the array iNS6 builds, which CalculateCost uses to find the
        /// turns between two corners.
        /// </summary>
        internal readonly int Index;

        private readonly bool atSource;

        private readonly OrthogonalRepresentation representation;

        internal Turn(zaldaNia.Layout.Graph.Edge edge, int position, int index, OrthogonalRepresentation representation, bool atSource)
        {
            Edge = edge;
            Position = position;
            Index = index;
            this.representation = representation;
            this.atSource = atSource;
            UpdateSlack();
        }

        /// <summary>
        /// Accepts turns on different edges when first can lower and second can raise, or first can
        /// raise and second can lower, which matches the shift directions tried in iNS6.
        /// </summary>
        internal static bool CanSwap(Turn first, Turn second)
        {
            if (first.Edge != second.Edge)
            {
                if (first.LowerSlack <= 0 || second.UpperSlack <= 0)
                {
                    if (first.UpperSlack > 0)
                    {
                        return second.LowerSlack > 0;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        internal bool IsAtSource()
        {
            return atSource;
        }

        /// <summary>
        /// Slack is how many units an angle can give up before it drops to 1. A source turn takes
        /// its lower slack from the edge's angle and its upper slack from the next out-edge's. A
        /// target turn takes its upper slack from the reverse edge's angle and its lower slack from
        /// the out-edge after it, matching the signs ShiftAngle uses. Example: angles 3 and 1 give
        /// slacks 2 and 0.
        /// </summary>
        internal void UpdateSlack()
        {
            if (IsAtSource())
            {
                int angle = representation.GetAngle(Edge);
                zaldaNia.Layout.Graph.Edge next = representation.GetPlanarInformation().GetCyclicNextOutEdge(Edge);
                int nextAngle = representation.GetAngle(next);
                LowerSlack = angle - 1;
                UpperSlack = nextAngle - 1;
            }
            else
            {
                zaldaNia.Layout.Graph.Edge reverse = representation.GetPlanarInformation().GetReverse(Edge);
                int reverseAngle = representation.GetAngle(reverse);
                zaldaNia.Layout.Graph.Edge following = representation.GetPlanarInformation().GetCyclicNextOutEdge(reverse);
                int followingAngle = representation.GetAngle(following);
                UpperSlack = reverseAngle - 1;
                LowerSlack = followingAngle - 1;
            }
        }
    }

    static OrthogonalShapeFlowSolver()
    {
        r2aT = 16;
    }
}

/*
 * Replaces each group node of a planar embedding with a ring of dummy nodes, and provides the
 * visitor trees and traversals that this work and bundle finding run over. GroupNodeRingReplacer
 * walks the hierarchy from the embedding data and moves each group's child edge pairs onto dummies
 * joined by fixed ring edges. It then builds a PlanarizationInfo whose listeners keep padding,
 * margin and group maps in step, and Merge undoes all of it. Lgd1 builds a GroupVisitorTree from
 * graph nesting, and MirrorTree pairs visitor nodes with created nodes. GroupwiseBundleFinder
 * reinserts each group's members to collect connecting edges or to test connectivity.
 */
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// fNib does the replacement and must run before dNiK or Merge is used, because the router they
    /// work on is only set there. Merge reverses the work and restores the rerouted edges.
    /// </summary>
    internal sealed class GroupNodeRingReplacer : O2hm
    {
        /// <summary>
        /// Context keys for the per-edge padding map, the per-edge margin map and the edge-to-group
        /// map. The constructor registers a map under each key in use, and Merge removes those
        /// registrations.
        /// </summary>
        public static readonly zaldaNia.Layout.Graph.EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>> f2zq = bXdP.xXgk;
        public static readonly zaldaNia.Layout.Graph.EdgeDataKey<System.Nullable<zaldaNia.Geometry.InsetsD>> U2zk = bXdP.JXgq;
        public static readonly zaldaNia.Layout.Graph.EdgeDataKey<zaldaNia.Layout.Graph.Node> V2zh = bXdP.QXgt;
        private readonly PlanarEmbeddingData data;
        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
        private readonly GroupVisitorTree groupTree;
        private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reroutedEdges;
        /// <summary>
        /// Read from the graph context and may be null. When it is null, no edge padding map is
        /// created and ring edges carry no padding.
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.InsetsD>> groupNodePadding;
        /// <summary>
        /// Read from the graph context and may be null. When it is null, no edge margin map is
        /// created and ring edges carry no margins.
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.InsetsD>> nodeMargins;
        /// <summary>
        /// Created only when groupNodePadding exists. It holds, for each ring edge, a copy of its
        /// group's padding.
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, System.Nullable<zaldaNia.Geometry.InsetsD>> edgePadding;
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, System.Nullable<zaldaNia.Geometry.InsetsD>> edgeMargins;
        /// <summary>
        /// Maps each ring edge and its reverse to the group node they replaced. Unlike the padding
        /// and margin maps, this map is always created.
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> edgeGroups;
        /// <summary>
        /// Listeners that copy map values across the router's edge splits and merges. fNib sets
        /// each one only when its matching map exists.
        /// </summary>
        private IEdgeChangeListener paddingListener;
        private IEdgeChangeListener marginListener;
        /// <summary>
        /// Optional extra listener set through jNiH. It is added to the router in fNib and removed
        /// from it in Merge, alongside the map listeners.
        /// </summary>
        private BusComponentAssigner listener;

        /// <summary>
        /// Created in fNib and null until then.
        /// </summary>
        private PlanarizationInfo router;

        /// <param name="edges">an yList of edges to be rerouted.</param>
        public GroupNodeRingReplacer(PlanarEmbeddingData data, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
        {
            // The edge maps are registered in the graph context at construction, so they exist
            // from here until Merge removes them.
            this.data = data;
            reroutedEdges = edges;

            graph = data.GetGraph();
            groupNodePadding = graph.Context.GetItemData<System.Nullable<zaldaNia.Geometry.InsetsD>>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey);
            if (groupNodePadding != null)
            {
                // The padding map is a graph data map, so Merge disposes it through the graph.
                edgePadding = graph.CreateEdgeDataMap<System.Nullable<zaldaNia.Geometry.InsetsD>>();
                graph.Context.AddItemData<System.Nullable<zaldaNia.Geometry.InsetsD>>(f2zq, edgePadding);
            }
            nodeMargins = graph.Context.GetItemData<System.Nullable<zaldaNia.Geometry.InsetsD>>(zaldaNia.Layout.LayoutKeys.NodeMarginDataKey);
            if (nodeMargins != null)
            {
                // The margin map comes from Mappers rather than from the graph, so Merge only
                // clears the reference instead of disposing it.
                edgeMargins = zaldaNia.Utils.Mappers.CreateEdgeMapper<System.Nullable<zaldaNia.Geometry.InsetsD>>();
                graph.Context.AddItemData<System.Nullable<zaldaNia.Geometry.InsetsD>>(U2zk, edgeMargins);
            }
            edgeGroups = graph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
            graph.Context.AddItemData<zaldaNia.Layout.Graph.Node>(V2zh, edgeGroups);
            // The hierarchy decides which group nodes GroupNodeSplitter replaces.
            groupTree = data.GetHierarchy();
        }

        public void jNiH(BusComponentAssigner value)
        {
            // Must be set before fNib for the listener to be attached to the router.
            listener = value;
        }

        public void eNin(PlanarizationInfo value)
        {
        }

        public void ENiv(int value)
        {
        }

        /// <summary>
        /// Order matters here. Edges are rerouted and out-edges classified before groups are split,
        /// the dummy edges are sorted afterwards, and only then is the PlanarizationInfo built, so
        /// it sees the finished rings.
        /// </summary>
        public void fNib()
        {
            // vg2I.gg26 receives the embedding data and the edges given to the constructor.
            // EdgePathRestorer.Restore gets the same pair at the end of Merge.
            vg2I.gg26(data, reroutedEdges);
            data.ClassifyAllOutEdges();
            // Each group node that is neither root nor leaf and has child edges is replaced by its
            // ring here. Afterwards that group node is no longer in the graph.
            VisitorTreeTraversal.Visit(new GroupNodeSplitter(this), groupTree);
            data.SortAllOutEdges();
            this.SetRouter(new PlanarizationInfo(data.GetGraph()));

            // The router reuses the embedding's weight provider.
            this.dNiK().SetWeightProvider(data.GetEmbedding().GetWeightProvider());

            // Every edge is registered with its twin; edges that data.IsReversed reports are also passed
            // to MarkAsTemporary.
            foreach (zaldaNia.Layout.Graph.Edge edge in data.GetGraph().Edges)
            {
                zaldaNia.Layout.Graph.Edge twin = data.GetReverseEdge(edge);
                this.dNiK().SetReverse(edge, twin);
                if (data.IsReversed(edge))
                {
                    this.dNiK().MarkAsTemporary(edge);
                }
            }
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                // GroupNodeSplitter marks the dummy nodes of every ring as finished, so they are
                // also marked as crossings here.
                if (data.IsFinished(node) || data.IsActive(node))
                {
                    this.dNiK().MarkCrossing(node);
                }
            }
            // Faces are computed before any listener is attached, so the listeners only see
            // changes made after this point.
            this.dNiK().CalculateFaces();
            if (listener != null)
            {
                this.dNiK().AddListener(listener);
            }
            if (edgePadding != null)
            {
                // Map listeners are added only for maps that exist, matching the null checks in
                // the constructor.
                paddingListener = new DataMapListener<System.Nullable<zaldaNia.Geometry.InsetsD>>(edgePadding);
                this.dNiK().AddListener(paddingListener);
            }
            if (edgeMargins != null)
            {
                marginListener = new DataMapListener<System.Nullable<zaldaNia.Geometry.InsetsD>>(edgeMargins);
                this.dNiK().AddListener(marginListener);
            }
            // This listener is attached unconditionally because edgeGroups always exists.
            this.dNiK().AddListener(new GroupNodeMapListener(edgeGroups));

            // The outer face is the face of the first non-child edge of the graph node behind the
            // root's first child. First throws if the root has no children, and that node needs at
            // least one non-child edge.
            var firstChild = (GraphVisitorNode)System.Linq.Enumerable.First<IVisitorNode>(groupTree.ONDL().GetChildren());

            var firstEdge = data.GetNonChildEdges(firstChild.ggdR()).First;
            this.dNiK().SetOuterFace(dNiK().GetFace(firstEdge));
        }

        /// <summary>
        /// Returns null until fNib has run.
        /// </summary>
        public PlanarizationInfo dNiK()
        {
            return router;
        }

        private void SetRouter(PlanarizationInfo value)
        {
            router = value;
        }

        /// <summary>
        /// Undoes fNib: the context keys are removed and the maps and listeners released, then the
        /// router is disposed. EdgePathRestorer.Restore runs last, once the router is disposed.
        /// </summary>
        public void Merge()
        {
            if (edgePadding != null)
            {
                graph.Context.Remove<System.Nullable<zaldaNia.Geometry.InsetsD>>(f2zq);
                graph.DisposeDataMap<System.Nullable<zaldaNia.Geometry.InsetsD>>(edgePadding);
            }
            if (paddingListener != null)
            {
                this.dNiK().RemoveListener(paddingListener);
            }
            if (listener != null)
            {
                this.dNiK().RemoveListener(listener);
            }
            if (edgeMargins != null)
            {
                graph.Context.Remove<System.Nullable<zaldaNia.Geometry.InsetsD>>(U2zk);
                // The margin map is only dropped, which matches its creation through Mappers.
                edgeMargins = null;
            }
            if (marginListener != null)
            {
                this.dNiK().RemoveListener(marginListener);
            }
            graph.Context.Remove<zaldaNia.Layout.Graph.Node>(V2zh);
            // The group map is removed and disposed unconditionally, because the constructor
            // always creates it.
            graph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(edgeGroups);
            // RestoreOriginalEdges runs before Dispose, so the router still exists when it is
            // called.
            this.dNiK().RestoreOriginalEdges();
            this.dNiK().Dispose();
            EdgePathRestorer.Restore(data, reroutedEdges);
        }

        /// <summary>
        /// Visitor that handles one group node at a time. It gives each child edge pair its own
        /// dummy node and links the dummies into a closed ring of fixed edges that stands in for
        /// the group.
        /// </summary>
        private sealed class GroupNodeSplitter : ITreeNodeVisitor
        {
            internal GroupNodeSplitter(GroupNodeRingReplacer owner)
            {
                this.owner = owner;
            }

            public void jNDY(IVisitorNode node)
            {
                // The root has no graph node, and a leaf has no child visitor nodes, so both are
                // skipped.
                if (node.ONDL())
                {
                    return;
                }
                if (node.nNDE())
                {
                    return;
                }
                var groupNode = ((GraphVisitorNode) (node)).ggdR();
                var groupEdges = owner.data.GetChildEdges(groupNode);
                // A group with no child edges would give an empty ring, so it is left untouched
                // and stays in the graph.
                if (groupEdges.Count == 0)
                {
                    return;
                }
                zaldaNia.Layout.Graph.Edge edgeTwin, edge, other, otherTwin;
                var dummyNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
                zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = groupEdges.GetCursor();
                // The cursor runs backwards from the last child edge, so dummyNodes ends up
                // holding the dummies in reverse order of the child edges.
                cursor.ToLast();
                while (cursor.Ok)
                {
                    edge = cursor.Current;
                    edgeTwin = owner.data.GetReverseEdge(edge);
                    other = owner.data.GetPartnerEdge(edge);
                    // The partner edge is oriented to leave the group. If it points into
                    // groupNode, it is swapped with its reverse, so that other always leaves and
                    // otherTwin always enters.
                    if (other.Target == groupNode)
                    {
                        otherTwin = other;
                        other = owner.data.GetReverseEdge(other);
                    }
                    else
                    {
                        otherTwin = owner.data.GetReverseEdge(other);
                    }
                    // Each child edge pair gets its own dummy. The dummy is marked finished, which
                    // later makes fNib mark it as a crossing as well.
                    var dummy = owner.graph.CreateNode(null, default(zaldaNia.Geometry.RectD?));
                    owner.data.MarkFinished(dummy);
                    // The two edges now start at the dummy and keep their targets, while their
                    // twins now end at the dummy. This detaches the pair from groupNode.
                    owner.graph.ChangeEdge(edge, dummy, edge.Target, null, zaldaNia.Layout.RelativePosition.After, null,
                                           zaldaNia.Layout.RelativePosition.After);
                    owner.graph.ChangeEdge(other, dummy, other.Target, null, zaldaNia.Layout.RelativePosition.After, null,
                                           zaldaNia.Layout.RelativePosition.After);
                    owner.graph.ChangeEdge(edgeTwin, edgeTwin.Source, dummy, null, zaldaNia.Layout.RelativePosition.After, null,
                                           zaldaNia.Layout.RelativePosition.After);
                    owner.graph.ChangeEdge(otherTwin, otherTwin.Source, dummy, null, zaldaNia.Layout.RelativePosition.After, null,
                                           zaldaNia.Layout.RelativePosition.After);
                    // The dummy's non-child edge list starts as edge then other. The ring edges
                    // are inserted around these two below.
                    zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> dummyEdges = owner.data.GetNonChildEdges(dummy);
                    dummyEdges.AddLast(edge);
                    dummyEdges.AddLast(other);
                    dummyNodes.AddLast(dummy);
                    cursor.Previous();
                }
                var padding = default(System.Nullable<zaldaNia.Geometry.InsetsD>);
                if (owner.groupNodePadding != null)
                {
                    // If the map is missing, the padding stays null. The same value is reused for
                    // every ring edge of this group, and margin is handled the same way.
                    padding = owner.groupNodePadding[groupNode];
                }
                var margin = default(System.Nullable<zaldaNia.Geometry.InsetsD>);
                if (owner.nodeMargins != null)
                {
                    margin = owner.nodeMargins[groupNode];
                }
                var ringEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
                // Starting previous at the last dummy closes the cycle. For dummies d0, d1 and d2
                // the loop creates d2→d0, d0→d1 and d1→d2, while a single dummy gets one self-loop
                // edge.
                var previous = dummyNodes.Last;
                foreach (zaldaNia.Layout.Graph.Node current in dummyNodes)
                {
                    zaldaNia.Layout.Graph.Edge ringEdge = owner.graph.CreateEdge(previous, current, null, zaldaNia.Layout.RelativePosition.After,
                                                null, zaldaNia.Layout.RelativePosition.After);
                    if (owner.groupNodePadding != null)
                    {
                        owner.edgePadding[ringEdge] = padding;
                    }
                    if (owner.nodeMargins != null)
                    {
                        owner.edgeMargins[ringEdge] = margin;
                    }
                    // Both directions are marked fixed and mapped to the group node. The group map
                    // listener then carries that group through later splits and merges in the
                    // router.
                    owner.data.MarkFixed(ringEdge);
                    owner.edgeGroups[ringEdge] = groupNode;
                    zaldaNia.Layout.Graph.Edge reverseEdge = owner.data.CreateReverseEdge(ringEdge);
                    owner.data.MarkFixed(reverseEdge);
                    owner.edgeGroups[reverseEdge] = groupNode;
                    // Only the reverse edge of each ring pair is handed to MarkAsTemporary, which is also
                    // called for edges that match data.IsReversed in fNib.
                    owner.data.GetEmbedding().MarkAsTemporary(reverseEdge);
                    ringEdges.AddLast(ringEdge);
                    zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> nodeEdges = owner.data.GetNonChildEdges(previous);
                    // ringEdge goes after the last entry of previous's list, and reverseEdge after
                    // the first entry of current's list. Traced for any dummy, including a
                    // self-loop, the final list reads edge, reverseEdge, other, ringEdge.
                    owner.data.InsertNonChildEdgeAfter(previous, nodeEdges.Last, ringEdge);
                    nodeEdges = owner.data.GetNonChildEdges(current);
                    owner.data.InsertNonChildEdgeAfter(current, nodeEdges.First, reverseEdge);
                    previous = current;
                }
                // The ring edges are saved for the group node before the group node is removed
                // from the graph.
                owner.data.SetSavedEdges(groupNode, ringEdges);
                owner.graph.Remove(groupNode);
            }

            private readonly GroupNodeRingReplacer owner;
        }

        /// <summary>
        /// Keeps one edge map in step with the router's edge changes by copying values from
        /// replaced edges to their replacements. The face callbacks change nothing.
        /// </summary>
        internal sealed class DataMapListener<T> : IEdgeChangeListener
        {
            /// <summary>
            /// Each target edge receives the value of edge. For example, a padded edge split into
            /// two targets leaves both targets with the same insets.
            /// </summary>
            public void ANik(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge[] targets)
            {
                for (int i = 0; i < targets.Length; i++)
                {
                    map[targets[i]] = map[edge];
                }
            }

            /// <summary>
            /// The merged edge takes the value of the first source only; the values of the other
            /// sources are not read.
            /// </summary>
            public void nNih(zaldaNia.Layout.Graph.Edge[] sources, zaldaNia.Layout.Graph.Edge edge)
            {
                map[edge] = map[sources[0]];
            }

            public void DNiV(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
            {
            }

            public void TNip(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
            {
            }

            internal DataMapListener(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, T> map)
            {
                this.map = map;
            }

            internal zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, T> map;
        }

        /// <summary>
        /// Applies the same copying rules as DataMapListener, but to the edge-to-group map.
        /// </summary>
        internal sealed class GroupNodeMapListener : IEdgeChangeListener
        {
            public void ANik(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge[] targets)
            {
                for (int i = 0; i < targets.Length; i++)
                {
                    map[targets[i]] = map[edge];
                }
            }

            public void nNih(zaldaNia.Layout.Graph.Edge[] sources, zaldaNia.Layout.Graph.Edge edge)
            {
                map[edge] = map[sources[0]];
            }

            public void DNiV(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
            {
            }

            public void TNip(zaldaNia.Layout.Graph.Edge edge, Face[] first, Face[] second)
            {
            }

            internal GroupNodeMapListener(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> map)
            {
                this.map = map;
            }

            internal zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Node> map;
        }
    }
    /// <summary>
    /// Visitor tree whose nodes are GraphVisitorNode instances, plus a dictionary from graph node
    /// to visitor node for lookups. Igd3 holds the graph set through ogdA.
    /// </summary>
    internal class GroupVisitorTree : VisitorTree
    {
        protected zaldaNia.Layout.Graph.LayoutGraph Igd3;

        // The node to visitor mapping
        protected System.Collections.Generic.IDictionary<zaldaNia.Layout.Graph.Node, GraphVisitorNode> CgdY;

        public GroupVisitorTree()
        {
            // Ygd7 adds entries to this dictionary only for non-null graph nodes.
            CgdY = new Myk<zaldaNia.Layout.Graph.Node, GraphVisitorNode>();
        }

        public GroupVisitorTree(zaldaNia.Layout.Graph.LayoutGraph graph) : this()
        {
            ogdA(graph);
        }

        public void pgd2()
        {
        }

        /// <summary>
        /// Updates the tree consistently when a new visitor node is created.
        /// The newly created node will be added as a child to the supplied Parent node.
        /// </summary>
        public GraphVisitorNode Igdg(GraphVisitorNode parent, zaldaNia.Layout.Graph.Node node)
        {
            return Ygd7(parent, null, node);
        }

        /// <summary>
        /// Updates the tree consistently when a new visitor node is created.
        /// The newly created node will be added as a child to the supplied Parent node.
        /// </summary>
        public GraphVisitorNode Ygd7(GraphVisitorNode parent, zaldaNia.Utils.YList<IVisitorNode> children, zaldaNia.Layout.Graph.Node node)
        {
            // The new node links to parent and takes the parent's depth plus one, but it is not
            // appended to the parent's child list. Callers such as Lgd1.Agdl do that with vgdt.
            GraphVisitorNode visitorNode = new GraphVisitorNode(parent, children, node);
            if (node != null)
            {
                // A null graph node, as used for the root, is not registered in the mapping.
                MgdN(node, visitorNode);
            }
            return (visitorNode);
        }

        public void IgdX()
        {
            // Drops the root reference and leaves the node mapping as it is.
            Ugdj = null;
        }

        public void Ngd5()
        {
        }

        public void ogdA(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            Igd3 = graph;
        }

        /// <summary>
        /// Sets the tree root to the given visitor node.
        /// </summary>
        public void ogdy(GraphVisitorNode root)
        {
            if (root == null)
            {
                // A null argument creates a fresh root with no graph node, depth 0 and no
                // children.
                Ugdj = Ygd7(null, null, null);
                return;
            }
            Ugdj = root;
        }

        /// <summary>
        /// Puts the specified visitor child for the specified graph node into tree.
        /// </summary>
        /// <param name="node">GraphNode that should be associated with the  node</param>
        /// <param name="vnode">the value to which the specified node will be mapped </param>
        public void MgdN(zaldaNia.Layout.Graph.Node node, GraphVisitorNode vnode)
        {
            CgdY[node] = vnode;
        }

        /// <summary>
        /// Retrieves the visitor tree node for the specified graph node from this tree.
        /// </summary>
        public GraphVisitorNode tgdL(zaldaNia.Layout.Graph.Node node)
        {
            // Looks the node up in the dictionary, so it must have been registered earlier through
            // MgdN or Ygd7.
            return CgdY[node];
        }

        public zaldaNia.Layout.Graph.Node Wgdm(GraphVisitorNode visitorNode)
        {
            return visitorNode.ggdR();
        }

        public override string ToString()
        {
            return VisitorTreeUtil.Vgdb(this);
        }
    }
    internal sealed class Lgd1
    {
        /// <param name="g">A layout graph this visitor tree is associated with</param>
        /// <returns>a new visitor tree that mirrors the group hierarchy of the graph</returns>
        public static GroupVisitorTree Agdl(zaldaNia.Layout.Graph.LayoutGraph g)
        {
            // Two parallel stacks hold each pending parent graph node and its visitor. The root
            // visitor is paired with null, so the first round asks g for the children of null.
            GroupVisitorTree tree = new GroupVisitorTree(g);
            YList<zaldaNia.Layout.Graph.Node> graphNodes = new YList<zaldaNia.Layout.Graph.Node>();
            YList<IVisitorNode> visitorNodes = new YList<IVisitorNode>();
            tree.ogdy(null);
            visitorNodes.Push(tree.ONDL());
            graphNodes.Push(null);
            while (graphNodes.tRP != 0)
            {
                zaldaNia.Layout.Graph.Node parentNode = graphNodes.Pop();
                GraphVisitorNode parentVisitor = (GraphVisitorNode) visitorNodes.Pop();
                // Every child gets a visitor attached with vgdt, because Ygd7 only sets the parent
                // link. Only group nodes are pushed, so other children stay leaves with no child
                // list. For top-level group G holding a and b, plus top-level node c, G and c sit
                // at depth 1 and a and b at depth 2.
                foreach (zaldaNia.Layout.Graph.Node child in g.GetChildren(parentNode))
                {
                    var childVisitor = tree.Ygd7(parentVisitor, null, child);
                    parentVisitor.vgdt(childVisitor);
                    if (g.IsGroupNode(child))
                    {
                        visitorNodes.Push(childVisitor);
                        graphNodes.Push(child);
                    }
                }
            }
            return tree;
        }
    }
    /// <summary>
    /// Visitor node tied to one graph node. The root created by GroupVisitorTree.ogdy carries null,
    /// and hgde can point the node at another graph node later.
    /// </summary>
    internal class GraphVisitorNode : VisitorNode
    {
        protected zaldaNia.Layout.Graph.Node Agd8;

        public GraphVisitorNode() : this(null, null, null)
        {
        }

        /// <param name="parent">visitor node parent</param>
        /// <param name="children">visitor node chidren</param>
        /// <param name="mappedNode">the graph node visited by this visitor</param>
        public GraphVisitorNode(GraphVisitorNode parent, zaldaNia.Utils.YList<IVisitorNode> children, zaldaNia.Layout.Graph.Node mappedNode) : base(parent, children)
        {
            Agd8 = mappedNode;
        }

        public zaldaNia.Layout.Graph.Node ggdR()
        {
            return Agd8;
        }

        public void hgde(zaldaNia.Layout.Graph.Node node)
        {
            Agd8 = node;
        }

        public override string ToString()
        {
            // The output starts with two line breaks, which separates entries when TreePrinter
            // concatenates nodes. The depth comes from the base class field.
            return "\n\nNode: " + (Agd8?.ToString()) + "\nDepth: " + (Ugdp.ToString());
        }
    }
    /// <summary>
    /// Holds only the root. Each MirrorTree built from this tree keeps its own node map, and HgdD
    /// clears that map.
    /// </summary>
    internal class VisitorTree : IVisitorTree
    {
        protected VisitorNode Ugdj;

        public VisitorTree()
        {
        }

        public VisitorTree(VisitorNode root)
        {
            Ugdj = root;
        }

        public IVisitorNode ONDL()
        {
            return Ugdj;
        }

        public void MgdG(VisitorNode root)
        {
            Ugdj = root;
        }

        public void tgdQ(VisitorNode node)
        {
            // Detaches node from its parent's child list through Ogdq. The node keeps its own
            // parent link and its subtree.
            node.Ogdq();
        }

        public MirrorTree Ngdi()
        {
            // Returns a mirror with an empty map. sgdS returns one already filled through the
            // creator.
            return new MirrorTree(this);
        }

        public MirrorTree sgdS(IVisitorNodeCreator creator)
        {
            var tree = new MirrorTree(this);
            tree.lgWW(creator);
            return tree;
        }

        public void HgdD(MirrorTree tree)
        {
            tree.ygWd();
        }
    }
    internal sealed class VisitorTreeUtil
    {
        /// <param name="node">visitor node which root should be returned</param>
        /// <returns>root visitor node of the tree containing the supplied node</returns>
        public static IVisitorNode fgdJ(IVisitorNode node)
        {
            // Climbs parent links until it reaches a node whose ONDL reports no parent. A root
            // passed in is returned as it is.
            IVisitorNode current = node;
            while (!current.ONDL())
            {
                current = current.JNDm();
            }
            return (current);
        }

        /// <returns>true if both nodes have the same parent</returns>
        public static bool AgdT(IVisitorNode first, IVisitorNode second)
        {
            // A root has no parent, so any pair that includes a root counts as not sharing a
            // parent. Otherwise the parents are compared by reference.
            if ((first.ONDL() || second.ONDL()))
            {
                return false;
            }
            if ((object)(first.JNDm()) == (object)(second.JNDm()))
            {
                return true;
            }
            return false;
        }

        /// <returns>an array with a child of both supplied visitor nodes, which is the child
        /// of their lowest common ancestor</returns>
        public static IVisitorNode[] Vgdv(IVisitorNode first, IVisitorNode second)
        {
            if ((first.ONDL() || second.ONDL()))
            {
                throw new System.Exception("Node is Root Node !!");
            }

            // The deeper node climbs until the depths match, then both climb in step until they
            // share a parent. Example: first is at depth 3 below top-level A and second at depth 2
            // below top-level B; first climbs once, then both climb to A and B, giving [A, B].
            IVisitorNode firstAncestor = first;
            IVisitorNode secondAncestor = second;

            while (firstAncestor.aND3() > secondAncestor.aND3())
            {
                firstAncestor = firstAncestor.JNDm();
            }
            while (firstAncestor.aND3() < secondAncestor.aND3())
            {
                secondAncestor = secondAncestor.JNDm();
            }
            while (!AgdT(firstAncestor, secondAncestor))
            {
                firstAncestor = firstAncestor.JNDm();
                secondAncestor = secondAncestor.JNDm();
            }
            var result = new IVisitorNode[2];

            result[0] = firstAncestor;
            result[1] = secondAncestor;
            return result;
        }

        /// <returns>the visitor node which is parent of both given nodes</returns>
        public static IVisitorNode SgdU(IVisitorNode first, IVisitorNode second)
        {
            // Takes the parent of the first entry, which is also the second entry's parent.
            return Vgdv(first, second)[0].JNDm();
        }

        /// <returns>the one of both visitor nodes that is an ancestor of the other (or equal to it), otherwise null</returns>
        public static IVisitorNode Jgdn(IVisitorNode first, IVisitorNode second)
        {
            if ((first.ONDL() || second.ONDL()))
            {
                throw new System.Exception("Node is Root Node !!");
            }

            IVisitorNode firstAncestor = first;
            IVisitorNode secondAncestor = second;

            // Only the deeper side climbs, and it stops at the other node's depth; landing on the
            // other node means that node is an ancestor or equal. A depth-3 node whose grandparent
            // is second returns second, while nodes on separate branches give null.
            while (firstAncestor.aND3() > secondAncestor.aND3())
            {
                firstAncestor = firstAncestor.JNDm();
            }
            if ((object)firstAncestor == (object)secondAncestor)
            {
                return secondAncestor;
            }
            while (firstAncestor.aND3() < secondAncestor.aND3())
            {
                secondAncestor = secondAncestor.JNDm();
            }
            if ((object)firstAncestor == (object)secondAncestor)
            {
                return firstAncestor;
            }
            return null;
        }

        /// <param name="node">an visitor node</param>
        /// <returns>the first visitor leaf node found in breadth-first order starting from the supplied node</returns>
        public static IVisitorNode ogdH(IVisitorNode node)
        {
            IVisitorNode current = null;
            bool found = false;
            var queue = new YList<IVisitorNode>();
            queue.AddLast(node);
            // Nodes are taken from the list until one has no children, and the children of the
            // others are appended to the end. A start node that is itself a leaf is returned
            // directly.
            while (!found)
            {
                current = queue.Pop();
                if (current.nNDE())
                {
                    found = true;
                }
                else
                {
                    foreach (IVisitorNode child in current.GetChildren())
                    {
                        queue.AddLast(child);
                    }
                }
            }
            return current;
        }

        /// <param name="start">visitor node where visit should be estarted</param>
        /// <returns>a String representation of the subtree originating from the specified node</returns>
        public static string BgdK(IVisitorNode start)
        {
            // Runs TreePrinter over the subtree through OgWL, so the text follows OgWL's visiting
            // order.
            TreePrinter printer = new TreePrinter();
            VisitorTreeTraversal.OgWL(printer, start);
            return printer.ToString();
        }

        /// <returns>a String representation of the whole visitor tree</returns>
        public static string Vgdb(IVisitorTree tree)
        {
            return BgdK(tree.ONDL());
        }

        public class TreePrinter : ITreeNodeVisitor
        {
            internal string text = string.Empty;

            public void jNDY(IVisitorNode node)
            {
                // A null node adds nothing, because the null-conditional yields null and string
                // concatenation treats null as empty.
                text = text + (node?.ToString());
            }

            public override string ToString()
            {
                return text;
            }
        }
    }
    /// <summary>
    /// Depth is set at construction from the parent and is not recomputed when Tgdc changes the
    /// parent. Code that re-parents a node must therefore set the depth itself with Ugdk.
    /// </summary>
    internal class VisitorNode : IVisitorNode
    {
        protected VisitorNode cgdh;

        protected YList<IVisitorNode> LgdV;

        protected int Ugdp;

        public VisitorNode() : this((VisitorNode) null)
        {
        }

        /// <param name="parent">visitor node parent</param>
        public VisitorNode(VisitorNode parent) : this(parent, null)
        {
        }

        public VisitorNode(VisitorNode parent, YList<IVisitorNode> children)
        {
            cgdh = parent;
            LgdV = children;
            // A node without a parent is a root at depth 0; any other node gets its parent's depth
            // plus one, so a child of a depth-1 node has depth 2. The parent's child list is not
            // touched here.
            if (ONDL())
            {
                Ugdp = 0;
                return;
            }
            Ugdp = cgdh.Ugdp + 1;
        }

        /// <param name="parent">visitor node parent</param>
        /// <param name="children">visitor node children</param>
        /// <param name="depth">visitor node depth</param>
        public VisitorNode(VisitorNode parent, YList<IVisitorNode> children, int depth)
        {
            // Takes the depth as given, without checking it against the parent's depth.
            cgdh = parent;
            LgdV = children;
            Ugdp = depth;
        }

        public System.Collections.Generic.IEnumerable<IVisitorNode> GetChildren()
        {
            // A leaf's child list is replaced with a fresh empty list, so callers can enumerate it
            // without a null check.
            if (nNDE())
            {
                LgdV = new YList<IVisitorNode>();
            }
            return (LgdV);
        }

        public void dgd9(YList<IVisitorNode> children)
        {
            LgdV = children;
        }

        public int aND3()
        {
            return Ugdp;
        }

        public void Ugdk(int depth)
        {
            Ugdp = depth;
        }

        public IVisitorNode JNDm()
        {
            return cgdh;
        }

        public void Tgdc(VisitorNode parent)
        {
            cgdh = parent;
        }

        public bool nNDE()
        {
            // A missing child list and an empty one both count as a leaf.
            if (LgdV == null)
            {
                return true;
            }
            if (LgdV.Count == 0)
            {
                return true;
            }
            return false;
        }

        public bool ONDL()
        {
            if (cgdh == null)
            {
                return true;
            }
            return false;
        }

        /// <param name="child">child visitor node</param>
        public void vgdt(VisitorNode child)
        {
            // The child list is created on the first add. The child's parent link is not set here.
            if (LgdV == null)
            {
                LgdV = new YList<IVisitorNode>();
            }
            LgdV.Add(child);
        }

        /// <summary>
        /// Removes the current node from the visitor tree.
        /// </summary>
        public void Ogdq()
        {
            // Removes this node from its parent's list, and a root has no parent list to leave.
            // The node's own parent link stays set.
            if (!ONDL())
            {
                ((VisitorNode) JNDm()).LgdV.Remove(this);
            }
        }
    }
    /// <summary>
    /// Tree node that wraps a visitor node; parent and children are mapped through the owning MirrorTree,
    /// so the wrapper must be linked to both.
    /// </summary>
    internal abstract class VisitorTreeNode : IVisitorNode
    {
        /// <summary>
        /// The wrapped original node. Every query other than parent and children reads from it
        /// directly.
        /// </summary>
        protected VisitorNode NgdC;

        protected MirrorTree hgd4;

        public VisitorNode vgd0()
        {
            return NgdC;
        }

        public void FgdI(VisitorNode visitorNode)
        {
            NgdC = visitorNode;
        }

        public MirrorTree Pgds()
        {
            return hgd4;
        }

        public void ngd6(MirrorTree tree)
        {
            hgd4 = tree;
        }

        public System.Collections.Generic.IEnumerable<IVisitorNode> GetChildren()
        {
            // Each child of the wrapped node is mapped through the mirror's node map, so every
            // child must have been registered with MirrorTree.ggW2.
            return System.Linq.Enumerable.Select<IVisitorNode, IVisitorNode>(NgdC.GetChildren(), ToTreeNode);
        }

        public int aND3()
        {
            return (NgdC.aND3());
        }

        public IVisitorNode JNDm()
        {
            // The parent is mapped the same way. The cast requires the wrapped tree to consist of
            // VisitorNode instances.
            var parent = (VisitorNode) (NgdC.JNDm());

            return hgd4.xgWg(parent);
        }

        public bool nNDE()
        {
            return NgdC.nNDE();
        }

        public bool ONDL()
        {
            return NgdC.ONDL();
        }

        private IVisitorNode ToTreeNode(IVisitorNode visitorNode)
        {
            return hgd4.xgWg((VisitorNode) (visitorNode));
        }
    }
    /// <summary>
    /// Parallel tree keyed by the nodes of a VisitorTree. It has no structure of its own and
    /// answers the root query by mapping the original tree's root.
    /// </summary>
    internal class MirrorTree : IVisitorTree
    {
        protected VisitorTree wgW5;

        // Node to visitor mapping
        private readonly System.Collections.Generic.IDictionary<VisitorNode, IVisitorNode> nodeMap;

        public MirrorTree(VisitorTree visitorTree)
        {
            wgW5 = visitorTree;
            nodeMap = new Myk<VisitorNode, IVisitorNode>();
        }

        public void ygWd()
        {
            // Clears the mappings only; the wrapped tree is not changed.
            nodeMap.Clear();
        }

        public VisitorTree ggW7()
        {
            return wgW5;
        }

        public IVisitorNode ONDL()
        {
            var root = (VisitorNode) (wgW5.ONDL());
            return xgWg(root);
        }

        /// <param name="creator">a TreeNodeCreator which will be used to create the tree nodes</param>
        public void lgWW(IVisitorNodeCreator creator)
        {
            // Visits every node of the original tree once through VisitorTreeTraversal.Visit and
            // creates one mirror node for each visitor node.
            VisitorTreeTraversal.Visit(new TreeNodeMapper(this, creator), wgW5);
        }

        /// <summary>
        /// Puts the specified visitor node in tree.
        /// </summary>
        /// <param name="visitorNode">VisitorNode that should be inserted</param>
        /// <param name="treeNode">the node in tree that matches the visitor node </param>
        public void ggW2(VisitorNode visitorNode, IVisitorNode treeNode)
        {
            nodeMap[visitorNode] = treeNode;
        }

        public IVisitorNode xgWg(VisitorNode visitorNode)
        {
            return nodeMap[visitorNode];
        }

        private sealed class TreeNodeMapper : ITreeNodeVisitor
        {
            internal TreeNodeMapper(MirrorTree tree, IVisitorNodeCreator creator)
            {
                this.tree = tree;
                this.creator = creator;
            }

            public void jNDY(IVisitorNode node)
            {
                var visitorNode = (VisitorNode) (node);
                // The creator supplies the mirror node. Only VisitorTreeNode results are linked
                // back to the original node and to this tree; other kinds are just registered.
                IVisitorNode treeNode = creator.oNDN();
                tree.ggW2(visitorNode, treeNode);
                if (treeNode is VisitorTreeNode)
                {
                    ((VisitorTreeNode) (treeNode)).FgdI(visitorNode);
                    ((VisitorTreeNode) (treeNode)).ngd6(tree);
                }
            }

            private readonly IVisitorNodeCreator creator;

            private readonly MirrorTree tree;
        }
    }
    internal sealed class VisitorTreeTraversal
    {
        /// <summary>
        /// Visits this node and descendants in post order.
        /// </summary>
        public static void OgWL(ITreeNodeVisitor visitor, IVisitorNode start)
        {
            // Each node is passed to the visitor before its children are appended, so a node is
            // always visited before any of its descendants.
            var pending = new YList<IVisitorNode>();
            pending.AddLast(start);
            while (pending.tRP != 0)
            {
                IVisitorNode current = pending.Pop();
                visitor.jNDY(current);
                foreach (IVisitorNode child in current.GetChildren())
                {
                    pending.AddLast(child);
                }
            }
        }

        /// <summary>
        /// Visits the tree based on the visitor.
        /// </summary>
        public static void Visit(ITreeNodeVisitor visitor, IVisitorTree tree)
        {
            MgWA(visitor, tree.ONDL());
        }

        public static void MgWA(ITreeNodeVisitor visitor, IVisitorNode start)
        {
            // Children go to the front of the list rather than the back. As in OgWL, each node is
            // visited before its children are added.
            var pending = new YList<IVisitorNode>();
            pending.AddFirst(start);
            while (pending.tRP != 0)
            {
                IVisitorNode current = pending.Pop();
                visitor.jNDY(current);
                foreach (IVisitorNode child in current.GetChildren())
                {
                    pending.AddFirst(child);
                }
            }
        }

        /// <summary>
        /// Visits the tree based on the visitor.
        /// </summary>
        public static void pgWE(ITreeNodeVisitor visitor, IVisitorTree tree)
        {
            OgWL(visitor, tree.ONDL());
        }

        public static void TgW3(ITreeNodeVisitor visitor, IVisitorNode start)
        {
            // The recursion visits all children before the node itself, so leaves come first and
            // the start node last. Its stack depth grows with the depth of the tree.
            foreach (IVisitorNode child in start.GetChildren())
            {
                TgW3(visitor, child);
            }
            visitor.jNDY(start);
        }

        public static void LgWY(ITreeNodeVisitor visitor, IVisitorTree tree)
        {
            TgW3(visitor, tree.ONDL());
        }
    }
    /// <summary>
    /// Mirror node for one group. It records extra edges in JgW8 so that lgWx and PgWM can put the
    /// group's members into the graph and take them out again as one unit.
    /// </summary>
    internal class BundleGroupTreeNode : VisitorTreeNode
    {
        protected YList<zaldaNia.Layout.Graph.Edge> JgW8;

        public BundleGroupTreeNode()
        {
            JgW8 = new YList<zaldaNia.Layout.Graph.Edge>();
        }

        public void xgWu()
        {
            JgW8.Clear();
        }

        public void igWR(zaldaNia.Layout.Graph.Edge edge)
        {
            JgW8.Add(edge);
        }

        public void WgWe(zaldaNia.Layout.Graph.Edge edge)
        {
            JgW8.Remove(edge);
        }

        /// <summary>
        /// Removes the group members with the given layout graph.
        /// </summary>
        public void PgWM(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            // The recorded edges are removed before the child graph nodes. Because of the cast
            // below, the wrapped node's children must be GraphVisitorNode instances.
            foreach (zaldaNia.Layout.Graph.Edge edge in JgW8)
            {
                graph.Remove(edge);
            }
            foreach (GraphVisitorNode child in NgdC.GetChildren())
            {
                graph.Remove(child.ggdR());
            }
        }

        /// <summary>
        /// Inserts the group members with the given layout graph.
        /// </summary>
        public void lgWx(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            // Nodes are reinserted before edges, so the endpoints of each recorded edge are back
            // in the graph before that edge is reinserted.
            foreach (GraphVisitorNode child in NgdC.GetChildren())
            {
                graph.Reinsert(child.ggdR());
            }
            foreach (zaldaNia.Layout.Graph.Edge edge in JgW8)
            {
                graph.Reinsert(edge);
            }
        }

        public override string ToString()
        {
            return JgW8.ToString();
        }
    }
    /// <summary>
    /// Each static entry point builds a finder, runs one pass over the groups of the hierarchy and
    /// then calls OgWO. The mode field chooses between connecting and biconnecting edges for each
    /// group.
    /// </summary>
    internal sealed class GroupwiseBundleFinder
    {
        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;

        private readonly GroupVisitorTree groupTree;

        private readonly SuperNodeEdgeConnector hierarchy;

        /// <summary>
        /// 0 selects MakeConnected and 1 selects MakeBiconnected; any other value makes
        /// BundleCollector throw.
        /// </summary>
        private int connectionMode;

        /// <summary>
        /// Result list shared across all groups and filled by BundleCollector. Calculate clears it
        /// at the start of every pass.
        /// </summary>
        private readonly YList<zaldaNia.Layout.Graph.Edge> bundleEdges;

        public GroupwiseBundleFinder(zaldaNia.Layout.Graph.LayoutGraph graph, GroupVisitorTree tree)
        {
            this.graph = graph;
            groupTree = tree;
            // The connector is traversed as the visitor tree, and both visitors cast its nodes to
            // BundleGroupTreeNode.
            hierarchy = new SuperNodeEdgeConnector(this.graph, groupTree);
            bundleEdges = new YList<zaldaNia.Layout.Graph.Edge>();
        }

        public void OgWO()
        {
            hierarchy.sg2e();
        }

        public YList<zaldaNia.Layout.Graph.Edge> ggWw()
        {
            return bundleEdges;
        }

        /// <param name="graph">A graph to calculate arbitrary bundles in.</param>
        /// <param name="tree">Hierarchy to operate on.</param>
        public static YList<zaldaNia.Layout.Graph.Edge> NgWr(zaldaNia.Layout.Graph.LayoutGraph graph, GroupVisitorTree tree)
        {
            // Uses mode 0 through CalculateArbitraryBundles. The returned list is the finder's own
            // result list.
            GroupwiseBundleFinder calculator = new GroupwiseBundleFinder(graph, tree);
            calculator.CalculateArbitraryBundles();
            calculator.OgWO();
            return (calculator.ggWw());
        }

        /// <param name="graph">A graph to calculate bundles in.</param>
        /// <param name="tree">Hierarchy to operate on.</param>
        public static YList<zaldaNia.Layout.Graph.Edge> dgWo(zaldaNia.Layout.Graph.LayoutGraph graph, GroupVisitorTree tree)
        {
            GroupwiseBundleFinder calculator = new GroupwiseBundleFinder(graph, tree);
            calculator.CalculateBundles();
            calculator.OgWO();
            return (calculator.ggWw());
        }

        /// <returns>Whether there is at least one hyperedge in the supplied graph</returns>
        public static bool lgWG(zaldaNia.Layout.Graph.LayoutGraph graph, GroupVisitorTree tree)
        {
            // Runs CheckGroups, which adds nothing to the result list.
            GroupwiseBundleFinder calculator = new GroupwiseBundleFinder(graph, tree);
            var result = calculator.CheckGroups();
            calculator.OgWO();
            return (result);
        }

        private void CalculateBundles()
        {
            connectionMode = 1;
            Calculate();
        }

        private void CalculateArbitraryBundles()
        {
            connectionMode = 0;
            Calculate();
        }

        private void Calculate()
        {
            // Pass order: clear the result, call Xg2r and fg2M on the hierarchy, run the group
            // visit, then call qg2G. CheckGroups follows the same sequence.
            ggWw().Clear();
            hierarchy.Xg2r();
            hierarchy.fg2M();
            VisitGroups();
            hierarchy.qg2G();
        }

        private void VisitGroups()
        {
            hierarchy.Mg2P();
            // The visit is bracketed by Mg2P and Hg2O.
            VisitorTreeTraversal.Visit(new BundleCollector(this), hierarchy);
            hierarchy.Hg2O();
        }

        private bool CheckGroups()
        {
            hierarchy.Xg2r();
            hierarchy.fg2M();
            hierarchy.Mg2P();
            // The checker's result starts true and can only turn false, so a single disconnected
            // group decides the answer.
            var checker = new GroupChecker(this);
            VisitorTreeTraversal.Visit(checker, hierarchy);
            hierarchy.Hg2O();
            hierarchy.qg2G();
            return checker.result;
        }

        private sealed class BundleCollector : ITreeNodeVisitor
        {
            internal BundleCollector(GroupwiseBundleFinder owner)
            {
                this.owner = owner;
            }

            public void jNDY(IVisitorNode node)
            {
                // Leaf groups are skipped. For any other group, the members are reinserted, the
                // bundle is computed on the graph as it then stands, and the members are removed
                // again.
                group = (BundleGroupTreeNode) (node);
                if (group.nNDE())
                {
                    return;
                }
                group.lgWx(owner.graph);
                if (owner.connectionMode == 0)
                {
                    bundle = W3.GraphConnectivity.MakeConnected(owner.graph);
                }
                else
                {
                    if (owner.connectionMode == 1)
                    {
                        bundle = W3.GraphConnectivity.MakeBiconnected(owner.graph);
                    }
                    else
                    {
                        throw new System.Exception("Bad connection mode!");
                    }
                }
                var edges = bundle;
                var cursor = edges.GetCursor();
                // Each bundle edge goes both to the shared result and to the group's own list.
                // Being in the group's list means the PgWM call below removes it along with the
                // members.
                while (cursor.Ok)
                {
                    zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                    owner.ggWw().Add(edge);
                    group.igWR(edge);
                    cursor.Next();
                }
                group.PgWM(owner.graph);
            }

            internal YList<zaldaNia.Layout.Graph.Edge> bundle;

            internal BundleGroupTreeNode group;

            private readonly GroupwiseBundleFinder owner;
        }

        private sealed class GroupChecker : ITreeNodeVisitor
        {
            internal GroupChecker(GroupwiseBundleFinder owner)
            {
                this.owner = owner;
            }

            public void jNDY(IVisitorNode node)
            {
                group = (BundleGroupTreeNode) (node);
                if (group.nNDE())
                {
                    return;
                }
                group.lgWx(owner.graph);
                // Connectivity is tested while the group's members are reinserted, and they are
                // removed again whatever the outcome.
                if (!GraphConnectivity.IsConnected(owner.graph))
                {
                    result = false;
                }
                group.PgWM(owner.graph);
            }

            /// <summary>
            /// Not reset between groups, so once it becomes false it stays false.
            /// </summary>
            internal bool result = true;

            internal BundleGroupTreeNode group;

            private readonly GroupwiseBundleFinder owner;
        }
    }
}

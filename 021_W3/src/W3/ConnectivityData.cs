/*
 * Keeps a direction of 0, 1 or 2 for each edge, and a first incoming and first outgoing edge for
 * each node, and keeps both consistent through the embedding's change callbacks.
 * FacePathFinder.FindPath uses this data to route an edge. It builds a FaceLineGraph whose nodes
 * are per-layer slots inside each face of the embedding, with layers coming from a rank assignment
 * over the direction-1 edges. Its edges either run along a face for free or cross an original edge
 * at a cost. A cheapest path from the source's layer to the layer below the target yields the
 * crossed edges, which an EdgeInserter uses to insert the route, after which the first edges at
 * sourceNode and sinkNode and the outer face are updated.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Utility class that holds a mapping for edges and nodes so that
    /// the correspondent tail and head spanning tree edges can be determined.
    /// </summary>
    internal class SpanningTreeData : IEdgeChangeListener
    {
        /// <summary>
        /// Filled lazily by GetNodeEdges, so a node that was never written reads as a fresh
        /// NodeEdges with both edges null instead of failing.
        /// </summary>
        protected IMapper<Node, NodeEdges> nodeEdges;
        /// <summary>
        /// Holds 0, 1 or 2 per edge; the change callbacks give an edge and its reverse in the
        /// embedding opposite values through ReverseDirection.
        /// </summary>
        protected IMapper<Edge, int> edgeDirections;

        /// <summary>
        /// Set only through SetEmbedding, and read by ANik, nNih, DNiV, AssignFirstEdges and
        /// ToDebugString, so those need an embedding first.
        /// </summary>
        protected PlanarizationInfo embedding;
        protected LayoutGraph graph;

        /// <summary>
        /// With this constructor the embedding stays null until SetEmbedding is called.
        /// </summary>
        public SpanningTreeData(LayoutGraph layoutGraph) : base()
        {
            embedding = null;
            graph = null;
            graph = layoutGraph;
            nodeEdges = layoutGraph.CreateNodeDataMap<NodeEdges>();
            edgeDirections = layoutGraph.CreateEdgeDataMap<int>();
        }

        /// <summary>
        /// Builds the maps on the embedding's graph and then registers this object as a listener,
        /// so the embedding's callbacks below reach it.
        /// </summary>
        public SpanningTreeData(PlanarizationInfo planarEmbedding) : this(planarEmbedding.GetGraph())
        {
            SetEmbedding(planarEmbedding);
        }

        internal PlanarizationInfo GetEmbedding()
        {
            return embedding;
        }

        public void SetEmbedding(PlanarizationInfo planarEmbedding)
        {
            embedding = planarEmbedding;
            planarEmbedding.AddListener(this);
        }

        /// <summary>
        /// Every getter and setter reads these two maps, so this belongs after the last use.
        /// </summary>
        public void DisposeMaps()
        {
            graph.DisposeDataMap(nodeEdges);
            graph.DisposeDataMap(edgeDirections);
        }

        public void SetFirstIncoming(Node node, Edge edge)
        {
            GetNodeEdges(node).SetFirstIncoming(edge);
        }

        public void SetFirstOutgoing(Node node, Edge edge)
        {
            GetNodeEdges(node).SetFirstOutgoing(edge);
        }

        public Edge GetFirstIncoming(Node node)
        {
            return GetNodeEdges(node).GetFirstIncoming();
        }

        public Edge GetFirstOutgoing(Node node)
        {
            return GetNodeEdges(node).GetFirstOutgoing();
        }

        public int GetDirection(Edge edge)
        {
            return edgeDirections[edge];
        }

        public void SetDirection(Edge edge, int direction)
        {
            edgeDirections[edge] = direction;
        }

        /// <summary>
        /// Gives every new edge the direction of splitEdge and each new edge's reverse the opposite
        /// value. If splitEdge was a first edge at its source, newEdges[0] takes over that role; if
        /// the reverse of splitEdge was a first edge at the target, the reverse of the last new
        /// edge takes it. Example: a-&gt;b with direction 1 becomes a-&gt;x and x-&gt;b; both get 1
        /// and their reverses get 2, a's first edge becomes a-&gt;x, and b's first incoming edge,
        /// if it was b-&gt;a, becomes b-&gt;x.
        /// </summary>
        public void ANik(Edge splitEdge, Edge[] newEdges)
        {
            Node source = splitEdge.Source;
            Node target = splitEdge.Target;
            int direction = edgeDirections[splitEdge];
            int reverseDirection = ReverseDirection(direction);

            for (int i = 0; i < newEdges.Length; i++)
            {
                edgeDirections[newEdges[i]] = direction;
                edgeDirections[embedding.GetReverse(newEdges[i])] = reverseDirection;
            }

            Edge reverseEdge = embedding.GetReverse(splitEdge);
            Edge firstNewEdge = newEdges[0];
            Edge lastReverseEdge = embedding.GetReverse(newEdges[newEdges.Length - 1]);
            if (splitEdge == GetFirstIncoming(source))
            {
                SetFirstIncoming(source, firstNewEdge);
            }

            if (splitEdge == GetFirstOutgoing(source))
            {
                SetFirstOutgoing(source, firstNewEdge);
            }

            // Without a reverse edge only the source side is updated.
            if (reverseEdge != null)
            {
                if (reverseEdge == GetFirstIncoming(target))
                {
                    SetFirstIncoming(target, lastReverseEdge);
                }

                if (reverseEdge == GetFirstOutgoing(target))
                {
                    SetFirstOutgoing(target, lastReverseEdge);
                }
            }
        }

        /// <summary>
        /// Only oldEdges[0] and oldEdges[1] are read. The joined edge replaces oldEdges[0] as a
        /// first edge at that edge's source. The reverse of the joined edge replaces the reverse of
        /// oldEdges[1] at that reverse edge's source, the far end of the chain. The joined edge
        /// takes the direction of oldEdges[0], and its reverse takes the opposite.
        /// </summary>
        public void nNih(Edge[] oldEdges, Edge joinedEdge)
        {
            Edge reverseJoined = embedding.GetReverse(joinedEdge);
            Edge firstOld = oldEdges[0];
            Edge reverseSecondOld = embedding.GetReverse(oldEdges[1]);
            if (GetFirstOutgoing(firstOld.Source) == firstOld)
            {
                SetFirstOutgoing(firstOld.Source, joinedEdge);
            }

            if (GetFirstIncoming(firstOld.Source) == firstOld)
            {
                SetFirstIncoming(firstOld.Source, joinedEdge);
            }

            if (GetFirstOutgoing(reverseSecondOld.Source) == reverseSecondOld)
            {
                SetFirstOutgoing(reverseSecondOld.Source, reverseJoined);
            }

            if (GetFirstIncoming(reverseSecondOld.Source) == reverseSecondOld)
            {
                SetFirstIncoming(reverseSecondOld.Source, reverseJoined);
            }

            edgeDirections[joinedEdge] = edgeDirections[firstOld];
            edgeDirections[reverseJoined] = ReverseDirection(edgeDirections[joinedEdge]);
        }

        /// <summary>
        /// Only the reverse of edge changes, to the opposite of edge's direction; the face arrays
        /// are not read.
        /// </summary>
        public void DNiV(Edge edge, Face[] oldFaces, Face[] newFaces)
        {
            int direction = edgeDirections[edge];
            edgeDirections[embedding.GetReverse(edge)] = ReverseDirection(direction);
        }

        public void TNip(Edge edge, Face[] oldFaces, Face[] newFaces)
        {
        }

        /// <summary>
        /// The mapper calls GetDirection on every read, so it reflects later direction changes.
        /// </summary>
        public IMapper<Edge, int> GetDirectionMapper()
        {
            return Mappers.FromDelegate<Edge, int>(GetDirection, null);
        }

        /// <summary>
        /// For each node, counts the out-edges with direction 1 and with direction 2, ignoring 0. A
        /// node with only direction-2 edges is a sink, one with only direction-1 edges is a source,
        /// and one with both or neither is neither. The result is true only for exactly one sink
        /// and exactly one source. Example: a path a-b-c directed from a to c, with each reverse
        /// present as an out-edge of the other end, gives a as source, b as mixed and c as sink, so
        /// true.
        /// </summary>
        public bool IsBipolar()
        {
            int sinkCount = 0;
            int sourceCount = 0;
            foreach (Node node in graph.Nodes)
            {
                int direction;
                int forwardCount = 0;
                int backwardCount = 0;
                foreach (Edge edge in node.OutEdges)
                {
                    direction = GetDirection(edge);
                    if (direction == 1)
                    {
                        forwardCount++;
                    }
                    else
                    {
                        if (direction == 2)
                        {
                            backwardCount++;
                        }
                    }
                }

                if ((forwardCount == 0) && (backwardCount > 0))
                {
                    sinkCount++;
                }
                else
                {
                    if ((forwardCount > 0) && (backwardCount == 0))
                    {
                        sourceCount++;
                    }
                }
            }

            if ((sinkCount != 1) || (sourceCount != 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For every node except source and sink, walks its out-edges in cursor order, stepping
        /// with mXNt.QXNq. The first loop stops at the first non-zero direction, which becomes
        /// firstDirection; the next stops at the first edge with the opposite value; the last stops
        /// at the next edge with firstDirection again. The edges found by the last two loops are
        /// stored, as first incoming when their direction is 2 and as first outgoing when it is 1.
        /// Example: directions 0, 1, 1, 2, 2, 1 store the fourth edge as first incoming and the
        /// sixth as first outgoing.
        /// </summary>
        public void AssignFirstEdges(Node source, Node sink)
        {
            int firstDirection;
            int otherDirection;
            foreach (Node node in embedding.GetGraph().Nodes)
            {
                if ((!source.Equals(node)) && (!sink.Equals(node)))
                {
                    ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
                    for (; cursor.Ok && (edgeDirections[cursor.Current] == 0); mXNt.QXNq(cursor)){}
                    firstDirection = edgeDirections[cursor.Current];
                    otherDirection = ((firstDirection == 2) ? 1 : 2);
                    for (; cursor.Ok && (edgeDirections[cursor.Current] != otherDirection); mXNt.QXNq(cursor)){}
                    if (edgeDirections[cursor.Current] == 2)
                    {
                        SetFirstIncoming(node, cursor.Current);
                    }
                    else
                    {
                        SetFirstOutgoing(node, cursor.Current);
                    }

                    for (; cursor.Ok && (edgeDirections[cursor.Current] != firstDirection); mXNt.QXNq(cursor)){}
                    if (edgeDirections[cursor.Current] == 2)
                    {
                        SetFirstIncoming(node, cursor.Current);
                    }
                    else
                    {
                        SetFirstOutgoing(node, cursor.Current);
                    }
                }
            }
        }

        public String ToDebugString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder("\n");
            foreach (Node node in embedding.GetGraph().Nodes)
            {
                builder.Append("Node: " + node + " First Incoming: " + GetFirstIncoming(node) + " First Outgoing: " + GetFirstOutgoing(node) + "\n");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Swaps 1 and 2, keeps 0, and maps any other value to -1.
        /// </summary>
        internal static int ReverseDirection(int direction)
        {
            switch (direction)
            {
                case 0:
                    return 0;
                case 1:
                    return 2;
                case 2:
                    return 1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Stores the new NodeEdges right away, so a setter called after a getter writes to the
        /// same object.
        /// </summary>
        protected NodeEdges GetNodeEdges(Node node)
        {
            NodeEdges edges = nodeEdges[node];
            if (edges == null)
            {
                edges = CreateNodeEdges();
                nodeEdges[node] = edges;
            }

            return edges;
        }

        protected NodeEdges CreateNodeEdges()
        {
            return new NodeEdges();
        }

        /// <summary>
        /// Holds the first incoming and the first outgoing edge of a node.
        /// </summary>
        public sealed class NodeEdges
        {
            private Edge firstIncoming;
            private Edge firstOutgoing;

            public NodeEdges()
            {
            }

            internal void SetFirstIncoming(Edge edge)
            {
                firstIncoming = edge;
            }

            internal void SetFirstOutgoing(Edge edge)
            {
                firstOutgoing = edge;
            }

            internal Edge GetFirstIncoming()
            {
                return firstIncoming;
            }

            internal Edge GetFirstOutgoing()
            {
                return firstOutgoing;
            }
        }
    }

    /// <summary>
    /// Class that derives outer face lines of a PlanarEmbeddedGraph.
    /// </summary>
    internal class FaceLineGraph : PlanarizationInfo
    {
        /// <summary>
        /// Layer of each original node, filled by ComputeLayers; face ranges and the start and end
        /// slots in FindPath are measured in these layers.
        /// </summary>
        private IMapper<Node, int> nodeLayers;
        private PlanarizationInfo baseEmbedding;
        private LayoutGraph originalGraph;
        /// <summary>
        /// One node per layer for each inner face; the outer face never gets an entry, which
        /// GetNodeList uses to detect it.
        /// </summary>
        private IMapper<Face, IList<Node>> faceNodes;
        /// <summary>
        /// Lowest layer of each face; a layer minus this value is the index into that face's node
        /// list.
        /// </summary>
        private IMapper<Face, int> faceMinLayers;
        private IMapper<Face, Node> faceNode;
        /// <summary>
        /// Maps each crossing edge to the original edge it crosses; FindPath treats edges without
        /// an entry as not crossing anything.
        /// </summary>
        private IMapper<Edge, Edge> originalEdges;
        private IMapper<Node, string> nodeLabels;
        private SpanningTreeData treeData;
        private IMapper<Edge, bool> forbiddenEdges = null, requiredEdges = null;
        protected int layerCount;
        private IMapper<Edge, double> edgeCosts;
        /// <summary>
        /// The outer face is represented by a left chain and a right chain of layer nodes instead
        /// of a single list.
        /// </summary>
        private IList<Node> leftOuterNodes;
        private IList<Node> rightOuterNodes;

        /// <summary>
        /// The face line graph is a new structure graph owned by this object, while the layer and
        /// face maps live on the base embedding's graph and faces. Build must run before the layer,
        /// face and node list getters return data.
        /// </summary>
        public FaceLineGraph(PlanarizationInfo embedding, SpanningTreeData spanningTreeData) : base(LayoutGraph.CreateStructureGraph())
        {
            baseEmbedding = embedding;
            originalGraph = baseEmbedding.GetGraph();
            treeData = spanningTreeData;
            nodeLayers = originalGraph.CreateNodeDataMap<int>();
            leftOuterNodes = new List<Node>();
            rightOuterNodes = new List<Node>();
            nodeLabels = GetGraph().CreateNodeDataMap<String>();
            edgeCosts = GetGraph().CreateEdgeDataMap<double>();
            faceNodes = baseEmbedding.CreateFaceMap<IList<Node>>();
            faceNode = baseEmbedding.CreateFaceMap<Node>();
            originalEdges = GetGraph().CreateEdgeDataMap<Edge>();
        }

        /// <summary>
        /// The mapper returning <code>true</code>
        /// for those edges that should be avoided by the tree.
        /// </summary>
        public IMapper<Edge, bool> ForbiddenEdges
        {
            set
            {
                forbiddenEdges = value;
            }
        }

        /// <summary>
        /// The mapper returning <code>true</code>
        /// for those edges that should be preferred by the tree.
        /// </summary>
        public IMapper<Edge, bool> RequiredEdges
        {
            set
            {
                requiredEdges = value;
            }
        }

        /// <summary>
        /// Builds the face line graph. The initial edge is added to the
        /// given edges while the layers of the original graph are computed.
        /// </summary>
        public void Build(Edge initialEdge, YList<Edge> additionalEdges)
        {
            // initialEdge is part of additionalEdges only while the layers are computed and is
            // removed again at the end, so the caller's list is unchanged on return.
            LayoutGraph graph = GetGraph();
            additionalEdges.Add(initialEdge);
            layerCount = ComputeLayers(nodeLayers, additionalEdges);
            faceMinLayers = baseEmbedding.CreateFaceMap<int>();

            // Each face spans from the lowest source layer to the highest target layer of its
            // edges and gets one node per layer in [min, max). For example, a face with layers 2
            // to 5 gets nodes labelled 2, 3 and 4, indexed by layer minus 2. The outer face gets
            // that many nodes on each of the left and right chains instead.
            foreach (Face face in baseEmbedding.GetFaces())
            {
                int minLayer = Int32.MaxValue;
                int maxLayer = 0;

                foreach (Edge edge in face.GetEdges())
                {
                    Node source = edge.Source;
                    Node target = edge.Target;

                    minLayer = Math.Min(minLayer, GetLayer(source));
                    maxLayer = Math.Max(maxLayer, GetLayer(target));
                }
                
                faceMinLayers[face] = minLayer;

                if (face == baseEmbedding.GetOuterFace())
                {
                    for (int i = 0; i < maxLayer - minLayer; i++)
                    {
                        Node leftNode = graph.CreateNode();
                        GetLeftOuterNodes().Add(leftNode);
                        nodeLabels[leftNode] = "LO" + (minLayer + i);

                        Node rightNode = graph.CreateNode();
                        GetRightOuterNodes().Add(rightNode);
                        nodeLabels[rightNode] = "RO" + (minLayer + i);
                    }
                }
                else
                {
                    List<Node> nodes = new List<Node>(maxLayer - minLayer);
                    for (int i = 0; i < maxLayer - minLayer; i++)
                    {
                        Node node = graph.CreateNode();
                        nodeLabels[node] = "" + (minLayer + i);
                        nodes.Add(node);
                    }

                    SetFaceNodes(face, nodes);
                }
            }

            // Consecutive layer nodes of a face, and of each outer chain, are joined at cost 0, so
            // moving up or down inside one face is free.
            foreach (Face face in baseEmbedding.GetFaces())
            {
                if (!(face.Equals(baseEmbedding.GetOuterFace())))
                {
                    IList<Node> list = GetFaceNodes(face);
                    for (int i = 1; i < list.Count; i++)
                    {
                        Edge faceEdge = graph.CreateEdge(list[i - 1], list[i]);
                        SetCost(faceEdge, 0.0);
                    }
                }
            }

            for (int i = 1; i < GetLeftOuterNodes().Count; i++)
            {
                Edge leftEdge = graph.CreateEdge(GetLeftOuterNodes()[i - 1], GetLeftOuterNodes()[i]);
                SetCost(leftEdge, 0.0);
            }

            for (int i = 1; i < GetRightOuterNodes().Count; i++)
            {
                Edge rightEdge = graph.CreateEdge(GetRightOuterNodes()[i - 1], GetRightOuterNodes()[i]);
                SetCost(rightEdge, 0.0);
            }

            // For each original edge, one crossing edge per spanned layer links the node of the
            // edge's face with the node of the reverse edge's face at the same layer, so a
            // crossing is paid once per layer. Example: an edge from layer 3 to 5, with face
            // minima 2 and 3, links indexes 1 and 0, then 2 and 1.
            foreach (Edge edge in originalGraph.Edges)
            {
                Edge reverseEdge = baseEmbedding.GetReverse(edge);

                Face face = baseEmbedding.GetFace(edge);
                Face reverseFace = baseEmbedding.GetFace(reverseEdge);

                IList<Node> nodes = GetNodeList(edge);
                IList<Node> reverseNodes = GetNodeList(reverseEdge);

                if (nodes == null)
                    nodes = GetLeftOuterNodes();

                if (reverseNodes == null)
                    reverseNodes = GetRightOuterNodes();


                int faceOffset = faceMinLayers[face];
                int reverseFaceOffset = faceMinLayers[reverseFace];

                int minLayer = Math.Min(nodeLayers[edge.Source], nodeLayers[edge.Target]);
                int maxLayer = Math.Max(nodeLayers[edge.Source], nodeLayers[edge.Target]);
                for (int layer = minLayer; layer < maxLayer; layer++)
                {
                    Edge crossingEdge = graph.CreateEdge(nodes[layer - faceOffset], reverseNodes[layer - reverseFaceOffset]);
                    // A required edge costs 1. Otherwise the cost is the secondary weight, except
                    // that a weight of 1 becomes 100 when the edge or its reverse is forbidden and
                    // 10 when not. A forbidden edge with weight 4 therefore costs 4, the same as
                    // an unforbidden one.
                    if ((requiredEdges != null) && requiredEdges[edge])
                    {
                        SetCost(crossingEdge, 1.0);
                    }
                    else
                    {
                        int penaltyWeight;
                        if ((forbiddenEdges != null) && (forbiddenEdges[edge] || forbiddenEdges[reverseEdge]))
                        {
                            penaltyWeight = baseEmbedding.GetSecondaryWeight(edge);
                            SetCost(crossingEdge, penaltyWeight == 1 ? 100.0 : penaltyWeight);
                        }
                        else
                        {
                            int weight = baseEmbedding.GetSecondaryWeight(edge);
                            SetCost(crossingEdge, weight == 1 ? 10.0 : weight);
                        }
                    }

                    SetOriginalEdge(crossingEdge, edge);
                }
            }

            baseEmbedding.NormalizeFaces();
            additionalEdges.Remove(initialEdge);
        }

        protected void SetFaceNode(Face face, Node node)
        {
            faceNode[face] = node;
        }

        protected Node GetFaceNode(Face face)
        {
            return faceNode[face];
        }

        protected internal Edge GetOriginalEdge(Edge edge)
        {
            return originalEdges[edge];
        }

        protected void SetOriginalEdge(Edge edge, Edge original)
        {
            originalEdges[edge] = original;
        }

        /// <summary>
        /// Only edges that exist when this is set are changed; edges created afterwards keep their
        /// own cost.
        /// </summary>
        public double DefaultCost
        {
            set
            {
                foreach (Edge edge in GetGraph().Edges)
                {
                    GetCosts()[edge] = value;
                }
            }
        }

        protected internal IMapper<Edge, double> GetCosts()
        {
            return edgeCosts;
        }

        protected double GetCost(Edge edge)
        {
            return GetCosts()[edge];
        }

        protected internal void SetCost(Edge edge, double cost)
        {
            GetCosts()[edge] = cost;
        }

        protected internal void SetLabel(Node node, String label)
        {
            nodeLabels[node] = label;
        }

        protected object GetLabel(Node node)
        {
            return nodeLabels[node];
        }

        protected internal int GetFaceMinLayer(Face face)
        {
            return faceMinLayers[face];
        }

        protected internal int GetLayer(Node node)
        {
            return nodeLayers[node];
        }

        private IList<Node> GetFaceNodes(Face face)
        {
            return faceNodes[face];
        }

        private void SetFaceNodes(Face face, IList<Node> nodes)
        {
            faceNodes[face] = nodes;
        }

        /// <summary>
        /// Returns the layer nodes of the edge's face. The outer face has no entry, so there a
        /// direction-1 edge gets the left chain and any other direction gets the right chain. An
        /// outer edge and its reverse holding 1 and 2 therefore land on different chains.
        /// </summary>
        protected internal IList<Node> GetNodeList(Edge edge)
        {
            Face faceline = baseEmbedding.GetFace(edge);
            IList<Node> list = GetFaceNodes(faceline);
            if (list == null)
            {
                if (treeData.GetDirection(edge) == 1)
                {
                    list = GetLeftOuterNodes();
                }
                else
                {
                    list = GetRightOuterNodes();
                }
            }

            return list;
        }

        protected IList<Node> GetLeftOuterNodes()
        {
            return leftOuterNodes;
        }

        protected IList<Node> GetRightOuterNodes()
        {
            return rightOuterNodes;
        }

        /// <summary>
        /// FindPath uses this to recognise connectors that lead into the outer face.
        /// </summary>
        protected internal bool IsOuterList(IList<Node> list)
        {
            return CollectionUtil.SequenceEquals(list, GetLeftOuterNodes()) || CollectionUtil.SequenceEquals(list, GetRightOuterNodes());
        }

        /// <summary>
        /// Lets FindPath connect the same layer index on the other outer chain, so a route can
        /// leave sourceNode or reach sinkNode on either side of the outer face.
        /// </summary>
        protected internal IList<Node> GetOppositeOuterList(IList<Node> list)
        {
            if (CollectionUtil.SequenceEquals(list, GetLeftOuterNodes()))
            {
                return GetRightOuterNodes();
            }
            if (CollectionUtil.SequenceEquals(list, GetRightOuterNodes()))
            {
                return GetLeftOuterNodes();
            }
            // Only lists that are the outer chains themselves are accepted; CollectionUtil.SequenceEquals is the
            // comparison used.
            throw new Exception("given vector equals neither the left nor the right outer face vector!");
        }

        /// <summary>
        /// The additional edges are reinserted for the ranking, so they must be out of the graph on
        /// entry, and are removed again after the hider restores the hidden edges. Every edge whose
        /// direction is not 1 is hidden, so ranks follow direction-1 edges only. Each of those
        /// edges has length 0 when required and 1 otherwise, and all weights are 1. Build stores
        /// the returned value in layerCount.
        /// </summary>
        internal int ComputeLayers(IMapper<Node, int> layers, YList<Edge> additionalEdges)
        {
            foreach (Edge edge in additionalEdges)
            {
                originalGraph.Reinsert(edge);
            }

            LayoutGraphHider hider = new LayoutGraphHider(originalGraph);
            foreach (Edge edge in originalGraph.Edges)
            {
                if (treeData.GetDirection(edge) != 1)
                    hider.Hide(edge);
            }

            IMapper<Edge, int> lengths = Mappers.FromDelegate<Edge, int>(GetEdgeLength, null);

            IMapper<Edge, int> weights = Mappers.FromConstant<Edge, int>(1);

            int result = RankAssignment.AssignRanks(originalGraph, layers, lengths, weights, null, null, null, false);

            hider.UnhideAll();
            foreach (Edge edge in additionalEdges)
            {
                originalGraph.Remove(edge);
            }

            return result;
        }

        public override void Dispose()
        {
            LayoutGraph graph = GetGraph();
            originalGraph.DisposeDataMap(nodeLayers);
            graph.DisposeDataMap(GetCosts());
            baseEmbedding.DisposeFaceMap(faceNodes);
            baseEmbedding.DisposeFaceMap(faceMinLayers);
            graph.DisposeDataMap(originalEdges);
            graph.DisposeDataMap(nodeLabels);
            base.Dispose();
        }

        /// <summary>
        /// requiredEdges is read without a null check, so RequiredEdges must be set before Build
        /// calls ComputeLayers.
        /// </summary>
        private int GetEdgeLength(Edge edge)
        {
            return requiredEdges[edge] ? 0 : 1;
        }
    }

    /// <summary>
    /// Finds the cheapest path through the face line graph between the
    /// end points of a given edge.
    /// </summary>
    internal class FacePathFinder
    {
        private PlanarizationInfo embedding;
        private SpanningTreeData treeData;
        /// <summary>
        /// Compared with the routed edge's ends; only at these nodes are outer connectors doubled
        /// and first edges updated.
        /// </summary>
        private Node sourceNode;
        private Node sinkNode;
        private IMapper<Edge, bool> forbiddenEdges = null, requiredEdges = null;


        public FacePathFinder(PlanarizationInfo planarEmbedding, SpanningTreeData spanningTreeData, Node source, Node sink)
        {
            embedding = planarEmbedding;
            treeData = spanningTreeData;
            sourceNode = source;
            sinkNode = sink;
        }

        public IMapper<Edge, bool> ForbiddenEdges
        {
            set
            {
                forbiddenEdges = value;
            }
        }

        public IMapper<Edge, bool> RequiredEdges
        {
            set
            {
                requiredEdges = value;
            }
        }

        /// <summary>
        /// Builds a fresh face line graph for the edge. A start node is linked to the slot at the
        /// source's layer in each face around edge.Source, and the slot one layer below the target
        /// in each face around edge.Target is linked to an end node. A cheapest path is then taken
        /// by cost. The original edges crossed on that path, in path order, go to an EdgeInserter
        /// together with the edges bounding the faces where the path starts and ends, and the same
        /// list is returned.
        /// </summary>
        protected internal YList<Edge> FindPath(Edge edge, YList<Edge> additionalEdges, YList<Edge> unused)
        {
            Edge sourceOuterEdge = null, sinkOuterEdge = null;

            FaceLineGraph faceGraph = new FaceLineGraph(embedding, treeData);
            faceGraph.ForbiddenEdges = forbiddenEdges;
            faceGraph.RequiredEdges = requiredEdges;
            faceGraph.Build(edge, additionalEdges);

            LayoutGraph graph = faceGraph.GetGraph();
            int startLayer = faceGraph.GetLayer(edge.Source);
            // Face nodes cover layers min to max minus 1, so a target on layer 5 is reached from
            // slot 4.
            int endLayer = faceGraph.GetLayer(edge.Target) - 1;
            Node start = graph.CreateNode();
            faceGraph.SetLabel(start, "S" + (startLayer));
            Node end = graph.CreateNode();
            faceGraph.SetLabel(end, "E" + (endLayer));

            // Maps each connector to the out-edge whose face it enters, so the path's first and
            // last edges tell where the new edge leaves the source and reaches the target.
            IMapper<Edge, Edge> connectorEdges = graph.CreateEdgeDataMap<Edge>();
            Edge firstConnector = null, lastConnector = null;

            // A face is used only if its range covers startLayer: with minimum layer 2 and three
            // nodes it covers layers 2 to 4, so startLayer 3 picks index 1. At sourceNode an
            // outer-face connector also gets a twin to the same index of the other outer chain,
            // and only the first one is kept as sourceOuterEdge.
            foreach (Edge outEdge in edge.Source.OutEdges)
            {
                Face faceline = embedding.GetFace(outEdge);
                IList<Node> list = faceGraph.GetNodeList(outEdge);
                if ((faceGraph.GetFaceMinLayer(faceline) <= startLayer) && (faceGraph.GetFaceMinLayer(faceline) + list.Count > startLayer))
                {
                    int index = startLayer - faceGraph.GetFaceMinLayer(faceline);
                    Edge connector = graph.CreateEdge(start, list[index]);
                    faceGraph.SetCost(connector, 0.0);
                    connectorEdges[connector] = outEdge;
                    if ((edge.Source == sourceNode) && faceGraph.IsOuterList(list))
                    {
                        sourceOuterEdge = connector;
                        Edge oppositeConnector = graph.CreateEdge(start, faceGraph.GetOppositeOuterList(list)[index]);
                        faceGraph.SetCost(oppositeConnector, 0.0);
                        connectorEdges[oppositeConnector] = outEdge;
                    }
                }
            }

            // Same as the source side, with connectors pointing into end and sinkNode in place of
            // sourceNode.
            foreach (Edge outEdge in edge.Target.OutEdges)
            {
                Face faceline = embedding.GetFace(outEdge);
                IList<Node> list = faceGraph.GetNodeList(outEdge);
                if ((faceGraph.GetFaceMinLayer(faceline) <= endLayer) && (faceGraph.GetFaceMinLayer(faceline) + list.Count > endLayer))
                {
                    int index = endLayer - faceGraph.GetFaceMinLayer(faceline);
                    Edge connector = graph.CreateEdge(list[index], end);
                    faceGraph.SetCost(connector, 0.0);
                    connectorEdges[connector] = outEdge;
                    if ((edge.Target == sinkNode) && faceGraph.IsOuterList(list))
                    {
                        sinkOuterEdge = connector;
                        Edge oppositeConnector = graph.CreateEdge(faceGraph.GetOppositeOuterList(list)[index], end);
                        faceGraph.SetCost(oppositeConnector, 0.0);
                        connectorEdges[oppositeConnector] = outEdge;
                    }
                }
            }

            YList<Edge> path = ShortestPaths.VXkd(graph, start, end, true, faceGraph.GetCosts());
            YList<Edge> crossedEdges = new YList<Edge>();
            // Connectors and chain edges have no original edge, so only crossing edges are added.
            foreach (Edge pathEdge in path)
            {
                Edge original = faceGraph.GetOriginalEdge(pathEdge);

                if (original != null)
                    crossedEdges.Add(original);
            }

            EdgeInserter inserter = new EdgeInserter(embedding);
            // The out-edge recorded for the first connector is the cursor's starting point; after
            // mXNt.SXNh moves the cursor, the reverse of its current edge is passed as sourceEdge.
            // The target side repeats this with the last connector.
            firstConnector = connectorEdges[path.First];
            ICursor<Edge> cursor = edge.Source.GetOutEdgeCursor(firstConnector);
            mXNt.SXNh(cursor);
            Edge sourceEdge = embedding.GetReverse(cursor.Current);
            lastConnector = connectorEdges[path.Last];
            cursor = edge.Target.GetOutEdgeCursor(lastConnector);
            mXNt.SXNh(cursor);
            Edge targetEdge = embedding.GetReverse(cursor.Current);
            YList<Edge> insertedEdges = inserter.InsertEdge(crossedEdges, sourceEdge, targetEdge, edge);
            graph.DisposeDataMap(connectorEdges);

            // Only when the path starts with the connector kept as sourceOuterEdge does the first
            // inserted edge, oriented to start at sourceNode, become its first outgoing edge; the
            // twin connector leaves it unchanged.
            if (path.First == sourceOuterEdge)
            {
                Edge firstEdge = insertedEdges.First;
                if (firstEdge.Source == sourceNode)
                {
                    treeData.SetFirstOutgoing(sourceNode, firstEdge);
                }
                else
                {
                    treeData.SetFirstOutgoing(sourceNode, embedding.GetReverse(firstEdge));
                }
            }

            // Likewise at the sink, where the last inserted edge, oriented to start at sinkNode,
            // becomes its first incoming edge.
            if (path.Last == sinkOuterEdge)
            {
                Edge lastEdge = insertedEdges.Last;
                if (lastEdge.Source == sinkNode)
                {
                    treeData.SetFirstIncoming(sinkNode, lastEdge);
                }
                else
                {
                    treeData.SetFirstIncoming(sinkNode, embedding.GetReverse(lastEdge));
                }
            }

            embedding.NormalizeFaces();
            // The outer face is set from sourceNode's first outgoing edge, which the step above
            // may just have replaced.
            embedding.SetOuterFace(embedding.GetFace(treeData.GetFirstOutgoing(sourceNode)));
            faceGraph.Dispose();

            return crossedEdges;
        }
    }
}

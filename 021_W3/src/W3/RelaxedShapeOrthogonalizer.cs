/*
 * Assigns bend strings and vertex angles to an orthogonal representation by solving a min-cost
 * flow over a network built from its vertices and faces. eNiT must supply the representation
 * before PNic runs. PNic first calls BuildFlowGraph, which builds the network and fills the
 * sourceTieEdges and sequenceEdges maps. c2lG then reads those maps to turn edge flows into
 * strings of '>' and '<', and flows on vertex tie edges into angles. The strings go to
 * AssignShapes, and also to s2Fp.l2FF when a2lS has turned the debug flag on. Afterwards dNi9
 * reports half the total string length.
 */
using System.Text;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace W3
{
    class RelaxedShapeOrthogonalizer : IOrthogonalizer
    {
        protected LayoutGraph F2lj;
        protected OrthogonalRepresentation J2lw;
        private int sequenceLength;
        private bool debugBoundarySequences;
        private static readonly double Epsilon = 0.001;
        /// <summary>
        /// Keyed by original edge, this holds the network edge from the edge's source-vertex node
        /// to its face node; it is set only for sources with in-degree below 4.
        /// </summary>
        private IMapper<Edge, Edge> sourceTieEdges;
        /// <summary>
        /// Keyed by original edge, this holds the network edge from the face the edge bounds to the
        /// face across its reverse edge.
        /// </summary>
        private IMapper<Edge, Edge> sequenceEdges;
        public RelaxedShapeOrthogonalizer()
        {
        }
        /// <summary>
        /// Returns the total computed by the last PNic run; it is 0 before any run.
        /// </summary>
        public int dNi9()
        {
            return sequenceLength;
        }
        public void eNiT(OrthogonalRepresentation lwg)
        {
            this.J2lw = lwg;
            this.F2lj = this.J2lw.GetGraph();
        }
        private static readonly int ZeroWeight = 0;
        private static readonly int UnitWeight = 1;
        private static readonly int SourceTieMinLength = 3;
        public void PNic()
        {
            LayoutGraph graph = LayoutGraph.CreateStructureGraph();
            IMapper<Node, int> graphNodeWeight = graph.CreateNodeDataMap<int>();
            IMapper<Edge, int> graphLabelTieWeight = graph.CreateEdgeDataMap<int>();
            IMapper<Edge, int> graphLabelTieMinLength = graph.CreateEdgeDataMap<int>();
            // BuildFlowGraph must come first, because it creates sourceTieEdges and sequenceEdges,
            // which c2lG dereferences for every edge.
            BuildFlowGraph(graph, graphNodeWeight, graphLabelTieWeight, graphLabelTieMinLength);
            IMapper<Edge, string> seqStrings = this.F2lj.CreateEdgeDataMap<string>();
            c2lG(graph, graphNodeWeight, graphLabelTieWeight, graphLabelTieMinLength, seqStrings);

            if (F2li())
            {
                IMapper<Face, bool> debugBoundarySequenceSegment = this.F2lj.Context.GetData<IMapper<Face, bool>>(s2VQ.H2Vi);

                PlanarEmbedding segmentLookup = J2lw.GetPlanarInformation();
                // The predicate selects edges that got at least one bend character, or whose face
                // or reverse edge's face is flagged in the context map under s2VQ.H2Vi.
                s2Fp.l2FF(this.F2lj, J2lw,
                    Mappers.FromDelegate<Edge, bool>(e => seqStrings[e].Length > 0 ||
                    debugBoundarySequenceSegment[segmentLookup.GetFace(e)] ||
debugBoundarySequenceSegment[segmentLookup.GetFace(segmentLookup.GetReverse(e))], null),
                    null);
            }
            // Shapes are assigned starting from the graph's first edge, taken to point Up; this
            // needs seqStrings filled for every edge, which c2lG does.
            J2lw.AssignShapes(seqStrings, F2lj.Edges.First, OrthogonalDirection.Up);
            // The edge maps were created on F2lj and the node and edge weight maps on the network,
            // so each is disposed on the graph that created it.
            this.F2lj.DisposeDataMap(seqStrings);
            this.F2lj.DisposeDataMap(sourceTieEdges);
            this.F2lj.DisposeDataMap(sequenceEdges);
            graph.DisposeDataMap(graphNodeWeight);
            graph.DisposeDataMap(graphLabelTieWeight);
            graph.DisposeDataMap(graphLabelTieMinLength);
        }
        private void BuildFlowGraph(LayoutGraph graph, IMapper<Node, int> graphNodeWeight,
        IMapper<Edge, int> graphLabelTieWeight, IMapper<Edge, int> graphLabelTieMinLength)
        {
            // This is the min-length given to a face-to-face edge whose neighboring face is not
            // flagged; a graph with 10 edges gives 40.
            int totalEdgesWeight = 4 * this.F2lj.Edges.Count;


            Node segmentsTopNode = graph.CreateNode();
            Node segmentsBottomNode = graph.CreateNode();
            sourceTieEdges = this.F2lj.CreateEdgeDataMap<Edge>();
            sequenceEdges = this.F2lj.CreateEdgeDataMap<Edge>();
            IMapper<Node, Node> originalToNewNodeMapping = this.F2lj.CreateNodeDataMap<Node>();

            IMapper<Face, Node> seqToNodeMap = J2lw.CreateFaceMap<Node>();
            IMapper<Face, bool> isSequenceSegment = this.F2lj.Context.GetData<IMapper<Face, bool>>(s2VQ.H2Vi);
            foreach (Node u in this.F2lj.Nodes)
            {
                // Each vertex with in-degree below 4 gets a network node fed from the top node
                // with 4 minus its in-degree, so in-degree 1 gives 3. Vertices with in-degree 4 or
                // more get no node, which leaves their mapping null.
                if (u.InDegree < 4)
                {
                    Node sn = graph.CreateNode();
                    graphNodeWeight[sn] = ZeroWeight;
                    Edge se = graph.CreateEdge(segmentsTopNode, sn);
                    graphLabelTieWeight[se] = ZeroWeight;
                    graphLabelTieMinLength[se] = 4 - u.InDegree;
                    originalToNewNodeMapping[u] = sn;
                }
            }
            foreach (Face r in J2lw.Faces())
            {
                Node sn = graph.CreateNode();
                graphNodeWeight[sn] = ZeroWeight;
                // Sequences with fewer than four edges draw the shortfall from the top node; the
                // sequence returned by GetOuterFace is excluded here and handled separately below.
                if (r.GetEdges().Count < 4 && J2lw.GetOuterFace() != r)
                {
                    Edge se = graph.CreateEdge(segmentsTopNode, sn);
                    graphLabelTieWeight[se] = ZeroWeight;
                    graphLabelTieMinLength[se] = 4 - r.GetEdges().Count;
                }
                if (r.GetEdges().Count > 4 &&
                J2lw.GetOuterFace() != r)
                {
                    Edge ts = graph.CreateEdge(sn, segmentsBottomNode);
                    graphLabelTieWeight[ts] = ZeroWeight;
                    graphLabelTieMinLength[ts] = r.GetEdges().Count - 4;
                }
                // The GetOuterFace sequence always drains its edge count plus four into the bottom node,
                // so 6 edges give a minimum of 10.
                if (J2lw.GetOuterFace() == r)
                {
                    Edge ts = graph.CreateEdge(sn, segmentsBottomNode);
                    graphLabelTieWeight[ts] = ZeroWeight;
                    graphLabelTieMinLength[ts] = r.GetEdges().Count + 4;
                }
                seqToNodeMap[r] = sn;
            }
            // This second pass runs after every face has a node, so the lookup of the face across
            // each reverse edge can find one created above.
            foreach (Face r in J2lw.Faces())
            {
                Node sn2 = seqToNodeMap[r];
                foreach (Edge e2 in r.GetEdges())
                {
                    Face rn = J2lw.GetFace(J2lw.GetReverseEdge(e2));
                    Node rn2 = seqToNodeMap[rn];
                    Edge te = graph.CreateEdge(sn2, rn2);
                    graphLabelTieWeight[te] = UnitWeight;
                    // The network edge is recorded for e2 so that c2lG can read its flow as the
                    // bend count on that side.
                    sequenceEdges[e2] = te;
                    // Edges into a flagged face get min-length 0, and all others get
                    // totalEdgesWeight.
                    if (isSequenceSegment[rn])
                    {
                        graphLabelTieMinLength[te] = ZeroWeight;
                    }
                    else
                    {
                        graphLabelTieMinLength[te] = totalEdgesWeight;
                    }
                    // A null here means the source had in-degree 4 or more, so no tie edge is
                    // added and sourceTieEdges keeps no entry for e2.
                    Node sn4 = originalToNewNodeMapping[e2.Source];
                    if (sn4 != null)
                    {
                        Edge pi = graph.CreateEdge(sn4, sn2);
                        graphLabelTieWeight[pi] = ZeroWeight;
                        graphLabelTieMinLength[pi] = SourceTieMinLength;
                        sourceTieEdges[e2] = pi;
                    }
                }
            }

            this.F2lj.DisposeDataMap(originalToNewNodeMapping);


            // The top node's supply is the sum of the min-lengths on its out edges, and the bottom
            // node takes the same amount negated; deficits of 3 and 1 give 4 and -4.
            int ds = 0;
            foreach (Edge el in segmentsTopNode.OutEdges)
            {
                ds += graphLabelTieMinLength[el];
            }
            graphNodeWeight[segmentsTopNode] = ds;
            graphNodeWeight[segmentsBottomNode] = -ds;
        }
        protected void c2lG(LayoutGraph graph, IMapper<Node, int> graphNodeWeight,
             IMapper<Edge, int> graphLabelTieWeight, IMapper<Edge, int> graphLabelTieMinLength, IMapper<Edge, string> seqStrings)
        {
            sequenceLength = 0;
            IMapper<Edge, int> segmentSequence = graph.CreateEdgeDataMap<int>();
            SuccessiveShortestPathMinCostFlow segmentOrder = new SuccessiveShortestPathMinCostFlow();

            // The solver receives graphLabelTieMinLength as its third argument,
            // graphLabelTieWeight as the cost and graphNodeWeight as the supplies; the resulting
            // flow on each network edge lands in segmentSequence.
            segmentOrder.GetMinCost(graph, null,
            graphLabelTieMinLength, graphLabelTieWeight, graphNodeWeight, segmentSequence, null);

            foreach (Edge e in this.F2lj.Edges)
            {
                StringBuilder writer = new StringBuilder();

                // inseq is the flow leaving e's face across e, and outseq is the flow leaving the
                // face of its reverse. For example, outseq 1 and inseq 2 yield "><<".
                int inseq = segmentSequence[sequenceEdges[e]];
                int outseq = segmentSequence[sequenceEdges[J2lw.GetReverseEdge(e)]];

                AppendCharNTimes(writer, outseq, '>');
                AppendCharNTimes(writer, inseq, '<');


                sequenceLength += writer.Length;
                seqStrings[e] = (writer.ToString());
                // When the source has in-degree below 4, the angle is one more than the flow on
                // its tie edge, so a flow of 1 gives angle 2; all other sources get angle 1.
                if (e.Source.InDegree < 4)
                {
                    int ns = segmentSequence[sourceTieEdges[e]];
                    J2lw.SetAngle(e, ns + 1);
                }
                else
                {
                    J2lw.SetAngle(e, 1);
                }
            }
            // When an edge and its reverse are both in F2lj.Edges, their strings draw on the same
            // two flows, so halving the sum gives one count per edge pair.
            sequenceLength /= 2;
            graph.DisposeDataMap(segmentSequence);
        }
        private static void AppendCharNTimes(StringBuilder stringBuilder, double n, char c)
        {
            // Epsilon absorbs floating-point error before flooring, so 2.9995 counts as 3, while
            // zero or a negative n appends nothing.
            int nsteps = (int)System.Math.Floor(n + Epsilon);
            for (int i = 0; i < nsteps; i++)
            {
                stringBuilder.Append(c);
            }
        }
        public bool F2li()
        {
            return debugBoundarySequences;
        }
        /// <summary>
        /// This must be set before PNic for the debug call there to run.
        /// </summary>
        public void a2lS(bool debugBoundarySequencesFromInput)
        {
            debugBoundarySequences = debugBoundarySequencesFromInput;
        }
    }
}

/*
 * Builds a planar embedding for the graph in a PlanarizationInfo from the graph's current drawing,
 * then puts back the nodes and edges it set aside. The setters must run before oNiB; oNiB returns
 * at once when no PlanarizationInfo is set. oNiB peels off the nodes flagged in the outer-node
 * mapper, takes out the marked edges, and calls EmbedFromDrawing on what is left. It then
 * reconnects the peeled nodes face by face through an EdgeInsertionRunner, or hands everything to
 * a PlanarEmbeddingCalculator when no edges are left. EmbedFromDrawing snaps nodes and edge paths
 * to exact points, builds a structure graph with a sweep line, and copies the representable parts
 * back as crossings, dummies and split edges. PortDistributor prepares the ports beforehand, and
 * Dispose restores the original edges of the shared PlanarizationInfo.
 */
namespace W3
{
	using System;
	using System.Collections.Generic;
	using zaldaNia.Utils;
	
	using IEnumerator = System.Collections.IEnumerator;
	
	using Node = zaldaNia.Layout.Graph.Node;
	using Edge = zaldaNia.Layout.Graph.Edge;
	using Bend = zaldaNia.Layout.Graph.Bend;
	
	using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
	using NodeLayout = zaldaNia.Layout.Graph.NodeLayout;
	using RelativePosition = zaldaNia.Layout.RelativePosition;
	using PointD = zaldaNia.Geometry.PointD;
	
	/// <summary>
	/// Computes the embedding of a planarized graph from its current drawing and reinserts the nodes that were set aside.
	/// </summary>
	sealed class DrawingEmbedder : g2x0, k2hL
	{
		/// <summary>
		/// Time budget for the whole run. oNiB compares it with TimeLimitClock.ElapsedMilliseconds,
		/// so it is in milliseconds. The default Int64.MaxValue leaves the run unbounded, and
		/// subtracting an elapsed time from it cannot overflow.
		/// </summary>
		private long maximumDuration = System.Int64.MaxValue;
		
		/// <summary>
		/// oNiB reads this value twice. It gives the edge insertion runner the budget minus the
		/// time already spent, and gives the fallback PlanarEmbeddingCalculator the full value.
		/// </summary>
		public long k2Rs()
		{
			return maximumDuration;
		}
		
		public void  RNi6(long value)
		{
			maximumDuration = value;
		}
		
		/// <summary>
		/// The shared target of all work. oNiB reads the graph from it and writes faces, crossings,
		/// dummies and split records into it. Dispose also calls into it, so it has to be set
		/// before Dispose is called.
		/// </summary>
		private PlanarizationInfo embedding;
		
		public void  eNin(PlanarizationInfo value)
		{
			embedding = value;
		}
		
		/// <summary>
		/// Optional edge flags. Edges removed while nodes are peeled off are set to true here. In
		/// phase II every edge still in the graph with a true flag is taken out before embedding.
		/// Afterwards every segment of a set-aside edge, together with its reverse, is set to true.
		/// </summary>
		private IMapper<Edge, bool> markedEdges;
		
		public void  C2R6(IMapper<Edge, bool> value)
		{
			markedEdges = value;
		}
		
		/// <summary>
		/// Optional node flags. Nodes mapped to true are removed with all their edges before the
		/// embedding is computed, and are reinserted one at a time afterwards.
		/// </summary>
		private IMapper<Node, bool> outerNodes;
		
		public void  j2RC(IMapper<Node, bool> value)
		{
			outerNodes = value;
		}
		
		/// <summary>
		/// Read through J2Rz in EmbedFromDrawing. When true, dummy nodes close to a real node are
		/// dissolved and the ports are moved to where those dummies were. When false, every dummy
		/// node is dissolved with RemoveCrossing.
		/// </summary>
		private bool adjustPorts = false;
		
		public bool J2Rz()
		{
			return adjustPorts;
		}
		public void  k2ed(bool value)
		{
			adjustPorts = value;
		}
		
		/// <summary>
		/// Computes the embedding.
		/// </summary>
		public void  oNiB()
		{
			// Without a PlanarizationInfo there is no graph to work on, so the call ends with no
			// effect.
			if (embedding == null)
			{
				return;
			}
			
			// The clock starts before the peeling and embedding phases, so both count against the
			// time later granted to the edge insertion runner.
			var startTime = TimeLimitClock.Start();
			
			LayoutGraph graph = embedding.GetGraph();
			YList<Node> embedNodesSorted = new YList<Node>();
			// Keeps a copy of each peeled node's edges, because removing the node and its edges
			// detaches them from the graph. Phase III uses the copy to reconnect the node, and the
			// final marking step uses it to flag the node's segments.
			IMapper<Node, YList<Edge>> savedOutEdges = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Edge>>();
			/*
			* I. Remove all nodes that are not needed for the embedding
			*/
			if (outerNodes != null)
			{
				// Priorities are held per node of this graph. Only outer nodes enter the queue.
				INodeIntPriorityQueue nodeSortedHeap = new NodeIntPriorityQueue(graph);
				int graphEdgeSize = graph.Edges.Count;
				for (IEnumerator it = graph.Nodes.GetEnumerator(); it.MoveNext(); )
				{
					Node node = (Node) it.Current;
					if (outerNodes[node])
					{
						int nonOuterNodeCount = 0;
						for (IEnumerator it2 = node.Edges.GetEnumerator(); it2.MoveNext(); )
						{
							Edge edge = (Edge) it2.Current;
							Node other = edge.Opposite(node);
							if (!outerNodes[other])
							{
								nonOuterNodeCount++;
							}
						}
						// Priority is the graph's total edge count minus the number of this node's
						// edges that lead to non-outer nodes. Example: with 10 edges in the graph
						// and 2 of the node's 3 edges going to non-outer nodes, the priority is 8.
						// An edge to another outer node does not lower the value.
						nodeSortedHeap.Add(node, graphEdgeSize - nonOuterNodeCount);
					}
				}
				
				while (!nodeSortedHeap.Empty)
				{
					// Nodes leave the queue in the order yNre gives, and that order is recorded in
					// embedNodesSorted.
					Node nextNode = nodeSortedHeap.yNre();
					
					embedNodesSorted.Add(nextNode);
					
					for (IEnumerator it2 = nextNode.Edges.GetEnumerator(); it2.MoveNext(); )
					{
						Edge edge = (Edge) it2.Current;
						Node other = edge.Opposite(nextNode);
						// A neighbour still waiting in the queue has its priority read with ANrM
						// and set one lower with gNrR. This happens once per connecting edge, so a
						// neighbour joined by two parallel edges drops by 2.
						if (nodeSortedHeap.Contains(other))
						{
							int oldDegree = nodeSortedHeap.ANrM(other);
							nodeSortedHeap.gNrR(other, oldDegree - 1);
						}
					}
				}
				
				// Nodes are removed in the reverse of the order they left the queue. Phase III
				// reinserts them in queue order, so each node comes back in the reverse of its
				// removal.
				for (ListCell<Node> cell = embedNodesSorted.LastCell; cell != null; cell = cell.Previous)
				{
					Node nextNode = cell.Info;
					// The edge list is copied before the loop below removes the edges from the
					// graph.
					savedOutEdges[nextNode] = LinkedItemEnumerableExtensions.ToYList<Edge>(nextNode.Edges);
					
					for (IEnumerator it2 = nextNode.Edges.GetEnumerator(); it2.MoveNext(); )
					{
						Edge edge = (Edge) it2.Current;
						// An edge between two peeled nodes was already removed together with the
						// node handled earlier, so it is only removed and flagged once.
						if (graph.Contains(edge))
						{
							graph.Remove(edge);
							if (markedEdges != null)
							{
								markedEdges[edge] = true;
							}
						}
					}
					
					graph.Remove(nextNode);
				}
			}
			
			/*
			* II. Remove the marked edges and embed the remaining graph
			*/
			YList<Edge> reinsertedEdges = new YList<Edge>();
			// Marked edges that are still in the graph are taken out and kept in reinsertedEdges.
			// The embedding is built without them, and they are inserted again at the end of phase
			// III. Edges flagged during peeling are already out of the graph and do not enter this
			// list.
			if (markedEdges != null)
			{
				for (IEnumerator it = graph.Edges.GetEnumerator(); it.MoveNext(); )
				{
					Edge edge = (Edge) it.Current;
					if (markedEdges[edge] && graph.Contains(edge))
					{
						graph.Remove(edge);
						reinsertedEdges.Add(edge);
					}
				}
			}
			
			if (graph.Edges.Count > 0)
			{
				// EmbedFromDrawing adds to reinsertedEdges the edges it cannot represent. It
				// leaves them, like the marked ones, outside the graph when it returns.
				EmbedFromDrawing(graph, reinsertedEdges);
			}
			
			/*
			* III. Reinsert removed elements and connect them with appropriate edges.
			*/
			
			if (graph.Edges.Count > 0)
			{
				// One runner serves every peeled node and the final batch of set-aside edges, so
				// all its insertions share a single time budget.
				EdgeInsertionRunner edgeCostProvider = new EdgeInsertionRunner(embedding);
				// Remaining budget for the runner. Example: a budget of 5000 with 1200 ms already
				// spent gives 3800.
				long localEndTime = (k2Rs() - TimeLimitClock.ElapsedMilliseconds(startTime));
				edgeCostProvider.SetMaximalDuration(localEndTime);
				
				for (IEnumerator nodeIterator = embedNodesSorted.GetEnumerator(); nodeIterator.MoveNext(); )
				{
					/*
					* For each node to be reinserted, try to connect it to every face
					* and keep the connection with the lowest edge costs.
					*/
					Node newNode = (Node) nodeIterator.Current;
					graph.Reinsert(newNode);
					YList<Edge> newEmbEdgeList = savedOutEdges[newNode];
					
					// A peeled node whose saved list has a tRP of zero is only reinserted, with no
					// edges attached.
					if (newEmbEdgeList.tRP != 0)
					{
						Edge dummy = null;
						int bestCosts = System.Int32.MaxValue;
						
						// The faces are copied into a new list first, because every trial below
						// inserts an edge into the embedding and then removes it again.
						for (IEnumerator it = new YList<Face>((IEnumerable<Face>) embedding.GetFaces()).GetEnumerator(); it.MoveNext(); )
						{
							Face face = (Face) it.Current;
							Edge newStart = null;
							// The anchor is the first edge of the face whose target is a normal
							// node, so the trial bridge attaches to a real node. A face with no
							// such edge is skipped.
							for (IEnumerator it2 = face.GetEdges().GetEnumerator(); it2.MoveNext(); )
							{
								Edge actual = (Edge) it2.Current;
								if (embedding.IsNormal(actual.Target))
								{
									newStart = actual;
									break;
								}
							}
							if (newStart != null)
							{
								Edge newEmbEdge = graph.CreateEdge(newStart.Target, newNode, null, RelativePosition.After, null, RelativePosition.After);
								// A temporary bridge from the anchor's target to the new node lets
								// the runner cost the node's saved edges as if the node sat in
								// this face.
								embedding.InsertBridgeEdge(newEmbEdge, newStart, null);
								
								int actCost = edgeCostProvider.Evaluate(newEmbEdgeList);
								
								// On equal cost, a face that puts the trial bridge on the outer
								// face replaces the earlier choice. The last such face wins.
								if (actCost < bestCosts || (actCost == bestCosts && embedding.GetFace(newEmbEdge) == embedding.GetOuterFace()))
								{
									bestCosts = actCost;
									dummy = newStart;
								}
								
								// Undoes the trial. The bridge leaves the embedding, and then both
								// the bridge and its reverse go through a reinsert and remove pair
								// in the graph, so neither remains in the graph after the trial.
								embedding.RemoveEdge(newEmbEdge);
								graph.Reinsert(newEmbEdge);
								graph.Remove(newEmbEdge);
								graph.Reinsert(embedding.GetReverse(newEmbEdge));
								graph.Remove(embedding.GetReverse(newEmbEdge));
							}
						}
						
						// The best anchor found above gets the bridge again. InsertEdges then
						// routes the saved edges with the node placed in that face, and the bridge
						// is removed in the same way as the trial bridges.
						Edge newEmbEdge2 = graph.CreateEdge(dummy.Target, newNode, null, RelativePosition.After, null, RelativePosition.After);
						embedding.InsertBridgeEdge(newEmbEdge2, dummy, null);
						
						edgeCostProvider.InsertEdges(newEmbEdgeList);
						embedding.RemoveEdge(newEmbEdge2);
						
						graph.Reinsert(newEmbEdge2);
						graph.Remove(newEmbEdge2);
						graph.Reinsert(embedding.GetReverse(newEmbEdge2));
						graph.Remove(embedding.GetReverse(newEmbEdge2));
					}
				}
				
				// The marked edges and the edges EmbedFromDrawing could not represent are routed
				// last, after every peeled node is back.
				edgeCostProvider.InsertEdges(reinsertedEdges);
			}
			else
			{
				// This path is taken when no edges remain. The graph is fully restored and a fresh
				// planar embedding is computed into the same PlanarizationInfo, using the whole
				// budget.
				PlanarEmbeddingCalculator planarEmbedder = new PlanarEmbeddingCalculator();
				planarEmbedder.RNi6(k2Rs());
				
				for (IEnumerator edgeIt = reinsertedEdges.GetEnumerator(); edgeIt.MoveNext(); )
				{
					Edge edge = (Edge) edgeIt.Current;
					graph.Reinsert(edge);
				}
				
				for (IEnumerator nodeIt = embedNodesSorted.GetEnumerator(); nodeIt.MoveNext(); )
				{
					Node newNode = (Node) nodeIt.Current;
					
					graph.Reinsert(newNode);
					
					for (IEnumerator edgeIt = savedOutEdges[newNode].GetEnumerator(); edgeIt.MoveNext(); )
					{
						Edge edge = (Edge) edgeIt.Current;
						
						//edges could be there already, if one of the nodes had already been reinserted
						if (!graph.Contains(edge))
						{
							graph.Reinsert(edge);
						}
					}
				}
				
				planarEmbedder.eNin(embedding);
				// The calculator receives the shared PlanarizationInfo, so its result replaces the
				// embedding that oNiB would otherwise have built.
				planarEmbedder.oNiB();
			}
			
			// If no valid outer face has been set, the face of the graph's first edge becomes the
			// outer face.
			if (!embedding.HasValidOuterFace())
			{
				embedding.SetOuterFace(embedding.GetFace(graph.Edges.First));
			}
			
			embedding.NormalizeFaces();
			
			// Set-aside edges may come back split into several segments at crossings. Every
			// segment and its reverse is flagged, so callers can tell which parts of the embedding
			// came from reinserted edges.
			if (markedEdges != null)
			{
				for (IEnumerator it = reinsertedEdges.GetEnumerator(); it.MoveNext(); )
				{
					Edge edge = (Edge) it.Current;
					for (IEnumerator it2 = embedding.GetSegments(edge).GetEnumerator(); it2.MoveNext(); )
					{
						Edge part = (Edge) it2.Current;
						markedEdges[part] = true;
						markedEdges[embedding.GetReverse(part)] = true;
					}
				}
				
				// The edges of peeled nodes are flagged in the same way, segment by segment, in
				// both directions.
				for (IEnumerator nlx = embedNodesSorted.GetEnumerator(); nlx.MoveNext(); )
				{
					Node node = (Node) nlx.Current;
					for (IEnumerator it2 = savedOutEdges[node].GetEnumerator(); it2.MoveNext(); )
					{
						Edge edge = (Edge) it2.Current;
						for (IEnumerator it3 = embedding.GetSegments(edge).GetEnumerator(); it3.MoveNext(); )
						{
							Edge part = (Edge) it3.Current;
							markedEdges[part] = true;
							markedEdges[embedding.GetReverse(part)] = true;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Determines whether the port of the passed edge at the given end lies on the border
		/// of the node at that end.
		/// </summary>
		/// <param name="edge">The edge to check.
		/// </param>
		/// <param name="atSource">whether to check the source or the target of the edge.
		/// </param>
		/// <returns> <code>true</code> if the port of the specified edge lies on the border
		/// of the node at the given end.
		/// </returns>
		private static bool IsPortOnBorder(Edge edge, bool atSource)
		{
			// Uses exact == on each coordinate and tests only one coordinate per side. Example:
			// for a node at (10,20) of size 30x40, the port (40,35) matches the right side x=40
			// and returns true; (25,35) matches no side and returns false.
			var nl = atSource ? edge.Source.Layout : edge.Target.Layout;
			PointD srcLoc = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
			return srcLoc.Y == nl.Y || srcLoc.X == nl.X || (srcLoc.X == nl.X + nl.Width) || (srcLoc.Y == nl.Y + nl.Height);
		}
		
		/// <summary>
		/// Rebuilds the embedding of the topology from its drawing in several stages. Nodes and
		/// paths are snapped to exact points, edges the structure graph cannot express are dropped
		/// into removedEdges, a structure graph is built from the segments, and crossings, dummies
		/// and split chains are copied back into the PlanarizationInfo. On return, removedEdges
		/// holds every dropped edge, and those edges are not in the topology.
		/// </summary>
		private void  EmbedFromDrawing(LayoutGraph topology, YList<Edge> removedEdges)
		{
			EdgeOrderComparer edgeOrder = new EdgeOrderComparer();
			
			for (IEnumerator edgeIt = topology.Edges.GetEnumerator(); edgeIt.MoveNext(); )
			{
				Edge edge = (Edge) edgeIt.Current;
				// Every edge's path is refreshed before any path point is read in the steps below.
				edge.UpdatePath();
			}
			
			// A single kernel instance does every snap and every geometric test, so all exact
			// points and segments come from the same conversion.
			IExactGeometryKernel orthogonalConverter = ExactGeometryKernel.p2Ma;
			
			/*
			* 1) map the nodes and the edge paths of the drawing to grid points
			*/
			var nodeToExtraNodesMap = topology.CreateNodeDataMap<ExactPoint[]>();
			var nodeToLocationMap = topology.CreateNodeDataMap<ExactPoint>();
			var edgeToAllBendsMap = topology.CreateEdgeDataMap<List<ExactSegment>>();
			
			// Groups nodes by their snapped centre. Nodes whose centres snap to the same exact
			// point share one list.
			var locationToNodeSetMap = new Myk<ExactPoint, List<Node>>();
			for (IEnumerator nodesIt = topology.Nodes.GetEnumerator(); nodesIt.MoveNext(); )
			{
				Node node = (Node) nodesIt.Current;
				
				double x = node.Layout.CenterX;
				double y = node.Layout.CenterY;
				ExactPoint location = MapNodeToGrid(x, y, orthogonalConverter);
				
				nodeToLocationMap[node] = location;
				
				List<Node> nodeSet = locationToNodeSetMap[location];
				if (nodeSet == null)
				{
					nodeSet = new List<Node>();
					locationToNodeSetMap[location] = nodeSet;
				}
				nodeSet.Add(node);
			}
			
			// Each node gets an enlarged rectangle built from floored values. Example: X=10.7,
			// Y=20.2, W=30.5, H=40.9 floor to 10, 20, 30, 40, giving corners (9,19), (42,19),
			// (42,62) and (9,62). The rectangle is only used by the port adjustment near the end,
			// through YNSg.
			double gridThreshold = 1d;
			
			for (IEnumerator nodesIt = topology.Nodes.GetEnumerator(); nodesIt.MoveNext(); )
			{
				Node node = (Node) nodesIt.Current;
				
				double flrX = System.Math.Floor(node.Layout.X);
				double flrY = System.Math.Floor(node.Layout.Y);
				
				double flrWidth = System.Math.Floor(node.Layout.Width);
				double flrHeight = System.Math.Floor(node.Layout.Height);
				
				ExactPoint[] rectangle = new ExactPoint[4];
				rectangle[0] = (MapNodeToGrid(flrX - gridThreshold, flrY - gridThreshold, orthogonalConverter));
				rectangle[1] = (MapNodeToGrid(flrX + flrWidth + 2 * gridThreshold, flrY - gridThreshold, orthogonalConverter));
				rectangle[2] = (MapNodeToGrid(flrX + flrWidth + 2 * gridThreshold, flrY + flrHeight + 2 * gridThreshold, orthogonalConverter));
				rectangle[3] = (MapNodeToGrid(flrX - gridThreshold, flrY + flrHeight + 2 * gridThreshold, orthogonalConverter));
				
				nodeToExtraNodesMap[node] = rectangle;
			}
			
			var newSplits = topology.CreateNodeDataMap<bool>();
			var locationToSetRepNodeMap = new Myk<ExactPoint, Node>(locationToNodeSetMap.Count);
			// The first node in each location group represents the group. The others are flagged
			// in newSplits, removed with their edges, and reinserted at the end.
			foreach (ExactPoint location in locationToNodeSetMap.Keys)
			{
				List<Node> dupSet = locationToNodeSetMap[location];
				for (int i = 1; i < dupSet.Count; i++)
				{
					Node dupNode = dupSet[i];
					newSplits[dupNode] = true;
				}
				locationToSetRepNodeMap[location] = dupSet[0];
			}
			
			for (IEnumerator edgeIt = topology.Edges.GetEnumerator(); edgeIt.MoveNext(); )
			{
				Edge edge = (Edge) edgeIt.Current;
				
				// An edge is dropped if it touches a non-representative node or if either of its
				// ports fails the border test, because the structure graph cannot connect such an
				// edge at a node location.
				if (newSplits[edge.Source] || newSplits[edge.Target] || (!IsPortOnBorder(edge, true)) || (!IsPortOnBorder(edge, false)))
				{
					removedEdges.Add(edge);
					topology.Remove(edge);
				}
			}
			
			YList<Node> restored = new YList<Node>();
			for (IEnumerator it = topology.Nodes.GetEnumerator(); it.MoveNext(); )
			{
				Node current = (Node) it.Current;
				if (newSplits[current])
				{
					restored.Add(current);
					topology.Remove(current);
				}
			}
			topology.DisposeDataMap<bool>(newSplits);
			
			// SeparateCornerPorts runs first, so corner ports are already on a side when
			// DistributePorts groups the edges by port location and chooses a side for each group.
			PortDistributor extendedOrthogonalization = new PortDistributor(topology, orthogonalConverter, 1.0);
			
			extendedOrthogonalization.SeparateCornerPorts();
			extendedOrthogonalization.DistributePorts();
			
			YList<ExactSegment> listOfBends = new YList<ExactSegment>();
			
			// map from the segments to the edges they belong to
			IDictionary<IdentityKey, Edge> extBendToOrigEdge = new Myk<IdentityKey, Edge>();
			
			for (IEnumerator edgeIter = topology.Edges.GetEnumerator(); edgeIter.MoveNext(); )
			{
				Edge edge = (Edge) edgeIter.Current;
				
				List<ExactPoint> bendList = new List<ExactPoint>();
				
				ExactPoint sourceLocation = nodeToLocationMap[edge.Source];
				ExactPoint targetLocation = nodeToLocationMap[edge.Target];
				
				// Each edge becomes a polyline from the source centre through its snapped path
				// points to the target centre. Repeated points are skipped. Example: path points
				// snapping to A, B, B, C give S, A, B, C, T, and T is left out when it equals C.
				bendList.Add(sourceLocation);
				ExactPoint lastPoint = sourceLocation;
				
				foreach (PointD pathPoint in GraphPathHelpers.GetPathPoints(edge))
				{
					double tmpX = pathPoint.X;
					double tmpY = pathPoint.Y;
					ExactPoint tmpJ2MV = MapNodeToGrid(tmpX, tmpY, orthogonalConverter);
					
					if (!tmpJ2MV.Equals((object) lastPoint))
					{
						bendList.Add(tmpJ2MV);
					}
					
					lastPoint = tmpJ2MV;
				}
				if (!(targetLocation.Equals((object) lastPoint)))
				{
					bendList.Add(targetLocation);
				}
				
				List<ExactSegment> edgeList = new List<ExactSegment>(bendList.Count - 1);
				for (int b = 1; b < bendList.Count; b++)
				{
					ExactSegment segment = orthogonalConverter.CNSA(bendList[b - 1], bendList[b]);
					
					listOfBends.Add(segment);
					edgeList.Add(segment);
					// Segments are keyed by reference, so two edges with segments of equal value
					// still map back to their own edge.
					extBendToOrigEdge[IdentityKey.Create(segment)] = edge;
				}
				
				edgeToAllBendsMap[edge] = edgeList;
			}
			
			/*
			* 2) build the structure graph from the segments
			*/
			LayoutGraph extendedTopology = LayoutGraph.CreateStructureGraph();
			var structureTopology = new PlanarEmbedding(extendedTopology);
			var extToLocationMap = extendedTopology.CreateNodeDataMap<ExactPoint>();
			var edgSegToStrucEdge = extendedTopology.CreateEdgeDataMap<ExactSegment>();
			// The arrangement fills the exact location of each structure node and the segment
			// behind each structure edge. The lookup below matches by reference, so it only finds
			// segments that are the very objects created above.
			new SweepLineArrangement().ComputePlanarGraph(orthogonalConverter, listOfBends, structureTopology, extToLocationMap, edgSegToStrucEdge);
			
			var structEdgeToOrigEdgeMap = extendedTopology.CreateEdgeDataMap<Edge>();
			var realExtNodeMap = extendedTopology.CreateNodeDataMap<Node>();
			
			// set up the mapper from the structure edges to the original edges
			foreach (Edge edge in extendedTopology.Edges)
			{
				ExactSegment fromArray = edgSegToStrucEdge[edge];
				
				Edge inOrTg = extBendToOrigEdge[IdentityKey.Create(fromArray)];
				structEdgeToOrigEdgeMap[edge] = inOrTg;
				// The edge and its reverse both point to the same original edge, so either
				// direction can be checked against the contraction flags.
				structEdgeToOrigEdgeMap[structureTopology.GetReverse(edge)] = inOrTg;
			}
			
			/*
			* 3) Mark the original edges that cannot be represented by the structure graph.
			*/
			
			var contractedGraphEdges = topology.CreateEdgeDataMap<bool>();
			var structEdgesOrderMap = extendedTopology.CreateEdgeDataMap<int>();
			
			for (IEnumerator it = extendedTopology.Nodes.GetEnumerator(); it.MoveNext(); )
			{
				Node node = (Node) it.Current;
				int outEdgeIndex = 0;
				
				// Records each structure edge's position among its node's out-edges. This index
				// becomes the sort key for the topology edges later on.
				for (IEnumerator it2 = node.OutEdges.GetEnumerator(); it2.MoveNext(); )
				{
					Edge edge = (Edge) it2.Current;
					structEdgesOrderMap[edge] = outEdgeIndex++;
				}
				
				ExactPoint nodLoc = extToLocationMap[node];
				
				Node original = null;
				// A location with no representative means the structure node was produced by the
				// arrangement and stands for no original node.
				if ((original = locationToSetRepNodeMap[nodLoc]) == null)
				{
					// the current node does not represent a node of the original graph
					bool faulty = true;
					
					var outArray = new Edge[node.OutDegree];
					var inArray = new Edge[node.InDegree];
					
					int counter = 0;
					for (IEnumerator it2 = node.OutEdges.GetEnumerator(); it2.MoveNext(); )
					{
						Edge anEdge = (Edge) it2.Current;
						outArray[counter++] = anEdge;
					}
					
					counter = 0;
					for (IEnumerator it2 = node.InEdges.GetEnumerator(); it2.MoveNext(); )
					{
						Edge anEdge = (Edge) it2.Current;
						inArray[counter++] = anEdge;
					}
					
					// With two edges in and two out, the point counts as a plain bend when both
					// out-edges, and both in-edges, belong to one original edge. If they belong to
					// different edges, two edges meet here and all of them are flagged for
					// contraction.
					if ((node.OutDegree == 2) && (node.InDegree == 2))
					{
						Edge faceForte1 = structEdgeToOrigEdgeMap[outArray[0]];
						Edge faceForte2 = structEdgeToOrigEdgeMap[outArray[1]];
						Edge foreFace1 = structEdgeToOrigEdgeMap[inArray[0]];
						Edge foreFace2 = structEdgeToOrigEdgeMap[inArray[1]];
						
						if ((faceForte1 != faceForte2) || (foreFace1 != foreFace2))
						{
							faulty = false;
						}
					}
					else if ((node.OutDegree == 4) && (node.InDegree == 4))
					{
						Edge faceForte1 = structEdgeToOrigEdgeMap[outArray[0]];
						Edge faceForte2 = structEdgeToOrigEdgeMap[outArray[1]];
						Edge faceForte3 = structEdgeToOrigEdgeMap[outArray[2]];
						Edge faceForte4 = structEdgeToOrigEdgeMap[outArray[3]];
						
						if (faceForte1 == faceForte3 && faceForte2 == faceForte4 && faceForte1 != faceForte2)
						{
							faulty = true;
						}
						else
						{
							faulty = false;
						}
					}
					else
					{
						// Any other degree cannot be expressed as a bend or a crossing, so every
						// original edge through the point is flagged.
						for (IEnumerator it2 = node.OutEdges.GetEnumerator(); it2.MoveNext(); )
						{
							Edge edge = (Edge) it2.Current;
							Edge origEdge = structEdgeToOrigEdgeMap[edge];
							contractedGraphEdges[origEdge] = true;
						}
					}
					
					if (!(faulty))
					{
						for (IEnumerator it2 = node.OutEdges.GetEnumerator(); it2.MoveNext(); )
						{
							Edge edge = (Edge) it2.Current;
							Edge origEdge = structEdgeToOrigEdgeMap[edge];
							contractedGraphEdges[origEdge] = true;
						}
					}
				}
				else
				{
					for (IEnumerator it2 = node.OutEdges.GetEnumerator(); it2.MoveNext(); )
					{
						Edge edge = (Edge) it2.Current;
						
						// The structure node takes over the representative node. Each edge leaving
						// it has to be the first segment of an original edge starting at this
						// node, or the last segment of one ending here; otherwise that original
						// edge is flagged.
						realExtNodeMap[node] = original;
						
						Edge structEdge = edge;
						ExactSegment orthoEdge = edgSegToStrucEdge[structEdge];
						
						Edge origEdge = structEdgeToOrigEdgeMap[structEdge];
						
						List<ExactSegment> segList = edgeToAllBendsMap[origEdge];
						
						ExactSegment sourceSegment = segList[0];
						ExactSegment targetSegment = segList[segList.Count - 1];
						
						bool isSourceEdge = (origEdge.Source == original && (orthoEdge == sourceSegment));
						bool isTargetEdge = (origEdge.Target == original && (orthoEdge == targetSegment));
						if ((!isSourceEdge) && (!isTargetEdge))
						{
							contractedGraphEdges[origEdge] = true;
						}
					}
				}
			}
			
			// remove dummy nodes that would not keep exactly two or four edges
			bool modifiedGraph = true;
			// The loop repeats until a full pass removes nothing. Flagging edges at one removed
			// node can change the unflagged degree of other dummy nodes.
			while (modifiedGraph)
			{
				modifiedGraph = false;
				for (IEnumerator nodes = extendedTopology.Nodes.GetEnumerator(); nodes.MoveNext(); )
				{
					Node structNode = (Node) nodes.Current;
					
					if (realExtNodeMap[structNode] == null)
					{
						int faultyDegree = 0;
						for (IEnumerator it2 = structNode.OutEdges.GetEnumerator(); it2.MoveNext(); )
						{
							Edge edge = (Edge) it2.Current;
							Edge origEdge = structEdgeToOrigEdgeMap[edge];
							if (contractedGraphEdges[origEdge] == false)
							{
								faultyDegree++;
							}
						}
						if (faultyDegree != 4 && faultyDegree != 2)
						{
							for (IEnumerator it2 = structNode.OutEdges.GetEnumerator(); it2.MoveNext(); )
							{
								Edge edge = (Edge) it2.Current;
								Edge origEdge = structEdgeToOrigEdgeMap[edge];
								contractedGraphEdges[origEdge] = true;
							}
							extendedTopology.Remove(structNode);
							modifiedGraph = true;
						}
					}
				}
			}
			
			// Structure edges that belong to flagged original edges are dropped, leaving only the
			// parts that will be copied into the topology.
			for (IEnumerator it = extendedTopology.Edges.GetEnumerator(); it.MoveNext(); )
			{
				Edge edge = (Edge) it.Current;
				if (contractedGraphEdges[structEdgeToOrigEdgeMap[edge]])
				{
					extendedTopology.Remove(edge);
				}
			}
			
			for (IEnumerator it = extendedTopology.Nodes.GetEnumerator(); it.MoveNext(); )
			{
				Node structNode = (Node) it.Current;
				if (realExtNodeMap[structNode] == null)
				{
					// Each remaining dummy structure node becomes a new topology node centred at
					// its exact location converted back with vNSl. An out-degree of 4 marks it as
					// a crossing, and 2 marks it as a dummy.
					Node createdNode = topology.CreateNode(0, 0);
					nodeToLocationMap[createdNode] = extToLocationMap[structNode];
					PointD dright = orthogonalConverter.vNSl(extToLocationMap[structNode]);
					createdNode.Layout.SetCenter(dright.X, dright.Y);
					realExtNodeMap[structNode] = createdNode;
					if (structNode.OutDegree == 4)
					{
						embedding.MarkCrossing(createdNode);
					}
					else if (structNode.OutDegree == 2)
					{
						embedding.MarkDummy(createdNode);
					}
				}
			}
			
			structureTopology.CalculateFaces();
			foreach (Face face in structureTopology.GetFaces())
			{
				YList<ExactPoint> listOfStrNodes = new YList<ExactPoint>();
				for (IEnumerator edgeIter = face.GetEdges().GetEnumerator(); edgeIter.MoveNext(); )
				{
					Edge edge = (Edge) edgeIter.Current;
					listOfStrNodes.Add(extToLocationMap[edge.Source]);
				}
				var currentCHull = new ExactPolygon(listOfStrNodes.ToArray(), true, orthogonalConverter);
				
				// The face whose polygon gives k2x3 equal to 0 becomes the outer face. If none
				// matches, the first face is used when any faces exist.
				if (currentCHull.k2x3() == 0)
				{
					structureTopology.SetOuterFace(face);
					break;
				}
			}
			
			if (structureTopology.GetOuterFace() == null && structureTopology.FaceCount() > 0)
			{
				structureTopology.SetOuterFace(structureTopology.GetFaces().First);
			}
			
			// Flagged original edges leave the topology and join removedEdges, so the caller can
			// route them again later.
			for (IEnumerator edgesIt = topology.Edges.GetEnumerator(); edgesIt.MoveNext(); )
			{
				Edge edge = (Edge) edgesIt.Current;
				if (contractedGraphEdges[edge])
				{
					removedEdges.Add(edge);
					topology.Remove(edge);
				}
			}
			
			topology.DisposeDataMap<bool>(contractedGraphEdges);
			
			var reconnectedEdges = topology.CreateEdgeDataMap<Edge>();
			edgeOrder.order = topology.CreateEdgeDataMap<int>();
			var reconnedClusterEdge = extendedTopology.CreateEdgeDataMap<Edge>();
			
			for (IEnumerator edgesIt = extendedTopology.Edges.GetEnumerator(); edgesIt.MoveNext(); )
			{
				Edge edge = (Edge) edgesIt.Current;
				Node newSource = realExtNodeMap[edge.Source];
				Node newTarget = realExtNodeMap[edge.Target];
				
				Edge newEdge = null;
				if (!structureTopology.IsTemporary(edge))
				{
					// An edge with a non-normal end is a new piece between dummies or crossings
					// and has to be created. An edge between two normal nodes reuses the original
					// topology edge.
					if ((!(embedding.IsNormal(newSource))) || (!(embedding.IsNormal(newTarget))))
					{
						// edge was not there before and has to be inserted as a new edge
						newEdge = topology.CreateEdge(newSource, newTarget, null, RelativePosition.After, null, RelativePosition.After);
					}
					else
					{
						// edge was there before, reuse the original edge
						newEdge = structEdgeToOrigEdgeMap[edge];
					}
					reconnectedEdges[newEdge] = edge;
					reconnedClusterEdge[edge] = newEdge;
					edgeOrder.order[newEdge] = structEdgesOrderMap[edge];
				}
			}
			// Temporary edges are created in a second pass, so the counterparts of their
			// non-temporary reverses already exist when SetReverse is called.
			for (IEnumerator edges = extendedTopology.Edges.GetEnumerator(); edges.MoveNext(); )
			{
				Edge edge = (Edge) edges.Current;
				Node newSource = realExtNodeMap[edge.Source];
				Node newTarget = realExtNodeMap[edge.Target];
				
				Edge newEdge = null;
				if (structureTopology.IsTemporary(edge))
				{
					newEdge = topology.CreateEdge(newSource, newTarget, null, RelativePosition.After, null, RelativePosition.After);
					embedding.MarkAsTemporary(newEdge);
					
					embedding.SetReverse(newEdge, reconnedClusterEdge[structureTopology.GetReverse(edge)]);
					reconnectedEdges[newEdge] = edge;
					reconnedClusterEdge[edge] = newEdge;
					edgeOrder.order[newEdge] = structEdgesOrderMap[edge];
				}
			}
			
			YList<Edge> cutEdges = new YList<Edge>();
			
			// Original edges that got no structure counterpart were replaced by chains of new
			// pieces, and are taken out of the topology.
			for (IEnumerator edges = topology.Edges.GetEnumerator(); edges.MoveNext(); )
			{
				Edge edge = (Edge) edges.Current;
				if (reconnectedEdges[edge] == null)
				{
					cutEdges.Add(edge);
					topology.Remove(edge);
				}
			}
			
			for (IEnumerator nodes = topology.Nodes.GetEnumerator(); nodes.MoveNext(); )
			{
				Node node = (Node) nodes.Current;
				if (embedding.IsNormal(node))
				{
					for (IEnumerator edges = node.OutEdges.GetEnumerator(); edges.MoveNext(); )
					{
						Edge curEdge = (Edge) edges.Current;
						if ((embedding.IsTemporary(curEdge)) || (embedding.IsNormal(curEdge.Target)))
						{
							continue;
						}
						
						YList<Edge> pathToBeReconnected = new YList<Edge>();
						// Starting from an edge that leaves a normal node toward a dummy, the walk
						// follows at each step the out-edge whose structure edge belongs to the
						// same original edge, until it reaches a normal node. The chain found is
						// reported as the split of that original edge.
						Edge firstEdge = structEdgeToOrigEdgeMap[reconnectedEdges[curEdge]];
						
						while (!embedding.IsNormal(curEdge.Target))
						{
							Node adjacentNode = curEdge.Target;
							pathToBeReconnected.Add(curEdge);
							for (IEnumerator edges2 = adjacentNode.OutEdges.GetEnumerator(); edges2.MoveNext(); )
							{
								curEdge = (Edge) edges2.Current;
								if (structEdgeToOrigEdgeMap[reconnectedEdges[curEdge]] == firstEdge)
								{
									break;
								}
							}
						}
						
						// add the last edge that reaches the original node
						pathToBeReconnected.Add(curEdge);
						embedding.FireEdgeSplit(firstEdge, pathToBeReconnected.ToArray());
						embedding.UpdateRecoveryInfo(firstEdge, pathToBeReconnected, u2en.u2eK);
					}
				}
			}
			
			// sort the edges according to their order in the structure graph
			topology.SortEdges((Comparison<Edge>) null, edgeOrder.Compare);
			
			if (structureTopology.GetOuterFace() != null)
			{
				embedding.CalculateFaces();
				
				Edge dedge = structureTopology.GetOuterFace().GetEdges().First;
				// The topology's outer face is the face of the counterpart of the first edge on
				// the structure graph's outer face.
				embedding.SetOuterFace(embedding.GetFace(reconnedClusterEdge[dedge]));
			}
			
			if (J2Rz())
			{
				for (IEnumerator it3 = topology.Nodes.GetEnumerator(); it3.MoveNext(); )
				{
					Node node = (Node) it3.Current;
					if (embedding.IsNormal(node))
					{
						// The out-edges are copied before the loop, because RemoveCrossing changes
						// the node's edges while the loop runs.
						for (IEnumerator ota = new YList<Edge>((IEnumerable<Edge>) node.OutEdges).GetEnumerator(); ota.MoveNext(); )
						{
							Edge oldEdge = (Edge) ota.Current;
							Edge anotherEdge = oldEdge;
							
							PointD? lastLoc = null;
							PointD? lastTargetLoc = null;
							ExactPoint[] rectangle = nodeToExtraNodesMap[node];
							
							// Walks outward through dummy nodes as long as YNSg accepts their
							// location against the node's enlarged rectangle. Each dummy is
							// dissolved, and the merged edge is turned, if needed, so that it
							// starts at the node.
							while (embedding.IsDummy(anotherEdge.Target))
							{
								Node targetNode = anotherEdge.Target;
								ExactPoint targetLoc = nodeToLocationMap[targetNode];
								
								if (!orthogonalConverter.YNSg(rectangle, targetLoc))
								{
									break;
								}
								
								// The other in-edge at the dummy supplies the port the merged edge
								// takes at its far end.
								Edge correct = (targetNode.FirstInEdge == anotherEdge) ? targetNode.LastInEdge : targetNode.FirstInEdge;
								
								lastTargetLoc = correct.SourcePortLocation;
								anotherEdge = embedding.RemoveCrossing(targetNode);
								if (anotherEdge.Source != node)
								{
									anotherEdge = embedding.GetReverse(anotherEdge);
								}
								lastLoc = orthogonalConverter.vNSl(targetLoc);
							}
							
							if (lastLoc != null)
							{
								// The source port moves to the last dissolved dummy's location,
								// and the reverse edge receives the same point as its target port.
								anotherEdge.SourcePortLocation = lastLoc.Value;
								embedding.GetReverse(anotherEdge).TargetPortLocation = lastLoc.Value;
							}
							if (lastTargetLoc != null)
							{
								anotherEdge.TargetPortLocation = lastTargetLoc.Value;
								embedding.GetReverse(anotherEdge).SourcePortLocation = lastTargetLoc.Value;
							}
						}
					}
				}
			}
			else
			{
				for (IEnumerator it3 = topology.Nodes.GetEnumerator(); it3.MoveNext(); )
				{
					Node node = (Node) it3.Current;
					if (embedding.IsDummy(node))
					{
						// Without port adjustment, every dummy node is dissolved wherever it lies.
						embedding.RemoveCrossing(node);
					}
				}
			}
			
			extendedTopology.DisposeDataMap<ExactPoint>(extToLocationMap);
			extendedTopology.DisposeDataMap<Node>(realExtNodeMap);
			extendedTopology.DisposeDataMap<ExactSegment>(edgSegToStrucEdge);
			extendedTopology.DisposeDataMap<Edge>(structEdgeToOrigEdgeMap);
			extendedTopology.DisposeDataMap<int>(structEdgesOrderMap);
			extendedTopology.DisposeDataMap<Edge>(reconnedClusterEdge);
			
			topology.DisposeDataMap<ExactPoint>(nodeToLocationMap);
			topology.DisposeDataMap<ExactPoint[]>(nodeToExtraNodesMap);
			
			// Non-representative nodes come back first. The dropped edges are then reinserted and
			// removed again, so they end up outside the topology and listed in removedEdges for
			// oNiB.
			for (IEnumerator oe = restored.GetEnumerator(); oe.MoveNext(); )
			{
				Node node = (Node) oe.Current;
				topology.Reinsert(node);
			}
			
			for (IEnumerator edgeIt = removedEdges.GetEnumerator(); edgeIt.MoveNext(); )
			{
				Edge edge = (Edge) edgeIt.Current;
				topology.Reinsert(edge);
			}
			
			topology.DisposeDataMap<List<ExactSegment>>(edgeToAllBendsMap);
			topology.DisposeDataMap<int>(edgeOrder.order);
			topology.DisposeDataMap<Edge>(reconnectedEdges);
			
			for (IEnumerator edgeIt = removedEdges.GetEnumerator(); edgeIt.MoveNext(); )
			{
				Edge edge = (Edge) edgeIt.Current;
				topology.Remove(edge);
			}
			
			// The structure embedding is disposed last, after the data maps on its graph have been
			// released.
			structureTopology.Dispose();
		}
		
		public void  Dispose()
		{
			// Requires a PlanarizationInfo to have been set through eNin.
			embedding.RestoreOriginalEdges();
			embedding.Dispose();
		}
		
		private static ExactPoint MapNodeToGrid(double x, double y, IExactGeometryKernel converter)
		{
			// Used alike for node centres, rectangle corners and path points, so all of them share
			// one exact grid.
			return converter.ToExactPoint(x, y);
		}
		
		/// <summary>
		/// Used as keys in a map referencing objects by the identity of their references.
		/// </summary>
		private class IdentityKey
		{
			/// <summary>
			/// Equality tests the target by reference, while the hash comes from the target's own
			/// GetHashCode. Two distinct objects of equal value therefore share a bucket but are
			/// still different keys.
			/// </summary>
			private IdentityKey(System.Object target)
			{
				this.target = target;
			}
			public static IdentityKey Create(System.Object target)
			{
				return new IdentityKey(target);
			}
			public override bool Equals(System.Object other)
			{
				if (this == (System.Object) other)
				{
					return true;
				}
				if (other == null || GetType() != other.GetType())
				{
					return false;
				}
				IdentityKey ps = (IdentityKey) other;
				if (target != ps.target)
				{
					return false;
				}
				return true;
			}
			public override int GetHashCode()
			{
				return target.GetHashCode();
			}
			private readonly System.Object target;
		}
		
		/// <summary>
		/// Works in place on the topology's drawing, changing port locations and the bends next to
		/// ports before those paths are snapped.
		/// </summary>
		private sealed class PortDistributor
		{
			private readonly LayoutGraph graph;
			
			private readonly IExactGeometryKernel converter;
			
			private readonly double maxSpread;
			
			internal PortDistributor(LayoutGraph graph, IExactGeometryKernel converter, double maxSpread)
			{
				this.graph = graph;
				this.converter = converter;
				this.maxSpread = maxSpread;
			}
			
			/// <summary>
			/// Spreads edges that share a port location along the node side, keeping their cut order.
			/// </summary>
			internal void DistributePorts()
			{
				foreach (KeyValuePair<PointD, YList<Edge>> e in GroupEdgesByPort())
				{
					PointD loc = e.Key;
					YList<Edge> edges = e.Value;
					
					if (edges.Count < 2)
					{
						continue;
					}
					
					Edge an = edges.GetCursor().Current;
					// The group's node is the end of the first edge whose port lies at this
					// location.
					Node node = an.SourcePortLocation.Equals(loc)?an.Source:an.Target;
					NodeLayout nl = node.Layout;
					// Side codes: 0 is the Y side, 1 is the Y+Height side, 2 is the X+Width side,
					// 4 is the X side. Shift moves along +x, -x, +y and -y respectively for those
					// sides.
					int pos = GetSide(nl, loc);
					
					// sort edges at node in order to keep cut order
					var co = CreateCutOrderComparison(loc, pos);
					edges.Sort(co);
					
					// pos below 2 means side 0 or 1, which use the width. Example: with maxSpread
					// 1 and three edges, dist is 0.5. With no straight edge the offsets are -0.5,
					// 0, 0.5. With the straight edge at index 2, act starts at -1, giving -1,
					// -0.5, 0, so the straight edge stays put.
					double length = System.Math.Min(maxSpread, pos < 2?nl.Width:nl.Height);
					double dist = length / (edges.Count - 1);
					int offset = IndexOfStraightEdge(edges);
					double act = offset < 0?- length / 2:- offset * dist;
					
					foreach (Edge theEdge in edges)
					{
						bool isSource = theEdge.Source.Equals(node);
						PointD port = isSource?theEdge.SourcePortLocation:theEdge.TargetPortLocation;
						PointD next = Shift(pos, act, port);
						int bendCount = theEdge.Bends.Count;
						
						if (isSource)
						{
							theEdge.SourcePortLocation = next;
						}
						else
						{
							theEdge.TargetPortLocation = next;
						}
						
						// The bend next to the port moves by the same offset, so the first leg
						// stays parallel to its old direction.
						if (bendCount > 0)
						{
							Bend dBend = isSource?theEdge.Bends.First:theEdge.Bends.Last;
							dBend.Location = Shift(pos, act, dBend.Location);
						}
						
						act += dist;
					}
				}
			}
			
			/// <summary>
			/// The comparison object carries the location and side, because a Comparison delegate
			/// only receives the two edges.
			/// </summary>
			private Comparison<Edge> CreateCutOrderComparison(PointD location, int side)
			{
				var comparison = new CutOrderComparison();
				comparison.owner = this;
				comparison.location = location;
				comparison.side = side;
				return comparison.Compare;
			}
			
			/// <summary>
			/// Returns the index of the first edge with no bends, or -1 when every edge has a bend.
			/// </summary>
			private static int IndexOfStraightEdge(YList<Edge> edges)
			{
				int index = 0;
				foreach (Edge e in edges)
				{
					if (e.Bends.Count == 0)
					{
						return index;
					}
					index++;
				}
				return - 1;
			}
			
			/// <summary>
			/// Only the side codes 0, 1, 2 and 4 are accepted.
			/// </summary>
			private static PointD Shift(int side, double offset, PointD point)
			{
				switch (side)
				{
					case 4: 
						return new PointD(point.X, point.Y - offset);
					
					case 2: 
						return new PointD(point.X, point.Y + offset);
					
					case 1: 
						return new PointD(point.X - offset, point.Y);
					
					case 0: 
						return new PointD(point.X + offset, point.Y);
					
					default: 
						throw new System.ArgumentException("Illegal value for pos: " + side.ToString());
					
				}
			}
			
			/// <summary>
			/// Compares two edges that share the given port location on the given side of a node.
			/// </summary>
			private int CompareCutOrder(Edge first, Edge second, PointD location, int side)
			{
				bool firstAtSource = first.SourcePortLocation.Equals(location);
				bool secondAtSource = second.SourcePortLocation.Equals(location);
				
				PointD[] aArray = GraphPathHelpers.GetPathPoints(first);
				PointD[] bArray = GraphPathHelpers.GetPathPoints(second);
				
				PointD ng = firstAtSource?aArray[1]:aArray[aArray.Length - 2];
				PointD no = secondAtSource?bArray[1]:bArray[bArray.Length - 2];
				
				double bx = ng.X - location.X;
				double by = ng.Y - location.Y;
				
				double ax = no.X - location.X;
				double ay = no.Y - location.Y;
				
				int result = ((side == 0) || (side == 1))?CompareSlopes(bx, by, ax, ay):CompareSlopesAtVerticalSide(side, bx, by, ax, ay);
				
				if (result != 0)
				{
					return result;
				}

				ExactPoint[] nc = GetGridPoints(firstAtSource, aArray);
				ExactPoint[] oc = GetGridPoints(secondAtSource, bArray);

				int va = CompareTurns(nc, oc);
				if (va > - 2 && va < 2)
				{
					return va;
				}
				
				// A result of -2 sorts the shorter first leg first, and 2 sorts the longer one
				// first.
				return CompareLengths(bx, by, ax, ay, va == - 2);
			}
			
			private static int CompareLengths(double dx1, double dy1, double dx2, double dy2, bool ascending)
			{
				if (!ascending)
				{
					// Squared lengths keep the order without a square root. Example: (3,4) against
					// (0,6) compares 25 with 36.
					return W3.IEnumerableExtensions.Compare(dx2 * dx2 + dy2 * dy2, dx1 * dx1 + dy1 * dy1);
				}
				return W3.IEnumerableExtensions.Compare(dx1 * dx1 + dy1 * dy1, dx2 * dx2 + dy2 * dy2);
			}
			
			private static int CompareSlopes(double dx1, double dy1, double dx2, double dy2)
			{
				
				// Vertical directions compare as equal to each other. A vertical first direction
				// sorts after any positive slope and before any other slope.
				if ((dx1 == 0.0) && (dx2 == 0.0))
				{
					return 0;
				}
				
				if (dx1 == 0.0)
				{
					if ((dy2 / dx2) > 0.0)
					{
						return 1;
					}
					return - 1;
				}
				
				if (dx2 == 0.0)
				{
					if ((dy1 / dx1) > 0)
					{
						return - 1;
					}
					return 1;
				}
				
				double m1 = dy1 / dx1;
				double m2 = dy2 / dx2;
				
				// Slopes of the same sign, or with a zero among them, compare directly. Otherwise
				// the negative slope sorts last. Example: -2 against 0.5 gives 1.
				if ((m1 * m2) >= 0.0)
				{
					return W3.IEnumerableExtensions.Compare(m1, m2);
				}
				
				if (m1 < 0.0)
				{
					return 1;
				}
				return - 1;
			}
			
			private static int CompareSlopesAtVerticalSide(int side, double dx1, double dy1, double dx2, double dy2)
			{
				// neg is 1 on side 4 and -1 on side 2, which flips the vertical cases between the
				// two sides.
				int neg = (side == 4)?1:- 1;
				// A vertical direction runs along the side; one towards where the side's order
				// starts (up on the right, down on the left) comes first, as in the slope order.
				
				if (dx1 == 0.0 && dx2 == 0.0)
				{
					// Two vertical directions pointing the same way, or with a zero length,
					// compare as equal.
					if ((dy1 * dy2) >= 0.0)
					{
						return 0;
					}
					return ((dy1 < 0.0)?1:- 1) * neg;
				}
				
				if (dx1 == 0.0)
				{
					if (dy1 < 0.0)
					{
						return neg;
					}
					return - neg;
				}
				
				if (dx2 == 0.0)
				{
					if (dy2 < 0.0)
					{
						return - neg;
					}
					return neg;
				}
				
				// Non-vertical directions fall back to comparing plain slopes.
				return W3.IEnumerableExtensions.Compare(dy1 / dx1, dy2 / dx2);
			}
			
			private int CompareTurns(ExactPoint[] first, ExactPoint[] second)
			{
				// Returns 0 when neither path has three points, and plus or minus 1 when one test
				// decides. It returns -2 when FNS3 holds for both paths, and 2 when FNS3 fails for
				// the first while MNSY holds for the second; the caller breaks those two cases by
				// length.
				if ((first.Length < 3) && (second.Length < 3))
				{
					return 0;
				}
				
				if (first.Length < 3)
				{
					if (!(converter.MNSY(second[0], second[1], second[2])))
					{
						return 1;
					}
					return - 1;
				}
				
				if (second.Length < 3)
				{
					if (!(converter.FNS3(first[0], first[1], first[2])))
					{
						return 1;
					}
					return - 1;
				}
				
				if (converter.FNS3(first[0], first[1], first[2]))
				{
					if (!(converter.FNS3(second[0], second[1], second[2])))
					{
						return - 1;
					}
					
					return - 2;
				}
				
				if (!(converter.MNSY(second[0], second[1], second[2])))
				{
					return 1;
				}
				return 2;
			}
			
			private ExactPoint[] GetGridPoints(bool atSource, PointD[] path)
			{
				ExactPoint[] points;
				// The points always start at the port. At a target end the path is read backwards,
				// so index 0 is the port, index 1 the next point, and index 2 the one after.
				if (atSource)
				{
					if (path.Length > 2)
					{
						points = new ExactPoint[]{converter.ToExactPoint(path[0]), converter.ToExactPoint(path[1]), converter.ToExactPoint(path[2])};
					}
					else
					{
						points = new ExactPoint[]{converter.ToExactPoint(path[0]), converter.ToExactPoint(path[1])};
					}
				}
				else
				{
					if (path.Length > 2)
					{
						points = new ExactPoint[]{converter.ToExactPoint(path[path.Length - 1]), converter.ToExactPoint(path[path.Length - 2]), converter.ToExactPoint(path[path.Length - 3])};
					}
					else
					{
						points = new ExactPoint[]{converter.ToExactPoint(path[path.Length - 1]), converter.ToExactPoint(path[path.Length - 2])};
					}
				}
				return points;
			}
			
			private static int GetSide(NodeLayout layout, PointD point)
			{
				double x = layout.X;
				double maxX = layout.X + layout.Width;
				double y = layout.Y;
				double maxY = layout.Y + layout.Height;
				// Exact matches are checked in the order Y side, X+Width, Y+Height, X side.
				// Otherwise the nearest side wins, and strict comparisons keep the earlier side on
				// ties. Example: layout (0,0,10,10) and point (9,3) give distances 3, 1, 7 and 9,
				// so the result is 2.
				if (point.Y == y)
				{
					return 0;
				}
				
				if (point.X == maxX)
				{
					return 2;
				}
				if (point.Y == maxY)
				{
					return 1;
				}
				if (point.X == x)
				{
					return 4;
				}
				
				int pos = 0;
				double dist = System.Math.Abs(y - point.Y);
				double n = System.Math.Abs(maxX - point.X);
				if (n < dist)
				{
					dist = n;
					pos = 2;
				}
				double dist_s = System.Math.Abs(maxY - point.Y);
				if (dist_s < dist)
				{
					dist = dist_s;
					pos = 1;
				}
				double dist_w = System.Math.Abs(x - point.X);
				if (dist_w < dist)
				{
					dist = dist_w;
					pos = 4;
				}
				return pos;
			}
			
			private IDictionary<PointD, YList<Edge>> GroupEdgesByPort()
			{
				// Keys are compared by point value, so edges with ports at the same coordinates
				// land in one list. An edge whose two ports coincide is added to that list twice.
				IDictionary<PointD, YList<Edge>> result = new Dictionary<PointD, YList<Edge>>();
				for (var edges = graph.Edges.GetEnumerator(); edges.MoveNext(); )
				{
					Edge ed = (Edge) edges.Current;
					PointD sourcePort = ed.SourcePortLocation;
					PointD targetPort = ed.TargetPortLocation;
					
					YList<Edge> sourceEdges = DictionaryOps.GetOrDefault(result, sourcePort);
					if (sourceEdges == null)
					{
						sourceEdges = new YList<Edge>();
						result[sourcePort] = sourceEdges;
					}
					
					YList<Edge> targetEdges = DictionaryOps.GetOrDefault(result, targetPort);
					if (targetEdges == null)
					{
						targetEdges = new YList<Edge>();
						result[targetPort] = targetEdges;
					}
					
					sourceEdges.Add(ed);
					targetEdges.Add(ed);
				}
				return result;
			}
			
			/// <summary>
			/// Moves ports that lie on a node corner slightly onto the side the edge leaves through.
			/// </summary>
			internal void SeparateCornerPorts()
			{
				for (IEnumerator it = graph.Nodes.GetEnumerator(); it.MoveNext(); )
				{
					Node n = (Node) it.Current;
					MoveCornerPorts(n);
				}
			}
			
			private void MoveCornerPorts(Node node)
			{
				// Corners come in the order (X,Y), (X+Width,Y), (X+Width,Y+Height), (X,Y+Height),
				// matching the cases below. Only ports exactly on a corner are moved.
				PointD[] nodeArray = GetCorners(node.Layout);
				
				for (IEnumerator it = node.Edges.GetEnumerator(); it.MoveNext(); )
				{
					Edge edge = (Edge) it.Current;
					bool isSource = edge.Source.Equals(node);
					PointD[] edgeArray = GraphPathHelpers.GetPathPoints(edge);
					
					PointD curP = isSource?edgeArray[0]:edgeArray[edgeArray.Length - 1];
					PointD nextP = isSource?edgeArray[1]:edgeArray[edgeArray.Length - 2];
					
					PointD diff = new PointD(nextP.X - curP.X, nextP.Y - curP.Y);
					switch (IndexOf(nodeArray, curP))
					{
						
						case 0: 
							// The next path point decides which side the port moves onto, by 0.1.
							// Example: at corner (0,0) with the next point at (-5,-1), diff.X is
							// -5, which is below diff.Y of -1, so the port moves to (0,0.1).
							if (diff.Y >= 0 || (diff.X < 0 && diff.X < diff.Y))
							{
								SetPort(edge, isSource, new PointD(curP.X, curP.Y + 0.1));
							}
							else
							{
								SetPort(edge, isSource, new PointD(curP.X + 0.1, curP.Y));
							}
							break;
						
						case 1: 
							if (diff.Y >= 0 || (diff.X > 0 && diff.X > - diff.Y))
							{
								SetPort(edge, isSource, new PointD(curP.X, curP.Y + 0.1));
							}
							else
							{
								SetPort(edge, isSource, new PointD(curP.X - 0.1, curP.Y));
							}
							break;
						
						case 2: 
							if (diff.Y <= 0 || (diff.X > 0 && diff.X > diff.Y))
							{
								SetPort(edge, isSource, new PointD(curP.X, curP.Y - 0.1));
							}
							else
							{
								SetPort(edge, isSource, new PointD(curP.X - 0.1, curP.Y));
							}
							break;
						
						case 3: 
							if (diff.Y <= 0 || (diff.X < 0 && diff.X < - diff.Y))
							{
								SetPort(edge, isSource, new PointD(curP.X, curP.Y - 0.1));
							}
							else
							{
								SetPort(edge, isSource, new PointD(curP.X + 0.1, curP.Y));
							}
							break;
						}
				}
			}
			
			private static void SetPort(Edge edge, bool atSource, PointD location)
			{
				if (atSource)
				{
					edge.SourcePortLocation = location;
				}
				else
				{
					edge.TargetPortLocation = location;
				}
			}
			
			private static int IndexOf(PointD[] corners, PointD point)
			{
				for (int i = 0; i < corners.Length; i++)
				{
					if (corners[i].Equals(point))
					{
						return i;
					}
				}
				return - 1;
			}
			
			private static PointD[] GetCorners(NodeLayout layout)
			{
				double maxY = layout.Y + layout.Height;
				double maxX = layout.X + layout.Width;
				return new PointD[]{new PointD(layout.X, layout.Y), new PointD(maxX, layout.Y), new PointD(maxX, maxY), new PointD(layout.X, maxY)};
			}

			/// <summary>
			/// Used as comparator when <code>DistributePorts()</code> resorts the edges at a node side according to their cut order.
			/// </summary>
			internal sealed class CutOrderComparison
			{
				/// <summary>
				/// Set by CreateCutOrderComparison before Compare is used.
				/// </summary>
				public PortDistributor owner;

				public PointD location;

				public int side;

				public CutOrderComparison()
				{
				}

				internal int Compare(Edge o1, Edge o2)
				{
					return owner.CompareCutOrder(o1, o2, location, side);
				}
			}
		}

		private sealed class EdgeOrderComparer
		{
			/// <summary>
			/// Filled in EmbedFromDrawing with each new or reused edge's out-edge index from the
			/// structure graph. Compare sorts in ascending order of this index.
			/// </summary>
			public IMapper<Edge, int> order;

			internal int Compare(Edge o1, Edge o2)
			{
				return W3.IEnumerableExtensions.Compare(order[o1], order[o2]);
			}
		}
	}
}

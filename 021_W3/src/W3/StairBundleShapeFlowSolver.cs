/*
 * Computes orthogonal edge shapes for a planar graph as a min-cost flow that extends the
 * vertex/face angle network with bend nodes, per-node angle lists (NodeAngle "stairs" from m2UC)
 * and optional bend edges. jNSB builds the network: vertex, stair and port nodes carry angle
 * units, face nodes balance them by face size, dual edges between faces carry bends, and helper
 * cycles around ordinary nodes split flow left or right. JNSC runs T2an.XNSc on it, turns the
 * flows into shape strings and SetAngle values, then folds stair flow back into bend nodes. jNSB
 * creates several maps that JNSC disposes, so the two must run as a pair.
 */
using zaldaNia.Utils;
using zaldaNia.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
namespace W3
{
	internal class StairBundleShapeFlowSolver : OrthogonalShapeFlowSolver
	{
		/// <summary>
		/// Every edge starts with bend cost 1 until v2Uf replaces the mapper.
		/// </summary>
		public StairBundleShapeFlowSolver()
		{
			I2U4 = Mappers.FromConstant<zaldaNia.Layout.Graph.Edge,int>(1);
		}

		/// <summary>
		/// A non-null map makes PNic hand these shapes to G2bF and skip AssignShapes and the
		/// degree-six reduction.
		/// </summary>
		public void E2Uh(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,string> value)
		{
			presetShapes = value;
		}

		/// <summary>
		/// Edges mapped to true get a stair side in jNSB and may get an extra stair edge; null
		/// turns that handling off.
		/// </summary>
		public void C2Up(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> value)
		{
			bendEdges = value;
		}

		public void v2Uf(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> value)
		{
			I2U4 = value;
		}

		/// <summary>
		/// jNSB indexes this map for every bend node without a null check, so it must be set
		/// whenever the graph has bend nodes; iNS6 and the vertex pass tolerate null.
		/// </summary>
		public void N2UI(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Utils.YList<NodeAngle>> value)
		{
			m2UC = value;
		}

		public void v2Us(bool value)
		{
			X2nd = value;
		}

		public override bool fNSZ()
		{
			return postProcessingEnabled;
		}

		public override void INSs(bool value)
		{
			postProcessingEnabled = value;
		}

		/// <summary>
		/// Shapes come from G2bF either way; only without preset shapes are they written into the
		/// representation, starting at the first edge pointing up, and then optionally reduced by
		/// DegreeSixNodeReducer when P2bb accepts the graph.
		/// </summary>
		public override void PNic()
		{
			h2aH = TimeLimitClock.Start();
			F2aK = planarGraph.Context.LayoutAbortController;
			// jNSB writes and JNSC reads this map, so it is created before G2bF and disposed only
			// after it returns.
			firstStairEdges = planarGraph.CreateNodeDataMap<zaldaNia.Layout.Graph.Edge>();
			if (presetShapes == null)
			{
				zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,string> shapes = planarGraph.CreateEdgeDataMap<string>();
				G2bF(shapes);
				orthogonalRepresentation.AssignShapes(shapes,planarGraph.Edges.First,OrthogonalDirection.Up);
				if (fNSZ() && P2bb(planarGraph))
				{
					DegreeSixNodeReducer.Apply(orthogonalRepresentation);
				}
				planarGraph.DisposeDataMap<string>(shapes);
			}
			else
			{
				G2bF(presetShapes);
			}
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(firstStairEdges);
		}

		protected override void iNS6(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,string> shapes)
		{
			// Any node with a non-empty stair list, or any IsBend node, sends the graph down the
			// stair path instead of c2a2.
			bool hasStairs = false;
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				zaldaNia.Utils.YList<NodeAngle> stairs = m2UC == null ? null : m2UC[node];
				if (stairs != null && stairs.tRP != 0)
				{
					hasStairs = true;
					break;
				}
				if (orthogonalRepresentation.IsBend(node))
				{
					hasStairs = true;
					break;
				}
			}
			if (hasStairs)
			{
				// On the stair path, a degree-4 node that is not a bend and has no relevant
				// stairs, and whose first and last out-edges border the same face, gets angle
				// value 2 on both of those edges.
				foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
				{
					if (node.Degree == 4 && !orthogonalRepresentation.IsBend(node) && !HasRelevantStairs(node,m2UC))
					{
						zaldaNia.Layout.Graph.Edge firstEdge = node.FirstOutEdge;
						zaldaNia.Layout.Graph.Edge lastEdge = node.LastOutEdge;
						if (orthogonalRepresentation.GetFace(firstEdge) == orthogonalRepresentation.GetFace(lastEdge))
						{
							orthogonalRepresentation.SetAngle(firstEdge,2);
							orthogonalRepresentation.SetAngle(lastEdge,2);
						}
					}
				}
			}
			else
			{
				c2a2(orthogonalRepresentation,shapes);
			}
		}

		/// <summary>
		/// Returns false when there is no stair list, when tRP is 0, or when there is exactly one
		/// stair of angle 3 whose edge sequence starts and ends at the same edge; a single stair of
		/// any other angle, or two or more stairs, return true. For example, a single angle-3 stair
		/// over edges a..b with a != b counts as relevant.
		/// </summary>
		private static bool HasRelevantStairs(zaldaNia.Layout.Graph.Node node,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Utils.YList<NodeAngle>> stairMap)
		{
			zaldaNia.Utils.YList<NodeAngle> stairs = stairMap == null ? null : stairMap[node];
			if (stairs == null || stairs.tRP == 0)
			{
				return false;
			}
			if (stairs.Count == 1)
			{
				NodeAngle stair = stairs[0];
				if (stair.GetAngle() != 3)
				{
					return true;
				}
				zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> sequence = stair.GetEdges();
				zaldaNia.Layout.Graph.Edge first = sequence.First;
				zaldaNia.Layout.Graph.Edge last = sequence.Last;
				return first != last;
			}
			return true;
		}

		/// <summary>
		/// Builds the flow network and returns the total units sent out of source S; demands into
		/// sink T are not added to that count. Costs go into costs, capacities into networkEdges,
		/// and each helper cycle around a node becomes one list in cycles. The maps N2ai, G2aD,
		/// m2ar, B2aG, v2aQ and stairNetworkEdges on the planar graph, plus k2aw and s2aj on the
		/// network, stay alive for JNSC.
		/// </summary>
		protected override int jNSB(zaldaNia.Layout.Graph.LayoutGraph network,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> costs,System.Collections.Generic.List<SharedCapacityEdges> networkEdges,zaldaNia.Layout.Graph.Node[] terminals,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,string> nodeNames,System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> cycles)
		{
			N2ai = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			G2aD = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			m2ar = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			B2aG = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			v2aQ = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			stairNetworkEdges = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Node> edgeToPortNode = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
			zaldaNia.Utils.IMapper<Face,zaldaNia.Layout.Graph.Node> faceNodes = orthogonalRepresentation.CreateFaceMap<zaldaNia.Layout.Graph.Node>();
			k2aw = network.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			s2aj = network.CreateEdgeDataMap<zaldaNia.Layout.Graph.Edge>();
			zaldaNia.Layout.Graph.Node source = network.CreateNode();
			nodeNames[source] = "S";
			zaldaNia.Layout.Graph.Node sink = network.CreateNode();
			nodeNames[sink] = "T";
			// The solver receives S and T through terminals[0] and terminals[1].
			terminals[0] = source;
			terminals[1] = sink;
			int supply = 0;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> stairSides = planarGraph.CreateEdgeDataMap<int>();
			// For each bend edge, the stair at its target that starts with the reverse edge
			// decides its side: angle 0 gives 1, angle 2 gives 2, and any other angle gives 0.
			// Later, 2 picks the left node, 1 the right node and 0 no stair edge. If several
			// stairs start with that edge, the last one wins.
			if (bendEdges != null)
			{
				foreach (zaldaNia.Layout.Graph.Edge edge in planarGraph.Edges)
				{
					if (bendEdges[edge])
					{
						zaldaNia.Utils.YList<NodeAngle> stairs = m2UC[edge.Target];
						zaldaNia.Layout.Graph.Edge reverse = orthogonalRepresentation.GetReverseEdge(edge);
						foreach (NodeAngle stair in stairs)
						{
							if (stair.GetEdges().First == reverse)
							{
								if (stair.GetAngle() == 0)
								{
									stairSides[edge] = 1;
								}
								else if (stair.GetAngle() == 2)
								{
									stairSides[edge] = 2;
								}
								else
								{
									stairSides[edge] = 0;
								}
							}
						}
					}
				}
			}
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				// A bend node gets a two-slot port array, so it can have at most two out-edges
				// here.
				if (orthogonalRepresentation.IsBend(node))
				{
					zaldaNia.Layout.Graph.Edge lastEdge = null;
					zaldaNia.Layout.Graph.Edge firstEdge = null;
					// Only the last angle-0 stair in the list sets firstEdge and lastEdge.
					foreach (NodeAngle stair in m2UC[node])
					{
						if (stair.GetAngle() == 0)
						{
							zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> sequence = stair.GetEdges();
							firstEdge = sequence.First;
							lastEdge = sequence.Last;
						}
					}
					if (lastEdge == null)
					{
						// Without an angle-0 stair, each out-edge gets its own port fed one unit
						// from S.
						zaldaNia.Layout.Graph.Node[] portNodes = new zaldaNia.Layout.Graph.Node[2];
						int index = 0;
						foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
						{
							portNodes[index] = network.CreateNode();
							zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source,portNodes[index]);
							costs[supplyEdge] = OrthogonalShapeFlowSolver.r2aT;
							networkEdges.Add(new SharedCapacityEdges(supplyEdge,1));
							supply++;
							edgeToPortNode[outEdge] = portNodes[index];
							index++;
						}
					}
					else
					{
						// With one, the two edges reached from lastEdge by cyclic next steps get
						// ports. The port of firstEdge is fed two units from S, and a capacity-1
						// link lets one unit pass from the second port to the first.
						zaldaNia.Layout.Graph.Node[] portNodes = new zaldaNia.Layout.Graph.Node[2];
						zaldaNia.Layout.Graph.Edge edge = lastEdge;
						for (int j = 0; j < 2; j++)
						{
							portNodes[j] = network.CreateNode();
							edgeToPortNode[edge] = portNodes[j];
							if (edge == firstEdge)
							{
								zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source,portNodes[j]);
								costs[supplyEdge] = OrthogonalShapeFlowSolver.r2aT;
								networkEdges.Add(new SharedCapacityEdges(supplyEdge,2));
								supply += 2;
							}
							edge = orthogonalRepresentation.GetPlanarInformation().GetCyclicNextOutEdge(edge);
						}
						zaldaNia.Layout.Graph.Edge linkEdge = network.CreateEdge(portNodes[1],portNodes[0]);
						networkEdges.Add(new SharedCapacityEdges(linkEdge,1));
						firstStairEdges[node] = firstEdge;
					}
				}
			}
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				if (!orthogonalRepresentation.IsBend(node))
				{
					zaldaNia.Layout.Graph.Node vertexNode = network.CreateNode();
					nodeNames[vertexNode] = "V(" + node + ")";
					// Each vertex needs four quarter-turns, so balance starts at 4 minus its
					// in-degree, e.g. 4 - 3 = 1; each stair then moves part of that balance onto
					// its own node.
					int balance = 4 - node.InDegree;
					if (m2UC != null)
					{
						foreach (NodeAngle stair in m2UC[node])
						{
							zaldaNia.Layout.Graph.Node stairNode = network.CreateNode();
							zaldaNia.Layout.Graph.Edge inEdge = network.CreateEdge(stairNode,vertexNode);
							// A missing stair cost reads as 0 here. The stair node links to the
							// vertex node both ways at that cost, with capacity InDegree inward
							// and 3 outward.
							costs[inEdge] = stair.GetCost().GetValueOrDefault();
							networkEdges.Add(new SharedCapacityEdges(inEdge,node.InDegree));
							zaldaNia.Layout.Graph.Edge outEdge = network.CreateEdge(vertexNode,stairNode);
							costs[outEdge] = stair.GetCost().GetValueOrDefault();
							networkEdges.Add(new SharedCapacityEdges(outEdge,3));
							// A stair of angle 2 covering one inner edge has excess 1, so its node
							// draws 1 from S and the vertex balance drops by 1; a negative excess
							// becomes demand to T instead.
							int excess = stair.GetAngle() - stair.GetInnerEdgeCount();
							balance -= excess;
							if (excess > 0)
							{
								zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source,stairNode);
								costs[supplyEdge] = OrthogonalShapeFlowSolver.r2aT;
								networkEdges.Add(new SharedCapacityEdges(supplyEdge,excess));
								supply += excess;
							}
							else if (excess < 0)
							{
								zaldaNia.Layout.Graph.Edge demandEdge = network.CreateEdge(stairNode,sink);
								costs[demandEdge] = OrthogonalShapeFlowSolver.r2aT;
								networkEdges.Add(new SharedCapacityEdges(demandEdge,-excess));
							}
							// Every edge of the stair except the first uses the stair node as its
							// port.
							foreach (zaldaNia.Layout.Graph.Edge stairEdge in System.Linq.Enumerable.Skip(stair.GetEdges(),1))
							{
								edgeToPortNode[stairEdge] = stairNode;
							}
						}
					}
					// Out-edges not claimed by a stair use the vertex node as their port.
					foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
					{
						if (edgeToPortNode[outEdge] == null)
						{
							edgeToPortNode[outEdge] = vertexNode;
						}
					}
					if (balance > 0)
					{
						zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source,vertexNode);
						costs[supplyEdge] = OrthogonalShapeFlowSolver.r2aT;
						networkEdges.Add(new SharedCapacityEdges(supplyEdge,balance));
						supply += balance;
					}
					if (balance < 0)
					{
						zaldaNia.Layout.Graph.Edge demandEdge = network.CreateEdge(vertexNode,sink);
						costs[demandEdge] = OrthogonalShapeFlowSolver.r2aT;
						networkEdges.Add(new SharedCapacityEdges(demandEdge,-balance));
					}
				}
			}
			int faceIndex = 0;
			foreach (Face face in orthogonalRepresentation.Faces())
			{
				zaldaNia.Layout.Graph.Node faceNode = network.CreateNode();
				nodeNames[faceNode] = "F(" + faceIndex++ + ")";
				// An inner face with k edges supplies 4 - k or demands k - 4, and the outer face
				// demands k + 4. For example, a triangle supplies 1, an inner hexagon demands 2,
				// and an outer face of 6 edges demands 10.
				if (face.GetEdges().Count < 4 && !(orthogonalRepresentation.GetOuterFace() == face))
				{
					zaldaNia.Layout.Graph.Edge supplyEdge = network.CreateEdge(source,faceNode);
					costs[supplyEdge] = OrthogonalShapeFlowSolver.r2aT;
					networkEdges.Add(new SharedCapacityEdges(supplyEdge,4 - face.GetEdges().Count));
					supply += 4 - face.GetEdges().Count;
				}
				if (face.GetEdges().Count > 4 && !(orthogonalRepresentation.GetOuterFace() == face))
				{
					zaldaNia.Layout.Graph.Edge demandEdge = network.CreateEdge(faceNode,sink);
					costs[demandEdge] = OrthogonalShapeFlowSolver.r2aT;
					networkEdges.Add(new SharedCapacityEdges(demandEdge,face.GetEdges().Count - 4));
				}
				if (orthogonalRepresentation.GetOuterFace() == face)
				{
					zaldaNia.Layout.Graph.Edge outerDemandEdge = network.CreateEdge(faceNode,sink);
					costs[outerDemandEdge] = OrthogonalShapeFlowSolver.r2aT;
					networkEdges.Add(new SharedCapacityEdges(outerDemandEdge,face.GetEdges().Count + 4));
				}
				faceNodes[face] = faceNode;
			}
			foreach (Face face in orthogonalRepresentation.Faces())
			{
				zaldaNia.Layout.Graph.Node faceNode = faceNodes[face];
				foreach (zaldaNia.Layout.Graph.Edge faceEdge in face.GetEdges())
				{
					Face oppositeFace = orthogonalRepresentation.GetFace(orthogonalRepresentation.GetReverseEdge(faceEdge));
					zaldaNia.Layout.Graph.Node oppositeFaceNode = faceNodes[oppositeFace];
					// Flow on this uncapped dual edge is a bend crossing faceEdge, priced by I2U4;
					// JNSC reads it back through m2ar.
					zaldaNia.Layout.Graph.Edge dualEdge = network.CreateEdge(faceNode,oppositeFaceNode);
					costs[dualEdge] = I2U4[faceEdge];
					m2ar[faceEdge] = dualEdge;
					networkEdges.Add(new SharedCapacityEdges(dualEdge,int.MaxValue));
					zaldaNia.Layout.Graph.Node portNode = edgeToPortNode[faceEdge];
					// Angle units reach the face through the port node of faceEdge; N2ai lets JNSC
					// read that flow as the angle.
					zaldaNia.Layout.Graph.Edge portEdge = network.CreateEdge(portNode,faceNode);
					costs[portEdge] = OrthogonalShapeFlowSolver.r2aT;
					// Port edges from nodes where IsOriginal holds get capacity 0, so they carry no
					// angle flow.
					if (orthogonalRepresentation.IsOriginal(faceEdge.Source))
					{
						networkEdges.Add(new SharedCapacityEdges(portEdge,0));
					}
					else
					{
						networkEdges.Add(new SharedCapacityEdges(portEdge,3));
					}
					N2ai[faceEdge] = portEdge;
				}
			}
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Node> edgeToHelperNode = planarGraph.CreateEdgeDataMap<zaldaNia.Layout.Graph.Node>();
			System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> artificialNodes = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>();
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				if (!IsSpecialNode(node))
				{
					// An ordinary node gets a helper cycle unless l2av is set and its in-degree is
					// 4 or less.
					if (!l2av || node.InDegree > 4)
					{
						zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.OutEdges.GetCursor();
						while (cursor.Ok)
						{
							zaldaNia.Layout.Graph.Edge outEdge = cursor.Current;
							// Each out-edge gets a helper node that can pass one unit into its
							// port; G2aD keeps that edge so JNSC can subtract its flow from the
							// angle.
							zaldaNia.Layout.Graph.Node helperNode = network.CreateNode();
							zaldaNia.Layout.Graph.Node portNode = edgeToPortNode[outEdge];
							Face face = orthogonalRepresentation.GetFace(outEdge);
							nodeNames[helperNode] = "H(" + node.Index + "," + nodeNames[faceNodes[face]] + ")";
							edgeToHelperNode[outEdge] = helperNode;
							zaldaNia.Layout.Graph.Edge helperEdge = network.CreateEdge(helperNode,portNode);
							costs[helperEdge] = OrthogonalShapeFlowSolver.r2aT;
							networkEdges.Add(new SharedCapacityEdges(helperEdge,1));
							G2aD[outEdge] = helperEdge;
							cursor.Next();
						}
						cursor.ToFirst();
						zaldaNia.Layout.Graph.Edge current = cursor.Current;
						zaldaNia.Layout.Graph.Edge previous = null;
						zaldaNia.Layout.Graph.Edge firstLeft = null;
						zaldaNia.Layout.Graph.Edge lastLeft = null;
						zaldaNia.Layout.Graph.Edge lastRight = null;
						zaldaNia.Layout.Graph.Edge firstRight = null;
						System.Collections.Generic.List<SharedCapacityEdges> nodeCycle = new System.Collections.Generic.List<SharedCapacityEdges>();
						// Each pass pairs previous with current around the node. The left and
						// right nodes each take one unit from the faces of current and previous,
						// at the bend cost of previous, and pass it on to the helper of previous
						// or of current.
						for (int j = 0; j < node.OutDegree; j++)
						{
							mXNt.QXNq(cursor);
							previous = current;
							current = cursor.Current;
							Face currentFace = orthogonalRepresentation.GetFace(current);
							Face previousFace = orthogonalRepresentation.GetFace(previous);
							zaldaNia.Layout.Graph.Node leftNode = network.CreateNode();
							zaldaNia.Layout.Graph.Node rightNode = network.CreateNode();
							artificialNodes.Add(leftNode);
							artificialNodes.Add(rightNode);
							nodeNames[leftNode] = "NC-L (" + previous.Target + "," + node + ")";
							nodeNames[rightNode] = "NC-R (" + previous.Target + "," + node + ")";
							int bendCost = I2U4[previous];
							zaldaNia.Layout.Graph.Edge leftFaceEdge = network.CreateEdge(faceNodes[currentFace],leftNode);
							costs[leftFaceEdge] = bendCost;
							networkEdges.Add(new SharedCapacityEdges(leftFaceEdge,1));
							v2aQ[previous] = leftFaceEdge;
							zaldaNia.Layout.Graph.Edge rightFaceEdge = network.CreateEdge(faceNodes[previousFace],rightNode);
							costs[rightFaceEdge] = bendCost;
							networkEdges.Add(new SharedCapacityEdges(rightFaceEdge,1));
							B2aG[previous] = rightFaceEdge;
							zaldaNia.Layout.Graph.Edge leftEdge = network.CreateEdge(leftNode,edgeToHelperNode[previous]);
							costs[leftEdge] = OrthogonalShapeFlowSolver.r2aT;
							zaldaNia.Layout.Graph.Edge rightEdge = network.CreateEdge(rightNode,edgeToHelperNode[current]);
							costs[leftEdge] = OrthogonalShapeFlowSolver.r2aT;
							// Left edges are chained forward and right edges backward through s2aj
							// and k2aw; the links are closed into rings after the loop.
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
							// The left and right edge of one pair share a single unit of capacity,
							// so only one side can carry flow.
							SharedCapacityEdges cycleEdge = new SharedCapacityEdges(1);
							cycleEdge.m2KT(rightEdge);
							cycleEdge.m2KT(leftEdge);
							networkEdges.Add(cycleEdge);
							nodeCycle.Add(cycleEdge);
							// For a bend edge into a bend node, its stair side selects the left or
							// right node as the end of an extra stair edge; any side value other
							// than 0, 1 or 2 throws.
							if (bendEdges != null && bendEdges[previous] && orthogonalRepresentation.IsBend(previous.Target))
							{
								zaldaNia.Layout.Graph.Node stairTarget = null;
								if (stairSides[previous] == 2)
								{
									stairTarget = leftNode;
								}
								else if (stairSides[previous] == 1)
								{
									stairTarget = rightNode;
								}
								else if (stairSides[previous] == 0)
								{
									stairTarget = null;
								}
								else
								{
									throw new System.Exception("Cannot assign kandinsky bend !!!!! " + previous);
								}
								if (stairTarget != null && previous != null && firstStairEdges[previous.Target] != null)
								{
									// The stair edge starts at the port of the out-edge that
									// cyclically follows the node's first stair edge.
									zaldaNia.Layout.Graph.Node stairSource = edgeToPortNode[orthogonalRepresentation.GetPlanarInformation().GetCyclicNextOutEdge(firstStairEdges[previous.Target])];
									zaldaNia.Layout.Graph.Edge stairEdge = network.CreateEdge(stairSource,stairTarget);
									costs[stairEdge] = bendCost;
									networkEdges.Add(new SharedCapacityEdges(stairEdge,1));
									stairNetworkEdges[previous] = stairEdge;
								}
							}
						}
						cycles.Add(nodeCycle);
						s2aj[firstLeft] = lastLeft;
						k2aw[lastLeft] = firstLeft;
						k2aw[firstRight] = lastRight;
						s2aj[lastRight] = firstRight;
					}
				}
			}
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				// For each bend node, each stair's cost goes onto the port edge of the second edge
				// in its sequence, so every sequence needs at least two edges and a set cost
				// (Value throws on null). Stair edges ending at this node take the cost of its
				// angle-2 stair.
				if (orthogonalRepresentation.IsBend(node))
				{
					zaldaNia.Utils.YList<NodeAngle> stairs = m2UC[node];
					int verticalCost = 1073741823;
					foreach (NodeAngle stair in stairs)
					{
						int cost = stair.GetCost().Value;
						zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> sequence = stair.GetEdges();
						zaldaNia.Layout.Graph.Edge portEdge = N2ai[sequence[1]];
						costs[portEdge] = cost;
						if (stair.GetAngle() == 2)
						{
							verticalCost = cost;
						}
					}
					foreach (var outEdge in node.OutEdges)
					{
						zaldaNia.Layout.Graph.Edge stairEdge = stairNetworkEdges[orthogonalRepresentation.GetReverseEdge(outEdge)];
						if (stairEdge != null)
						{
							costs[stairEdge] = verticalCost;
						}
					}
				}
			}
			for (int j = 0; j < artificialNodes.Count; j++)
			{
				var artificialNode = artificialNodes[j];
				// A left or right node with one in-edge and one out-edge moves its cost from the
				// face edge onto the edge toward the helper, so the path cost through it is
				// unchanged. Nodes that also received a stair edge are skipped.
				if (artificialNode.InDegree <= 1 && artificialNode.OutDegree <= 1 && costs[artificialNode.FirstInEdge] > 0 && costs[artificialNode.FirstOutEdge] == 0)
				{
					costs[artificialNode.FirstOutEdge] = costs[artificialNode.FirstInEdge];
					costs[artificialNode.FirstInEdge] = 0;
				}
			}
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(edgeToHelperNode);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Node>(edgeToPortNode);
			planarGraph.DisposeDataMap<int>(stairSides);
			return supply;
		}

		/// <summary>
		/// Solves the network from S to T with T2an.XNSc and returns its cost. For each planar edge
		/// it then writes a shape string from six flows and sets the angle as port flow minus
		/// helper flow plus one, e.g. 2 - 0 + 1 = 3. Finally it disposes the maps that jNSB
		/// created.
		/// </summary>
		protected override double JNSC(zaldaNia.Layout.Graph.LayoutGraph network,int supply,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> costs,zaldaNia.Layout.Graph.Node[] terminals,System.Collections.Generic.List<SharedCapacityEdges> networkEdges,System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> cycles,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,string> shapes,zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,string> nodeNames)
		{
			LayoutStopwatch measurement = new LayoutStopwatch();
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> flows = network.CreateEdgeDataMap<int>();
			double cost = -1.0;
			cost = T2an.XNSc(network,terminals[0],terminals[1],costs,flows,supply,networkEdges,cycles,s2aj,k2aw);
			measurement.Restart();
			foreach (zaldaNia.Layout.Graph.Edge edge in planarGraph.Edges)
			{
				zaldaNia.Layout.Graph.Edge reverse = orthogonalRepresentation.GetReverseEdge(edge);
				System.Text.StringBuilder shape = new System.Text.StringBuilder();
				zaldaNia.Layout.Graph.Edge leftEdge = v2aQ[edge];
				zaldaNia.Layout.Graph.Edge rightEdge = B2aG[edge];
				int leftFlow = leftEdge == null ? 0 : flows[leftEdge];
				int rightFlow = rightEdge == null ? 0 : flows[rightEdge];
				// The string lists, in order, the right and left flows at this edge's source, the
				// two dual flows, and the left and right flows of the reverse edge, each with its
				// own character.
				OrthogonalShapeFlowSolver.k2a7(shape,rightFlow,'<');
				OrthogonalShapeFlowSolver.k2a7(shape,leftFlow,'>');
				int dualFlow = flows[m2ar[edge]];
				int reverseDualFlow = flows[m2ar[reverse]];
				OrthogonalShapeFlowSolver.k2a7(shape,reverseDualFlow,'>');
				OrthogonalShapeFlowSolver.k2a7(shape,dualFlow,'<');
				leftEdge = v2aQ[reverse];
				rightEdge = B2aG[reverse];
				int reverseLeftFlow = leftEdge == null ? 0 : flows[leftEdge];
				int reverseRightFlow = rightEdge == null ? 0 : flows[rightEdge];
				OrthogonalShapeFlowSolver.k2a7(shape,reverseLeftFlow,'<');
				OrthogonalShapeFlowSolver.k2a7(shape,reverseRightFlow,'>');
				c2aJ += shape.Length;
				shapes[edge] = shape.ToString();
				int portFlow = flows[N2ai[edge]];
				int helperFlow = 0;
				// Original and bend nodes have no helper edge, so only port flow counts for them.
				if (!IsSpecialNode(edge.Source))
				{
					helperFlow = flows[G2aD[edge]];
				}
				orthogonalRepresentation.SetAngle(edge,portFlow - helperFlow + 1);
			}
			// When a stair edge into a bend node carries flow, the first stair edge's angle grows
			// by that flow (e.g. 1 becomes 2 with one unit). The shapes of the edge and its
			// reverse are then joined onto the next out-edge and its reverse, and cleared.
			foreach (zaldaNia.Layout.Graph.Node node in planarGraph.Nodes)
			{
				if (orthogonalRepresentation.IsBend(node))
				{
					foreach (zaldaNia.Layout.Graph.Edge outEdge in node.OutEdges)
					{
						zaldaNia.Layout.Graph.Edge edge = orthogonalRepresentation.GetReverseEdge(outEdge);
						if (bendEdges != null && bendEdges[edge])
						{
							zaldaNia.Layout.Graph.Edge firstEdge = firstStairEdges[node];
							zaldaNia.Layout.Graph.Edge stairEdge = stairNetworkEdges[edge];
							if (stairEdge != null)
							{
								int extra = flows[stairEdge];
								if (extra > 0)
								{
									orthogonalRepresentation.SetAngle(firstEdge,orthogonalRepresentation.GetAngle(firstEdge) + extra);
									zaldaNia.Layout.Graph.Edge reverse = orthogonalRepresentation.GetReverseEdge(edge);
									string shape = shapes[edge];
									string reverseShape = shapes[reverse];
									zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(reverse);
									mXNt.QXNq(cursor);
									zaldaNia.Layout.Graph.Edge next = cursor.Current;
									zaldaNia.Layout.Graph.Edge nextReverse = orthogonalRepresentation.GetReverseEdge(cursor.Current);
									string nextShape = shapes[next];
									string nextReverseShape = shapes[nextReverse];
									shapes[next] = shape + nextShape;
									shapes[nextReverse] = nextReverseShape + reverseShape;
									shapes[edge] = string.Empty;
									shapes[reverse] = string.Empty;
								}
							}
						}
					}
				}
			}
			c2aJ /= 2;
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(N2ai);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(G2aD);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(m2ar);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(B2aG);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(v2aQ);
			planarGraph.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(stairNetworkEdges);
			network.DisposeDataMap<int>(flows);
			network.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(k2aw);
			network.DisposeDataMap<zaldaNia.Layout.Graph.Edge>(s2aj);
			return cost;
		}

		/// <summary>
		/// Original and bend nodes get no helper cycle in jNSB and no helper flow in JNSC.
		/// </summary>
		private bool IsSpecialNode(zaldaNia.Layout.Graph.Node node)
		{
			return orthogonalRepresentation.IsOriginal(node) || orthogonalRepresentation.IsBend(node);
		}

		protected static readonly System.Nullable<int> o2UB = 2;

		/// <summary>
		/// Per-node stair list; each NodeAngle supplies an angle, an edge sequence, an inner edge
		/// count and an optional cost.
		/// </summary>
		protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Utils.YList<NodeAngle>> m2UC;

		/// <summary>
		/// Per-edge bend cost, used for dual edges and for the face-to-left/right edges.
		/// </summary>
		protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,int> I2U4;

		protected bool X2nd;

		/// <summary>
		/// Maps a planar bend edge to its extra network stair edge; it lives from jNSB until the
		/// end of JNSC.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,zaldaNia.Layout.Graph.Edge> stairNetworkEdges;

		/// <summary>
		/// Maps a bend node to the first edge of its chosen angle-0 stair.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node,zaldaNia.Layout.Graph.Edge> firstStairEdges;

		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,string> presetShapes;

		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> bendEdges;

		private bool postProcessingEnabled;
	}
}

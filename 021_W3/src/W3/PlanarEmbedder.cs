/*
 * Computes a planar embedding of a LayoutGraph, either from a PlanarizationInfo (which also
 * supplies reverse edges and faces) or from a bare graph. TNSJ builds one EmbedderGraphNode per
 * node, sets non-ignored self-loops aside, numbers the nodes by an iterative depth-first traversal
 * in the order the I2r6 strategy gives, and puts the self-loops back. The embedding loops then
 * visit nodes from the highest number down and route each edge of r2Gr() that fails p2oG() through
 * qNSv or EmbedBackEdgeWithTraceBack; these share the side lists nodeEdges, nodeDummyEdges and
 * releasedEdges, so g2Q0 must run before each new graph. ApplyEmbedding then flips node lists by
 * orientation, pairs each carried edge with its reverse and reinserts the graph's edges in
 * embedding order, after which faces and the outer face are chosen. I2ie is a node-order strategy
 * that puts nodes lying on long faces first.
 */
namespace W3
{
	using System;
	
	using System.Collections;
	
	
	using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
	
	
	/// <summary>
	/// Holds the per-graph embedding state; nodes is replaced during TNSJ, so indexes into it are
	/// traversal numbers, not graph node indexes, once TNSJ has run.
	/// </summary>
	internal class  PlanarEmbedder:M2iR
	{
		/// <summary>
		/// Set by TryEmbed and TryEmbedAll; when null, no edge counts as ignored and
		/// ResolveMappedEdge yields null.
		/// </summary>
		internal PlanarizationInfo data;
		internal LayoutGraph inputGraph;
		/// <summary>
		/// Indexed by Node.Index while TNSJ builds it, then by traversal number after
		/// BuildTraversalTree reorders it.
		/// </summary>
		internal EmbedderGraphNode[] nodes;
		
		/// <summary>
		/// One list per side (0 and 1); the back-edge walks collect, on side j, the edges that s2Gt
		/// hands back.
		/// </summary>
		protected EmbedderEdgeList[] nodeEdges;
		/// <summary>
		/// Starts each back-edge walk holding only the edge being embedded, then gathers the side
		/// lists of each successful cycle.
		/// </summary>
		protected EmbedderEdgeList nodeDummyEdges;
		
		/// <summary>
		/// Receives every list passed to ReleaseEdges; r2iL reads the input edges that these edges
		/// carry.
		/// </summary>
		private readonly EmbedderEdgeList releasedEdges;
		internal I2r6 edgeOrder;
		
		
		
		/// <summary>
		/// The default strategy is a plain H2ir instance.
		/// </summary>
		public  PlanarEmbedder():this((I2r6) new H2ir())
		{
		}
		
		
		
		internal  PlanarEmbedder(I2r6 a)
		{
			// Exactly two side lists are created, matching the 0/1 side indexes used with XOR
			// throughout the walks.
			nodeEdges = new EmbedderEdgeList[2];
			nodeDummyEdges = new EmbedderEdgeList();
			releasedEdges = new EmbedderEdgeList();
			nodeEdges[0] = new EmbedderEdgeList();
			nodeEdges[1] = new EmbedderEdgeList();
			edgeOrder = a;
		}
		
		
		
		/// <summary>
		/// One line per node, with an empty line for a null slot; before TNSJ has run, it returns a
		/// fixed message instead.
		/// </summary>
		public override System.String ToString()
		{
			System.String buf = System.String.Empty;
			if (nodes != null)
			{
				for (int i = 0; i < nodes.Length; i++)
				{
					buf +=nodes[i]?.ToString() + "\n";
				}
			}
			else
			{
				buf = "nodes not initialized yet";
			}
			return buf;
		}
		
		
		
		/// <summary>
		/// Calls b2ov on both side lists, releasedEdges and nodeDummyEdges; eNSU, EmbedAllBackEdges
		/// and A2iN call it before working on a graph.
		/// </summary>
		protected void  g2Q0()
		{
			for (int i = 0; i < 2; i++)
			{
				nodeEdges[i].b2ov();
			}
			releasedEdges.b2ov();
			nodeDummyEdges.b2ov();
		}
		
		
		
		/// <summary>
		/// Must run after inputGraph is set; afterwards nodes is ordered by traversal number and
		/// the self-loops are back in the graph.
		/// </summary>
		virtual internal bool TNSJ()
		{
			nodes = new EmbedderGraphNode[inputGraph.Nodes.Count];
			
			foreach (zaldaNia.Layout.Graph.Node n in inputGraph.Nodes)
			{
				int i = n.Index;
				nodes[i] = new EmbedderGraphNode(n, - 1, null);
				
				foreach (zaldaNia.Layout.Graph.Edge e in n.OutEdges)
				{
					// Self-loops are removed before the strategy and the traversal see the graph,
					// and they are handed to the node through q2Gf; self-loops that IsIgnoredEdge
					// reports stay in the graph.
					if (e.Target == e.Source && !IsIgnoredEdge(e))
					{
						nodes[i].q2Gf(e);
						inputGraph.Remove(e);
					}
				}
			}
			
			// The strategy receives the graph without those self-loops, so its node and edge
			// orders ignore them.
			edgeOrder.u2rB(inputGraph);
			
			BuildTraversalTree(edgeOrder);
			// Self-loops go back only after the traversal, which also skips any self-loop it
			// meets.
			ReinsertSelfLoops();
			return true;
		}
		
		
		
		/// <summary>
		/// Puts back every edge listed by each node's d2GI(), in node order.
		/// </summary>
		private void  ReinsertSelfLoops()
		{
			for (int i = 0; i < nodes.Length; i++)
			{
				if (nodes[i].d2GI() != null)
				{
					foreach (zaldaNia.Layout.Graph.Edge ei in nodes[i].d2GI())
						inputGraph.Reinsert(ei);
				}
			}
		}
		
		
		
		/// <summary>
		/// Returns data's reverse of the edge, creating one through data when none exists yet;
		/// returns null when data is null.
		/// </summary>
		private zaldaNia.Layout.Graph.Edge ResolveMappedEdge(zaldaNia.Layout.Graph.Edge a)
		{
			if (data != null)
			{
				zaldaNia.Layout.Graph.Edge b = data.GetReverse(a);
				if (b != null)
				{
					return b;
				}
				return data.CreateReverseEdge(a);
			}
			return null;
		}
		
		
		
		/// <summary>
		/// An edge is ignored only when data marks its original edge as temporary.
		/// </summary>
		private bool IsIgnoredEdge(zaldaNia.Layout.Graph.Edge a)
		{
			if (data == null)
			{
				return false;
			}
			else
			{
				return data.IsTemporary(data.GetOriginalEdge(a));
			}
		}
		
		
		
		/// <summary>
		/// Iterative depth-first numbering: collAux1 is a stack of (parent, child) pairs pushed as
		/// two entries, and mainEdges holds the input edge for each pair, so both stacks shrink
		/// together.
		/// </summary>
		private bool BuildTraversalTree(I2r6 a)
		{
			System.Collections.Generic.List<EmbedderGraphNode> collAux1 = new System.Collections.Generic.List<EmbedderGraphNode>();
			System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge> mainEdges = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge>();
			EmbedderGraphNode[] newSortedNodes = new EmbedderGraphNode[nodes.Length];
			// Next traversal number; it also gives the node's slot in newSortedNodes, so after the
			// loop that array is sorted by number.
			int newNSIndex = 0;
			
			zaldaNia.Utils.YList<EmbedderEdge>[] conDEdges = new zaldaNia.Utils.YList<EmbedderEdge>[nodes.Length];
			zaldaNia.Utils.YList<EmbedderVirtualNode>[] conNodes;
			int i;
			
			for (i = 0; i < conDEdges.Length; i++)
				conDEdges[i] = new zaldaNia.Utils.YList<EmbedderEdge>();
			
			// Each node still numbered -1 when the strategy's order reaches it starts a new
			// traversal with a null parent, so each disconnected part gets its own root.
			IForwardIterator<zaldaNia.Layout.Graph.Node> nodesInOrder = a.xNSo();
			while (nodesInOrder.HasNext)
			{
				zaldaNia.Layout.Graph.Node n = nodesInOrder.Next();
				if (nodes[n.Index].GetNumber() == - 1)
				{
					collAux1.Add(null);
					collAux1.Add(nodes[n.Index]);
					mainEdges.Add(null);
				}
				
				while (!CollectionOps.IsNullOrEmpty<EmbedderGraphNode>(collAux1))
				{
					EmbedderGraphNode m1 = CollectionOps.RemoveLast<EmbedderGraphNode>(collAux1);
					EmbedderGraphNode m2 = CollectionOps.RemoveLast<EmbedderGraphNode>(collAux1);
					zaldaNia.Layout.Graph.Edge mainEdge = CollectionOps.RemoveLast<zaldaNia.Layout.Graph.Edge>(mainEdges);
					
					// First visit: the node receives the next number, and if it has a parent, an
					// EmbedderVirtualNode for the parent plus an edge to it that carries the input
					// edge.
					if (m1.GetNumber() == - 1)
					{
						if (m2 != null)
						{
							W3.EmbedderVirtualNode subnode = new EmbedderVirtualNode(m2, m1);
							EmbedderEdge rn = new EmbedderEdge(subnode, m1, mainEdge);
							subnode.J2oN(rn);
							m1.J2oN(rn);
							m1.q2GS(newNSIndex, rn);
							rn.G2oo();
						}
						else
						{
							// Roots pass null to q2GS, which is how the later loops can recognise
							// them by a null b2Gj().
							m1.q2GS(newNSIndex, null);
						}
						newSortedNodes[newNSIndex] = m1;
						newNSIndex++;
						
						// Neighbours are pushed in the strategy's edge order; self-loops, ignored
						// edges and the edge back to the parent are skipped.
						IForwardIterator<zaldaNia.Layout.Graph.Edge> eIter = a.cNSr(m1.c2GD());
						while (eIter.HasNext)
						{
							zaldaNia.Layout.Graph.Edge e = eIter.Next();
							if (!IsIgnoredEdge(e) && e.Source != e.Target)
							{
								EmbedderGraphNode n2 = nodes[e.Opposite(m1.c2GD()).Index];
								if (n2 != m2)
								{
									collAux1.Add(m1);
									collAux1.Add(n2);
									mainEdges.Add(e);
								}
							}
						}
					}
					else if (m2 != null && m2.GetNumber() < m1.GetNumber())
					{
						// Already visited and reached from a lower-numbered node: when that number
						// equals r2Gw(), the input edge joins the node's b2Gj() edge through W2oP;
						// otherwise r2Gw is updated through f2GT and a new edge is queued under
						// the lower number. Pairs whose parent has the higher number fall through
						// unchanged.
						if (m2.GetNumber() == m1.r2Gw())
						{
							m1.b2Gj().W2oP(mainEdge);
						}
						else
						{
							m1.f2GT(m2.GetNumber());
							EmbedderEdge ndEdge = new EmbedderEdge(m2, m1, mainEdge);
							conDEdges[m2.GetNumber()].Add(ndEdge);
						}
					}
				}
			}
			// From here on, nodes[k].GetNumber() == k.
			nodes = newSortedNodes;
			
			// Buckets are drained in ascending number; when n1's d2Gq() edge already ends at the
			// same node, the input edge is merged into it through W2oP rather than creating a
			// second edge between the pair.
			for (int n = 0; n < conDEdges.Length; n++)
			{
				while (conDEdges[n].tRP != 0)
				{
					EmbedderEdge csEdge = conDEdges[n].Pop();
					EmbedderGraphNode n1 = csEdge.H2oM().ONSS();
					EmbedderGraphNode n2 = csEdge.G2oe().ONSS();
					EmbedderEdge last = n1.d2Gq();
					if (last != null && (EmbedderGraphNode) last.G2oe() == n2)
					{
						last.W2oP(csEdge.L2or());
					}
					else
					{
						n1.w2Gb(csEdge);
					}
				}
			}
			
			
			// Runs from the highest number down, so each node passes its J2GU() on through L2Gv
			// only after every higher-numbered node has already passed its value on.
			for (int n = nodes.Length - 1; n >= 0; n--)
			{
				EmbedderGraphNode m = nodes[n];
				if (m.b2Gj() != null)
				{
					m.b2Gj().G2oe().ONSS().L2Gv(m.J2GU());
				}
			}
			
			// Groups the EmbedderVirtualNode end of each node's b2Gj() edge by the node's J2GU();
			// filling from the highest number makes each bucket list them in descending number.
			conNodes = new zaldaNia.Utils.YList<EmbedderVirtualNode>[nodes.Length];
			
			for (int n = nodes.Length - 1; n >= 0; n--)
			{
				EmbedderGraphNode m = nodes[n];
				int csIndex = m.J2GU();
				if (conNodes[csIndex] == null)
					conNodes[csIndex] = new zaldaNia.Utils.YList<EmbedderVirtualNode>();
				if (m.b2Gj() != null)
					conNodes[csIndex].AddLast((EmbedderVirtualNode) m.b2Gj().G2oe());
			}
			
			for (int n = 0; n < conNodes.Length; n++)
			{
				if (conNodes[n] != null)
				{
					
					foreach (EmbedderVirtualNode subnode in conNodes[n])
					{
						// The subnode gets g2QL with the result of w2G8 only when its u2QX() has a
						// J2GU() different from both u2QX()'s number and the subnode's number;
						// otherwise it gets null and is passed to y2GG on its ONSS() node.
						if (subnode.u2QX().J2GU() != subnode.u2QX().GetNumber() && subnode.u2QX().J2GU() != subnode.GetNumber())
						{
							
							subnode.g2QL(subnode.ONSS().w2G8(subnode));
						}
						else
						{
							subnode.g2QL(null);
							subnode.ONSS().y2GG(subnode);
						}
					}
				}
			}
			
			// collAux1 is empty again after the traversal loop, so it is reused as the stack for a
			// walk that starts at each root.
			for (int n = 0; n < nodes.Length; n++)
			{
				if (nodes[n].b2Gj() != null)
					continue;
				collAux1.Add(nodes[n]);
				while (!CollectionOps.IsNullOrEmpty<EmbedderGraphNode>(collAux1))
				{
					EmbedderGraphNode m1 = CollectionOps.RemoveLast<EmbedderGraphNode>(collAux1);
					foreach (EmbedderEdge ndEdge in m1.U2GH())
					{
						ndEdge.G2oe().ONSS().R2Gn(ndEdge);
					}
					
					// Children are found through the subnodes of v2GO() and U2Gi(), with u2QX()
					// giving the node behind each subnode.
					IForwardIterator<EmbedderVirtualNode> subnodeIter = m1.v2GO().b2QR();
					while (subnodeIter.HasNext)
					{
						collAux1.Add(subnodeIter.Next().u2QX());
					}
					
					if (m1.U2Gi() != null)
					{
						foreach (EmbedderVirtualNode subnode in m1.U2Gi())
						{
							collAux1.Add(subnode.u2QX());
						}
					}
				}
			}
			return true;
		}
		
		
		
		/// <summary>
		/// Falls back to b.h2o2() when b.s2oy() is false, so no edge is created at such an end.
		/// </summary>
		protected static EmbedderEdge V2QB(EmbedderNode a, EmbedderNode b, int aInsertIndex, int bInsertIndex)
		{
			if (b.s2oy())
			{
				return S2QC(a, b, aInsertIndex, bInsertIndex);
			}
			else
			{
				return b.h2o2();
			}
		}
		
		
		
		/// <summary>
		/// Creates a new edge only when the edges at the two insert positions differ; otherwise it
		/// returns the shared edge, so repeated calls do not duplicate it.
		/// </summary>
		protected internal static EmbedderEdge S2QC(EmbedderNode a, EmbedderNode b, int aInsertIndex, int bInsertIndex)
		{
			if (a.G2o7(aInsertIndex) != b.G2o7(bInsertIndex))
			{
				// The new edge always runs from the lower-numbered end to the higher, e.g. numbers
				// 7 and 3 give WeightedEmbedderEdge(node 3, node 7, 1), whatever the argument
				// order.
				EmbedderEdge e = a.GetNumber() < b.GetNumber() ? new WeightedEmbedderEdge(a, b, 1):new WeightedEmbedderEdge(b, a, 1);
				
				// Insert index 0 attaches with s2oL, any other index with J2oN, independently at
				// each end.
				if (aInsertIndex == 0)
				{
					a.s2oL(e);
				}
				else
				{
					a.J2oN(e);
				}
				if (bInsertIndex == 0)
				{
					b.s2oL(e);
				}
				else
				{
					b.J2oN(e);
				}
				return e;
			}
			else
			{
				return a.G2o7(aInsertIndex);
			}
		}
		
		
		
		/// <summary>
		/// Repeats while T2GV(targetIndex) holds, passing v2GO().F2Qw() to A2Go with nextSide ^ 1
		/// and nextSide; for nextSide 1 that is sides 0 and 1.
		/// </summary>
		virtual protected void  oNST(EmbedderGraphNode n, int nextSide, int targetIndex)
		{
			while (n.T2GV(targetIndex))
			{
				n.A2Go(n.v2GO().F2Qw(), nextSide ^ 1, nextSide);
			}
		}
		
		
		
		/// <summary>
		/// Walks from b up towards a, whose number is the target, along both sides of each node; i
		/// counts the sides that hit the target, and two hits in one cycle end the walk with false.
		/// </summary>
		virtual protected bool qNSv(EmbedderGraphNode a, EmbedderGraphNode b, EmbedderEdge edge)
		{
			int targetIndex = a.GetNumber();
			
			bool targetFound = false;
			int i = 0;
			bool[] deadEnd;
			EmbedderGraphNode n = b;
			EmbedderVirtualNode oldSubNode = null;
			int oldDir = 0;
			EmbedderNode oldNode = n;
			int oldInIndex = 0;
			nodeEdges[0].b2ov();
			nodeEdges[1].b2ov();
			nodeDummyEdges.b2ov();
			nodeDummyEdges.K2oH(edge);
			int nextSide = 0;
			
			
			// firstDone latches once any node in the walk satisfies x2Gk for the target or a
			// target was reached on an earlier side.
			bool firstDone = false;
			bool entryStepperFlag = false;
			deadEnd = new bool[2];
			while (!targetFound && i < 2)
			{
				firstDone = firstDone || entryStepperFlag || n.x2Gk(targetIndex);
				// Side 0 is skipped from the start when n.s2oy() is false.
				deadEnd[0] = !n.s2oy();
				deadEnd[1] = false;
				EmbedderNode m = null;
				EmbedderEdge me = null;
				EmbedderVirtualNode ss = null;
				int ssIndex = 0;
				if (!firstDone && n.T2GV(targetIndex))
				{
					oNST(n, 1, targetIndex);
				}
				
				for (int j = 0; j < 2; j++)
				{
					if (deadEnd[j])
					{
						continue ;
					}
					oldNode = n;
					oldInIndex = j;
					// On a later cycle before firstDone, side 1 starts at n itself with the side-0
					// edge, instead of stepping to the neighbour.
					if (j == 1 && !firstDone && oldSubNode != null)
					{
						m = n;
						nextSide = j;
						me = n.G2o7(j ^ 1);
					}
					else
					{
						me = n.G2o7(j);
						m = me.R2ou(n);
					}
					bool partialDone = false;
					
					// A side walk ends at the first virtual node reached, at a target hit, or when
					// the side is marked dead.
					while (!partialDone && !deadEnd[j])
					{
						if (m is EmbedderVirtualNode)
						{
							EmbedderVirtualNode ma = (EmbedderVirtualNode) m;
							partialDone = true;
							
							if (firstDone)
							{
								// After firstDone, reaching a virtual node on side 1 joins n to
								// the virtual node found on side 0 and closes side 0.
								if (j == 1 && !deadEnd[0])
								{
									V2QB(n, ss, 0, ssIndex);
									deadEnd[0] = true;
								}
							}
							else if (j == 1)
							{
								deadEnd[0] = true;
							}
							else
							{
								me = V2QB(oldNode, ma, oldInIndex, ma.G2oX(me, j ^ 1));
							}
							ss = ma;
							ssIndex = ma.G2oX(me, j ^ 1);
						}
						else if (m is EmbedderGraphNode)
						{
							EmbedderGraphNode na = (EmbedderGraphNode) m;
							// Target hit: this side is dead and counted, the last node is joined
							// to the target, and the walk on the other side continues only if side
							// 0 is still open.
							if (na.x2Gk(targetIndex))
							{
								i++;
								deadEnd[j] = true;
								V2QB(oldNode, m, oldInIndex, na.G2oX(me, 1 ^ nextSide));
								entryStepperFlag = true;
								partialDone = !deadEnd[0];
							}
							else
							{
								// For nodes passing Y2Gp, the side is flipped relative to the
								// entry side, and if U2GH() is non-empty an edge from s2Gt is
								// attached on that side and recorded in nodeEdges[j].
								if (na.Y2Gp(targetIndex))
								{
									nextSide = na.G2oX(me, nextSide ^ 1) ^ 1;
									if (na.T2GV(targetIndex))
									{
										oNST(na, nextSide, targetIndex);
									}
									
									if (na.U2GH().tRP != 0)
									{
										EmbedderEdge e = na.s2Gt();
										oldInIndex = nextSide;
										oldNode = na;
										if (oldInIndex == 1)
										{
											na.s2oL(e);
										}
										else
										{
											na.J2oN(e);
										}
										me = e;
										nodeEdges[j].K2oH(e);
										// Once firstDone, such a node closes the opposite side and
										// counts it, unless it was already dead.
										if (firstDone)
										{
											if (j == 1 && !deadEnd[0])
											{
												V2QB(n, ss, 0, ssIndex);
											}
											if (!deadEnd[(j ^ 1)])
											{
												i++;
											}
											deadEnd[(j ^ 1)] = true;
										}
									}
								}
								me = m.x2oW(me);
								m = me.R2ou(m);
							}
						}
					}
				}
				
				// Fewer than two hits means one side reached a virtual node; that side's path is
				// kept.
				if (i < 2)
				{
					
					// Side 0 dead gives active side 1, otherwise 0.
					int activeSide = deadEnd[0] != false?1:0;
					// backedge found on this side
					
					if (oldSubNode != null)
					{
						// from second cycle on. reuse all old paths
						if (oldDir == activeSide)
						{
							oldSubNode.y2Q5();
						}
						
						if (activeSide == 0)
						{
							n.x2od().H2oc(oldSubNode.x2od());
						}
						else
						{
							n.x2od().l2o9(oldSubNode.x2od());
						}
					}
					else
					{
						if (activeSide == 0)
						{
							n.s2oL(edge);
						}
						else
						{
							n.J2oN(edge);
						}
						n.s2Gt(); // find/insert dummy edge
					}
					// The active side's edges always join the dummy list; before firstDone, the
					// other side's edges join it as well.
					nodeDummyEdges.l2o9(nodeEdges[activeSide]);
					if (!firstDone)
						nodeDummyEdges.b2oh(nodeEdges[activeSide ^ 1]);
					
					// Reaching the target's own subnode finishes: every collected edge is bound to
					// ss and moved into its list at the end chosen by ssIndex.
					if (ss.GetNumber() == targetIndex)
					{
						// everything found for this side
						targetFound = true;
						EmbedderEdgeList.EdgeListCursor e;
						
						for (e = nodeDummyEdges.T2on(); e.Q50K(); )
						{
							EmbedderEdge ndEdge = (EmbedderEdge) e.NextEdge();
							ndEdge.w2oR(ss);
							ndEdge.G2oo(); // dummies
						}
						if (ssIndex == 0)
						{
							ss.x2od().H2oc(nodeDummyEdges);
						}
						else
						{
							ss.x2od().B2ot(nodeDummyEdges);
						}
						nodeDummyEdges.b2ov();
					}
					else
					{
						// Otherwise the walk climbs to the node behind ss and starts a new cycle
						// with i reset, remembering ss and its side for merging.
						ss.g2Qy();
						
						oldSubNode = ss;
						oldDir = ssIndex;
						n = ss.ONSS();
						i = 0; // mark for next cycle
					}
					nodeEdges[0].b2ov();
					nodeEdges[1].b2ov();
				}
			}
			
			return targetFound;
		}
		
		
		
		/// <summary>
		/// Detaches each edge from its H2oM() end unless that end is s, calls G2oo on it, then
		/// hands the list to releasedEdges.
		/// </summary>
		private void  ReleaseEdges(EmbedderEdgeList list, EmbedderGraphNode s)
		{
			EmbedderEdgeList.EdgeListCursor e = list.T2on();
			
			while (e.Q50K())
			{
				EmbedderEdge ndEdge = (EmbedderEdge) e.NextEdge();
				
				if (ndEdge.H2oM() != s)
				{
					ndEdge.H2oM().b2oE(ndEdge);
					
				}
				
				ndEdge.G2oo();
				
			}
			releasedEdges.l2o9(list);
		}
		
		
		
		/// <summary>
		/// Same walk as qNSv, but the back edge is attached to b only on success, on the side
		/// chosen in the first cycle, and edges found on dead or failed sides are released instead
		/// of kept.
		/// </summary>
		private bool EmbedBackEdgeWithTraceBack(EmbedderGraphNode a, EmbedderGraphNode b, EmbedderEdge edge)
		{
			int targetIndex = a.GetNumber();
			
			bool targetFound = false;
			int i = 0;
			int targetSide = - 1;
			bool[] deadEnd = new bool[2];
			EmbedderGraphNode n = b;
			EmbedderVirtualNode oldSubNode = null;
			int oldDir = 0;
			EmbedderNode oldNode = n;
			int oldInIndex = 0;
			nodeEdges[0].b2ov();
			nodeEdges[1].b2ov();
			nodeDummyEdges.b2ov();
			nodeDummyEdges.K2oH(edge);
			int nextSide = 0;
			bool fullTraceBack = false;
			bool entryStepperFlag = false;
			
			// s2Gt is called on the start node before any side is walked.
			n.s2Gt();
			while (!targetFound && i < 2)
			{
				fullTraceBack = fullTraceBack || entryStepperFlag || n.x2Gk(targetIndex);
				deadEnd[0] = !n.s2oy();
				deadEnd[1] = false;
				EmbedderNode m = null;
				EmbedderEdge me = null;
				EmbedderVirtualNode ss = null;
				int ssIndex = 0;
				
				if (!fullTraceBack && n.T2GV(targetIndex))
				{
					oNST(n, 1, targetIndex);
				}
				
				// both active sides of current node 'n'
				for (int j = 0; j < 2; j++)
				{
					
					if (deadEnd[j])
					{
						continue ;
					}
					oldNode = n;
					oldInIndex = j;
					if (j == 1 && !fullTraceBack && oldSubNode != null)
					{
						m = n;
						nextSide = j;
						me = n.G2o7(j ^ 1);
					}
					else
					{
						me = n.G2o7(j);
						m = me.R2ou(n);
					}
					
					bool partialDone = false;
					while (!partialDone && !deadEnd[j])
					{
						if (m is EmbedderVirtualNode)
						{
							// subnode reached
							
							EmbedderVirtualNode ma = (EmbedderVirtualNode) m;
							partialDone = true;
							
							if (fullTraceBack)
							{
								if (j == 1 && !deadEnd[0])
								{
									V2QB(n, ss, 0, ssIndex);
									deadEnd[0] = true;
								}
							}
							else if (j == 1)
							{
								deadEnd[0] = true;
							}
							else
							{
								me = V2QB(oldNode, ma, oldInIndex, ma.G2oX(me, j ^ 1));
							}
							ss = ma;
							ssIndex = ma.G2oX(me, j ^ 1);
						}
						else if (m is EmbedderGraphNode)
						{
							EmbedderGraphNode na = (EmbedderGraphNode) m;
							
							if (na.x2Gk(targetIndex))
							{
								// target found for n on this side
								i++;
								deadEnd[j] = true;
								// Before fullTraceBack the hit is joined from the last node;
								// afterwards that side's collected edges are released and n is
								// joined to the target directly.
								if (!fullTraceBack)
								{
									V2QB(oldNode, m, oldInIndex, na.G2oX(me, 1 ^ nextSide));
								}
								else
								{
									ReleaseEdges(nodeEdges[j], b);
									// A side-0 hit reopens a side 1 already closed by an earlier
									// node, undoing its count, so side 1 is still walked.
									if (j == 0 && deadEnd[1])
									{
										deadEnd[1] = false;
										i--;
									}
									V2QB(n, m, j, na.G2oX(me, 1 ^ nextSide));
								}
								
								
								entryStepperFlag = true;
								partialDone = !deadEnd[0];
							}
							else
							{
								// not a target node
								if (na.Y2Gp(targetIndex))
								{
									nextSide = na.G2oX(me, nextSide ^ 1) ^ 1;
									if (na.T2GV(targetIndex))
									{
										oNST(na, nextSide, targetIndex);
									}
									
									if (na.U2GH().tRP != 0)
									{
										
										EmbedderEdge ms = na.s2Gt(); // find/insert dummy edge
										oldInIndex = nextSide;
										oldNode = na;
										if (oldInIndex == 1)
										{
											na.s2oL(ms);
										}
										else
										{
											na.J2oN(ms);
										}
										me = ms;
										
										nodeEdges[j].K2oH(ms);
										if (fullTraceBack)
										{
											if (j == 1 && !deadEnd[0])
											{
												V2QB(n, ss, 0, ssIndex);
											}
											
											if (!deadEnd[(j ^ 1)])
											{
												i++;
											}
											deadEnd[(j ^ 1)] = true;
										}
									}
								}
								me = m.x2oW(me);
								m = me.R2ou(m);
							}
						}
					}
				}
				
				if (i < 2)
				{
					
					int activeSide = deadEnd[0] != false?1:0;
					// backedge found on this side
					
					if (oldSubNode != null)
					{
						// from second cycle on. reuse all old paths
						oldSubNode.s2QN();
						n.A2Go(oldSubNode, oldDir, activeSide);
					}
					else
					{
						// Only the first cycle decides on which side of b the back edge goes.
						targetSide = activeSide; // keep for first cycle
					}
					
					nodeDummyEdges.l2o9(nodeEdges[activeSide]);
					if (!fullTraceBack)
						nodeDummyEdges.b2oh(nodeEdges[activeSide ^ 1]);
					
					if (ss.GetNumber() == targetIndex)
					{
						// everything found for this side
						targetFound = true;
						
						if (targetSide == 0)
						{
							b.s2oL(edge);
						}
						else
						{
							b.J2oN(edge);
						}
						
						EmbedderEdgeList.EdgeListCursor e;
						
						for (e = nodeDummyEdges.T2on(); e.Q50K(); )
						{
							EmbedderEdge ndEdge = (EmbedderEdge) e.NextEdge();
							ndEdge.w2oR(ss);
							ndEdge.G2oo(); // dummies
						}
						if (ssIndex == 0)
						{
							ss.x2od().H2oc(nodeDummyEdges);
						}
						else
						{
							ss.x2od().B2ot(nodeDummyEdges);
						}
						nodeDummyEdges.b2ov();
					}
					else
					{
						
						// not found for this side
						
						oldSubNode = ss;
						oldDir = ssIndex;
						n = ss.ONSS();
						// g2Qy is called on the subnode only when U2Qm(targetIndex) is false for
						// it.
						if (!oldSubNode.U2Qm(targetIndex))
							ss.g2Qy();
						
						i = 0; // mark for next cycle
					}
					nodeEdges[0].b2ov();
					nodeEdges[1].b2ov();
				}
				else
				{
					// Both sides failed: every edge collected for this back edge is released, and
					// the loop ends with targetFound false.
					ReleaseEdges(nodeEdges[0], b);
					ReleaseEdges(nodeEdges[1], b);
					ReleaseEdges(nodeDummyEdges, b);
					
					if (oldSubNode != null && !oldSubNode.U2Qm(targetIndex))
					{
						
						n.y2GG(oldSubNode);
					}
				}
			}
			
			return targetFound;
		}
		
		
		
		
		/// <summary>
		/// Calls p2GQ on every node in number order.
		/// </summary>
		protected void  n2id()
		{
			for (int i = 0; i < nodes.Length; i++)
			{
				nodes[i].p2GQ();
			}
		}
		
		
		
		
		/// <summary>
		/// Gives each tree node a sign: roots start at 1 (0 marks unvisited), and a child gets its
		/// parent's sign times o2o8() of the connecting edge; nodes with a negative sign have their
		/// x2od() list passed to n2oU. E.g. parent sign -1 and o2o8() -1 give sign 1, so that
		/// child's list is left as is.
		/// </summary>
		private void  PropagateOrientation()
		{
			System.Collections.Generic.List<EmbedderGraphNode> nodecollAux1 = new System.Collections.Generic.List<EmbedderGraphNode>();
			int[] traversed = new int[nodes.Length];
			for (int i = 0; i < nodes.Length; i++)
			{
				if (traversed[nodes[i].GetNumber()] != 0)
					continue ;
				
				traversed[nodes[i].GetNumber()] = 1;
				
				nodecollAux1.Add(nodes[i]);
				
				while (!CollectionOps.IsNullOrEmpty<EmbedderGraphNode>(nodecollAux1))
				{
					EmbedderGraphNode m1 = CollectionOps.RemoveLast<EmbedderGraphNode>(nodecollAux1);
					int sign = traversed[m1.GetNumber()];
					if (sign < 0)
						m1.x2od().n2oU();
					
					
					EmbedderEdgeList.EdgeListCursor e = m1.x2od().T2on();
					while (e.Q50K())
					{
						EmbedderEdge me = (EmbedderEdge) e.NextEdge();
						if (me.N2ol() == null || !me.p2oG())
							continue ;
						EmbedderGraphNode m2 = me.R2ou(m1).ONSS();
						// Only the neighbour whose own b2Gj() is this edge is pushed, so each node
						// is entered once, from one edge.
						if (m2.b2Gj() != me)
							continue ;
						nodecollAux1.Add(m2);
						traversed[m2.GetNumber()] = sign * me.o2o8();
					}
				}
			}
		}
		
		
		/// <summary>
		/// Removes every edge from the graph and reinserts the carried edges in each node's x2od()
		/// order, only at their source node so each one is inserted once, followed by the node's
		/// d2GI() edges.
		/// </summary>
		private void  ReinsertRealEdges()
		{
			foreach (zaldaNia.Layout.Graph.Edge e in inputGraph.Edges)
			{
				inputGraph.Remove(e);
			}
			
			for (int i = 0; i < nodes.Length; i++)
			{
				EmbedderGraphNode m1 = nodes[i];
				EmbedderEdgeList.EdgeListCursor e = m1.x2od().T2on();
				
				while (e.Q50K())
				{
					EmbedderEdge me = (EmbedderEdge) e.NextEdge();
					
					if (me.N2ol() == null || !me.p2oG())
						continue ;
					
					foreach (zaldaNia.Layout.Graph.Edge em in me.N2ol())
					{
						if (em.Source != m1.c2GD())
							continue ;
						inputGraph.Reinsert(em);
					}
				}
				
				if (m1.d2GI() != null)
				{
					foreach (zaldaNia.Layout.Graph.Edge ei in m1.d2GI())
						inputGraph.Reinsert(ei);
				}
			}
		}
		
		
		/// <summary>
		/// Handles each embedder edge once, from its lower-numbered end (i equals the number here);
		/// edges failing p2oG() lose their input edges from the graph, and the others get the
		/// reverses appended in reverse order, e.g. [e1, e2] becomes [e1, e2, r2, r1].
		/// </summary>
		private void  ReverseEdgeLists()
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> co = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			
			for (int i = 0; i < nodes.Length; i++)
			{
				EmbedderEdgeList.EdgeListCursor e = nodes[i].x2od().T2on();
				while (e.Q50K())
				{
					EmbedderEdge me = (EmbedderEdge) e.NextEdge();
					
					if (me.N2ol() == null || me.R2ou(nodes[i]).GetNumber() <= i)
						continue ;
					
					if (!me.p2oG())
					{
						foreach (zaldaNia.Layout.Graph.Edge de in me.N2ol())
						{
							inputGraph.Remove(de);
						}
						continue ;
					}
					
					co.Clear();
					
					foreach (zaldaNia.Layout.Graph.Edge de in me.N2ol())
					{
						co.AddFirst(ResolveMappedEdge(de));
					}
					
					me.N2ol().AddAll(co);
				}
				
				if (nodes[i].d2GI() != null)
				{
					// The d2GI() list is replaced by pairs of each edge and its reverse, e.g. [s1,
					// s2] becomes [s1, r1, s2, r2].
					zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> csNew = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
					
					foreach (zaldaNia.Layout.Graph.Edge ei in nodes[i].d2GI())
					{
						csNew.AddLast(ei);
						csNew.AddLast(ResolveMappedEdge(ei));
					}
					
					nodes[i].c2GZ(csNew);
				}
			}
		}
		
		
		/// <summary>
		/// data is set before embedding so that IsIgnoredEdge and ResolveMappedEdge see it.
		/// </summary>
		private bool TryEmbed(PlanarizationInfo m1)
		{
			if (m1 == null)
			{
				return false;
			}
			
			data = m1;
			
			return eNSU(m1.GetGraph());
		}
		
		
		/// <summary>
		/// Stops at the first edge qNSv cannot embed and returns false; embedding state up to that
		/// point is not undone.
		/// </summary>
		public bool eNSU(LayoutGraph graph)
		{
			inputGraph = graph;
			g2Q0();
			TNSJ();
			
			// Nodes are visited from the highest number down; edges for which p2oG() already holds
			// are skipped.
			for (int p_0 = nodes.Length - 1; p_0 >= 0; p_0--)
			{
				for (System.Collections.IEnumerator it = nodes[p_0].r2Gr().GetEnumerator(); it.MoveNext(); )
				{
					EmbedderEdge me = (EmbedderEdge) it.Current;
					if ((me.p2oG()) || (qNSv(nodes[p_0], me.R2ou(nodes[p_0]).ONSS(), me)))
						continue ;
					return false;
				}
			}
			
			return true;
		}
		
		
		private bool TryEmbedAll(PlanarizationInfo m1)
		{
			if (m1 == null)
			{
				return false;
			}
			
			data = m1;
			
			return EmbedAllBackEdges(m1.GetGraph());
		}
		
		
		/// <summary>
		/// Unlike eNSU, keeps going after a failure, so every back edge is tried and the result
		/// tells whether all of them succeeded.
		/// </summary>
		private bool EmbedAllBackEdges(LayoutGraph graph)
		{
			inputGraph = graph;
			g2Q0();
			TNSJ();
			
			bool allOK = true;
			
			for (int p_0 = nodes.Length - 1; p_0 >= 0; p_0--)
			{
				for (System.Collections.IEnumerator it = nodes[p_0].r2Gr().GetEnumerator(); it.MoveNext(); )
				{
					EmbedderEdge me = (EmbedderEdge) it.Current;
					if (!me.p2oG() && !EmbedBackEdgeWithTraceBack(nodes[p_0], me.R2ou(nodes[p_0]).ONSS(), me))
					{
						allOK = false;
					}
				}
			}
			return allOK;
		}
		
		
		/// <summary>
		/// The order is fixed: orientation before n2id, reverses added before the graph's edges are
		/// rebuilt from the lists.
		/// </summary>
		private void  ApplyEmbedding()
		{
			PropagateOrientation();
			
			n2id();
			
			// first pass: reverse the edges, but preserve ordering
			ReverseEdgeLists();
			
			// second pass: now switch the surrogate edges with the real edges
			ReinsertRealEdges();
		}
		
		
		/// <summary>
		/// Returns false without touching the graph when embedding fails; on success it picks the
		/// face with the most edges as the outer face and throws if the result is inconsistent.
		/// </summary>
		public virtual bool oNiB(PlanarizationInfo m1)
		{
			if (TryEmbed(m1))
			{
				ApplyEmbedding();
				m1.CalculateFaces();
				if (m1.GetFaces().Count == 0)
					return true;
				W3.Face cs = null;
				int wh = 0;
				for (System.Collections.Generic.IEnumerator <W3.Face> e = m1.GetFaces().GetEnumerator(); e.MoveNext(); )
				{
					W3.Face fc = e.Current;
					int m2 = fc.GetEdges().Count;
					// The strict comparison keeps the first face among equals, e.g. sizes 3, 5, 5
					// pick the first 5-edge face.
					if (m2 <= wh)
						continue ;
					wh = m2;
					cs = fc;
				}
				m1.SetOuterFace(cs);
				if (m1.IsConsistent())
					return true;
				else
				{
					throw new System.Exception("Constructed planar embedding was corrupt!");
				}
			}
			return false;
		}
		
		
		/// <summary>
		/// Collects the input edges carried by every edge in releasedEdges, in release order.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> r2iL()
		{
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> sen = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
			
			EmbedderEdgeList.EdgeListCursor it = releasedEdges.T2on();
			while (it.Q50K())
			{
				EmbedderEdge me = (EmbedderEdge) it.NextEdge();
				if (me.N2ol() != null)
					sen.AddAll(me.N2ol());
			}
			return sen;
		}
		
		
		/// <summary>
		/// An edgeless graph only resets the lists; otherwise the embedding is applied even when
		/// some edges failed, the first face becomes the outer face, and the return value reports
		/// whether every back edge was embedded.
		/// </summary>
		public bool A2iN(PlanarizationInfo gmlObject)
		{
			if (gmlObject.GetGraph().Edges.Count == 0)
			{
				g2Q0();
				return true;
			}
			
			bool un = TryEmbedAll(gmlObject);
			ApplyEmbedding();
			gmlObject.CalculateFaces();
			Face mv_0 = gmlObject.GetFaces().First;
			gmlObject.SetOuterFace(mv_0);
			return un;
		}
		
		
		/// <summary>
		/// Builds the traversal for g without calling g2Q0 or embedding anything.
		/// </summary>
		internal virtual void  uNSH(LayoutGraph g)
		{
			inputGraph = g;
			TNSJ();
		}
	}

	/// <summary>
	/// Node-order strategy that, given faces, puts nodes whose largest face is longest first;
	/// without faces it defers to the base order.
	/// </summary>
	internal class  I2ie:H2ir
	{
		internal PlanarizationInfo data;
		internal zaldaNia.Layout.Graph.Node[] edgeOrder;
		public  I2ie()
		{
			edgeOrder = null;
		}
		
		
		
		/// <summary>
		/// With no edges, the constructor returns early and edgeOrder stays null, so xNSo falls
		/// back to the base order.
		/// </summary>
		public  I2ie(PlanarizationInfo m1):base(m1.GetGraph())
		{
			edgeOrder = null;

			// determine largest cycle for each node
			
			if (o2rC.Edges.Count <= 0)
				return ;
			// lc[v] is the edge count of the largest face that holds an edge with source v; nodes
			// with no such edge keep 0.
			int[] lc = new int[o2rC.Nodes.Count];
			foreach (Face fc in m1.GetFaces())
			{
				int c2_ = fc.GetEdges().Count;
				for (System.Collections.Generic.IEnumerator <zaldaNia.Layout.Graph.Edge> e = fc.GetEdges().GetEnumerator(); e.MoveNext(); )
				{
					zaldaNia.Layout.Graph.Edge ec = e.Current;
					lc[ec.Source.Index] = System.Math.Max(lc[ec.Source.Index], c2_);
				}
			}
			
			edgeOrder = o2rC.Collect_All_Nodes();
			
			// iterate over nodeArray and order the entries for one node increasing
			
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] me = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[o2rC.Edges.Count * 2];
			// Bucket sort by lc; each node goes into the bucket for its face length, pairing lc[i]
			// with edgeOrder[i].
			for (int i = 0; i < lc.Length; i++)
			{
				if (me[lc[i]] == null)
				{
					me[lc[i]] = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
				}
				me[lc[i]].Add(edgeOrder[i]);
			}
			
			// move back in nodeArray and correct order
			int i2 = edgeOrder.Length - 1;
			
			// Buckets are read in ascending length but written from the end, so the longest
			// lengths come first and each bucket's order is reversed. E.g. A=3, B=6, C=3 gives B,
			// C, A.
			for (int i = 0; i < me.Length; i++)
			{
				if (me[i] == null)
					continue ;
				
				foreach (zaldaNia.Layout.Graph.Node ec in me[i])
				{
					edgeOrder[i2] = ec;
					i2--;
				}
			}
		}
		
		
		
		public  I2ie(zaldaNia.Layout.Graph.LayoutGraph g):base(g)
		{
			edgeOrder = null;
		}
		
		
		
		/// <summary>
		/// Overrides ANSO with no work.
		/// </summary>
		protected override void  ANSO()
		{
		}
		
		
		
		/// <summary>
		/// Uses the computed order only when a constructor built one.
		/// </summary>
		internal override IForwardIterator<zaldaNia.Layout.Graph.Node> xNSo()
		{
			if (edgeOrder == null)
				return base.xNSo();
			else
				return new OrderedNodeIterator(this);
		}
		
		
		private sealed class  OrderedNodeIterator:IForwardIterator<zaldaNia.Layout.Graph.Node>
		{
			internal int currentIndex;
			private readonly I2ie enclosing_instance;
			
			public OrderedNodeIterator(I2ie enclosing_instance)
			{
				this.enclosing_instance = enclosing_instance;
				currentIndex = 0;
			}
			
			public bool HasNext
			{
				get
				{
					return currentIndex < enclosing_instance.edgeOrder.Length;
				}
				
			}
			/// <summary>
			/// Returns the entry at the current index, then advances; HasNext must be checked
			/// first.
			/// </summary>
			public zaldaNia.Layout.Graph.Node Next()
			{
				currentIndex++;
				return enclosing_instance.edgeOrder[currentIndex - 1];
			}
		}
	}
}

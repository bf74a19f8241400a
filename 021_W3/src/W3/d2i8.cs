/*
 * Extends PlanarEmbedder with weighted routing. k2iP gives each component a cached weight: the sum
 * of the edge weights QNSw and of the nested component weights around its separators. qNSv uses
 * these sums to decide which direction to close while it walks toward a target, and oNST writes
 * weights onto edges. oNiB and uNSH first try an embedding with the unsorted H2ir edge order
 * before switching to I2ie. TNSJ must size the r2iO cache before k2iP runs, since that cache is
 * indexed by node number.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace W3
{
	internal class d2i8 : PlanarEmbedder
	{
		/// <summary>
		/// Per-node cache for k2iP, indexed by GetNumber(); -1 marks an entry not yet computed.
		/// </summary>
		internal int[] r2iO;
		public d2i8()
		{
		}
		internal d2i8(I2r6 source) : base(source)
		{
		}
		internal override bool TNSJ()
		{
			bool result = base.TNSJ();
			r2iO = new int[nodes.Length];
			for (int index = 0; index < r2iO.Length; index++)
			{
				r2iO[index] = - 1;
			}
			return result;
		}
		internal int k2iP(EmbedderGraphNode component)
		{
			// Computes the weight once per component and then returns the cached value. For each
			// separator, the walk starts on its h2o2 edge and follows x2oW until it returns to the
			// separator. On the way it adds every edge's QNSw and, recursively, the weight of each
			// node it passes. Example: edges of weight 1 and 2 around one nested component of
			// weight 3 give 1+3+2 = 6. A component with no U2Gi list weighs 0.
			if (r2iO[component.GetNumber()] == - 1)
			{
				int weight = 0;
				if (component.U2Gi() != null)
				{
					foreach (EmbedderVirtualNode separator in component.U2Gi())
					{
						EmbedderEdge edge = separator.h2o2();
						EmbedderNode next = edge.R2ou(separator);
						weight += edge.QNSw();
						while (next != separator)
						{
							weight += k2iP((EmbedderGraphNode) next);
							edge = next.x2oW(edge);
							weight += edge.QNSw();
							next = edge.R2ou(next);
						}
					}
				}
				r2iO[component.GetNumber()] = weight;
			}
			return r2iO[component.GetNumber()];
		}
		protected override void oNST(EmbedderGraphNode component, int side, int id)
		{
			// Repeats while T2GV(id) holds, so the loop only ends when the A2Go or v2Qp calls
			// change what T2GV reports. Each edge that A2Go returns gets a weight of 2 plus the
			// component's cached weight.
			while (component.T2GV(id))
			{
				((WeightedEmbedderEdge) component.A2Go(component.v2GO().F2Qw(), side ^ 1, side)).v2Qp(2 + k2iP(component));
			}
		}
		protected override bool qNSv(EmbedderGraphNode target, EmbedderGraphNode start, EmbedderEdge startEdge)
		{
			int targetId = target.GetNumber();
			bool done = false;
			int hits = 0;
			int[] lengths = new int[2];
			bool[] closed = new bool[2];
			EmbedderGraphNode current = start;
			EmbedderVirtualNode lastSeparator = null;
			int lastSide = 0;
			EmbedderNode anchor = current;
			int anchorSide = 0;
			nodeEdges[0].b2ov();
			nodeEdges[1].b2ov();
			nodeDummyEdges.b2ov();
			nodeDummyEdges.K2oH(startEdge);
			int side = 0;
			bool reached = false;
			bool touched = false;
			// Each pass handles one component. Both directions around it are walked; then the
			// search either ends at the target separator or moves to the next separator. It stops
			// once done is set or two hits are counted on the current component.
			while (!done && hits < 2)
			{
				// Evaluates as (reached | touched) || x2Gk. Once reached is true it stays true,
				// and a target hit in the previous pass sets it too.
				reached = reached | touched || current.x2Gk(targetId);
				closed[0] = !current.s2oy();
				closed[1] = false;
				lengths[0] = 0;
				lengths[1] = 0;
				EmbedderNode item = null;
				EmbedderEdge edge = null;
				EmbedderVirtualNode separator = null;
				int separatorSide = 0;
				if (!reached && current.T2GV(targetId))
				{
					oNST(current, 1, targetId);
				}
				for (int dir = 0; dir < 2; dir++)
				{
					if (!closed[dir])
					{
						anchor = current;
						anchorSide = dir;
						if (dir == 1 && !reached && lastSeparator != null)
						{
							item = current;
							side = dir;
							edge = current.G2o7(dir ^ 1);
						}
						else
						{
							edge = current.G2o7(dir);
							item = edge.R2ou(current);
							lengths[dir] += edge.QNSw();
							lengths[dir] += k2iP(current);
						}
						bool stop = false;
						while (!stop && !closed[dir])
						{
							if (item is EmbedderVirtualNode)
							{
								EmbedderVirtualNode found = (EmbedderVirtualNode) item;
								stop = true;
								if (reached)
								{
									if (dir == 1 && !closed[0])
									{
										// Closes the direction with the larger or equal
										// accumulated length. For example, lengths 7 and 4 close
										// direction 0, and a tie also closes direction 0.
										if (lengths[0] >= lengths[1])
										{
											PlanarEmbedder.V2QB(current, separator, 0, separatorSide);
											closed[0] = true;
										}
										else
										{
											edge = separator.x2oW(PlanarEmbedder.V2QB(anchor, separator, anchorSide, separatorSide ^ 1));
											closed[1] = true;
										}
									}
								}
								else if (dir == 1)
								{
									if (closed[0] || lengths[0] >= lengths[1])
									{
										closed[0] = true;
									}
									else
									{
										closed[1] = true;
										edge = separator.x2oW(PlanarEmbedder.V2QB(anchor, separator, anchorSide, separatorSide ^ 1));
									}
								}
								else
								{
									edge = PlanarEmbedder.V2QB(anchor, found, anchorSide, found.G2oX(edge, dir ^ 1));
								}
								separator = found;
								separatorSide = found.G2oX(edge, dir ^ 1);
							}
							else if (item is EmbedderGraphNode)
							{
								EmbedderGraphNode component = (EmbedderGraphNode) item;
								lengths[dir] += k2iP(component);
								// A component containing the target counts a hit, closes this
								// direction, links the anchor to it and resets the length. It also
								// sets touched, so the next pass treats the target as reached.
								if (component.x2Gk(targetId))
								{
									hits++;
									closed[dir] = true;
									PlanarEmbedder.V2QB(anchor, item, anchorSide, component.G2oX(edge, 1 ^ side));
									lengths[dir] = 0;
									touched = true;
									stop = !closed[0];
								}
								else
								{
									if (component.Y2Gp(targetId))
									{
										side = component.G2oX(edge, side ^ 1) ^ 1;
										if (component.T2GV(targetId))
										{
											oNST(component, side, targetId);
										}
										if (component.U2GH().tRP != 0)
										{
											EmbedderEdge created = component.s2Gt();
											anchorSide = side;
											anchor = component;
											lengths[dir] = 0;
											if (anchorSide == 1)
											{
												component.s2oL(created);
											}
											else
											{
												component.J2oN(created);
											}
											edge = created;
											nodeEdges[dir].K2oH(created);
											if (reached)
											{
												if (dir == 1 && !closed[0])
												{
													PlanarEmbedder.V2QB(current, separator, 0, separatorSide);
												}
												if (!closed[dir ^ 1])
												{
													hits++;
												}
												closed[dir ^ 1] = true;
											}
										}
									}
									edge = item.x2oW(edge);
									item = edge.R2ou(item);
									lengths[dir] += edge.QNSw();
								}
							}
						}
					}
				}
				if (hits < 2)
				{
					// Picks direction 1 when direction 0 is closed, and 0 otherwise. If there is a
					// previous separator, current's x2od list is combined with that separator's
					// list. On the first pass, startEdge is attached to current at the matching
					// end instead.
					int chosen = (closed[0]) ? 1 : 0;
					if (lastSeparator != null)
					{
						if (lastSide == chosen)
						{
							lastSeparator.y2Q5();
						}
						if (chosen == 0)
						{
							current.x2od().H2oc(lastSeparator.x2od());
						}
						else
						{
							current.x2od().l2o9(lastSeparator.x2od());
						}
					}
					else
					{
						if (chosen == 0)
						{
							current.s2oL(startEdge);
						}
						else
						{
							current.J2oN(startEdge);
						}
						current.s2Gt();
					}
					nodeDummyEdges.l2o9(nodeEdges[chosen]);
					if (!reached)
					{
						nodeDummyEdges.b2oh(nodeEdges[chosen ^ 1]);
					}
					// Reaching a separator that carries targetId ends the search; every pending
					// edge collected in nodeDummyEdges is attached to it before the list is cleared.
					if (separator.GetNumber() == targetId)
					{
						done = true;
						EmbedderEdgeList.EdgeListCursor cursor = nodeDummyEdges.T2on();
						while (cursor.Q50K())
						{
							EmbedderEdge pending = (EmbedderEdge) cursor.NextEdge();
							pending.w2oR(separator);
							pending.G2oo();
						}
						if (separatorSide == 0)
						{
							separator.x2od().H2oc(nodeDummyEdges);
						}
						else
						{
							separator.x2od().B2ot(nodeDummyEdges);
						}
						nodeDummyEdges.b2ov();
					}
					else
					{
						// Marks the separator, remembers it and its side, and continues from the
						// component ONSS returns, with hits reset for that component.
						separator.g2Qy();
						lastSeparator = separator;
						lastSide = separatorSide;
						current = separator.ONSS();
						hits = 0;
					}
					nodeEdges[0].b2ov();
					nodeEdges[1].b2ov();
				}
			}
			return done;
		}
		/// <summary>
		/// Runs the base embedding twice: first with H2ir's unsorted order, then, only if that
		/// succeeds, with I2ie on the same info. It returns the second result.
		/// </summary>
		public override bool oNiB(PlanarizationInfo graph)
		{
			edgeOrder = new H2ir();
			if (base.oNiB(graph))
			{
				edgeOrder = new I2ie(graph);
				return base.oNiB(graph);
			}
			return false;
		}
		/// <summary>
		/// Makes the same two-step attempt on a PlanarizationInfo copy of graph. On success it sets
		/// the I2ie order and TNSJ resets the weight cache; otherwise base.uNSH handles the graph.
		/// The copy is disposed on both paths.
		/// </summary>
		internal override void uNSH(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			inputGraph = graph;
			edgeOrder = new H2ir();
			PlanarizationInfo copy = new PlanarizationInfo(graph);
			if (base.oNiB(copy))
			{
				edgeOrder = new I2ie(copy);
				TNSJ();
			}
			else
			{
				base.uNSH(graph);
			}
			copy.Dispose();
		}
	}
}

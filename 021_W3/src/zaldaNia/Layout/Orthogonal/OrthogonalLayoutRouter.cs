/*
 * Computes grid coordinates for the nodes of an orthogonalized planar graph by editing a
 * ReducedEditableGraph into a shape that ShapeCompactor can compact. Route first expands junctions
 * on non-chain edges. When self-loop lengths are stored, it splits and shortcuts edges inside
 * dummy faces and adds segment constraints sized from those lengths. For each node with a stored
 * compound size, it splits that node's out edges and joins them with connector edges whose minimum
 * lengths follow that size. The Graph, GridSpacing, Mode, Iterations and Deterministic setters
 * hold the state Route reads, and the three edge helpers depend on yrouter, which Route assigns.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal.Router;

namespace zaldaNia.Layout.Orthogonal
{
	#region Internal Classes

	/// <summary>
	/// Instances hold only settings and the working graphs between the setters and Route; Route
	/// writes the final coordinates directly onto the node layouts.
	/// </summary>
	internal sealed class OrthogonalLayoutRouter:AReducingRouter 
	{
		/// <summary>
		/// Set together by the Graph setter: layoutGraph is the reduced graph's OriginalGraph, and
		/// Route creates nodes and edges in it and reads its context data.
		/// </summary>
		private ReducedEditableGraph reducedGraph;
		private LayoutGraph layoutGraph;

		/// <summary>
		/// Assigned on each Route call from the reduced graph's CreateReducedPath; the reversal
		/// helpers delegate to it, so they only work once Route has set it.
		/// </summary>
		internal YOrthogonalRouter yrouter;

		/// <summary>
		/// Chooses the compaction strategy in Route: 0, 1 and 2 select fast, balanced and quality,
		/// and any other value sets no strategy here.
		/// </summary>
		private short mode;

		/// <summary>
		/// Grid spacing in layout units: Route divides lengths by it to get grid units and
		/// multiplies compacted coordinates by it.
		/// </summary>
		public int gridPointRounding;

		private bool deterministic;

		/// <summary>
		/// Passed to ShapeCompactor.SetIterations before compaction; defaults to 3.
		/// </summary>
		private int iterations = 3;
		
		public OrthogonalLayoutRouter() 
		{
		}

		/// <summary>
		/// Must be set before Route, since it also captures the original graph whose nodes, edges
		/// and context data Route uses.
		/// </summary>
		public ReducedEditableGraph Graph
		{
			set
			{
				reducedGraph = value;
				layoutGraph = reducedGraph.OriginalGraph;
			}
		}

		public int GridSpacing
		{
			set { gridPointRounding = value; }
		}

		public short Mode
		{
			set { mode = value; }
		}

		public int Iterations
		{
			get { return iterations; }
			set { iterations = value; }
		}

		public bool Deterministic
		{
			get { return deterministic; }
			set { deterministic = value; }
		}

		/// <summary>
		/// The phases run in a fixed order. Junction expansion and the yrouter cast come before the
		/// self-loop and compound edits that call yrouter, and every minimum length and cost is set
		/// before the compactor computes coordinates.
		/// </summary>
		public void Route() 
		{
			IMapper<Face, bool> isDummy;
			IMapper<Face, int[]> selfloopLengths;
			ShapeCompactor compactor;
			IMapper<Node, PointD> positions;

			//restore all simply reduced edges
			foreach(Edge reducedEdge in layoutGraph.Collect_All_Edges()) 
			{
				if(!reducedGraph.IsChain(reducedEdge)) 
				{
					reducedGraph.ExpandJunctions(reducedEdge);
				}
			}
		
			isDummy = layoutGraph.Context.GetData<IMapper<Face, bool>>(InternalDataKeys.IsDummyDataKey);
			
			// The cast throws InvalidCastException if the reduced path is not a YOrthogonalRouter.
			yrouter = (YOrthogonalRouter)reducedGraph.CreateReducedPath(); 

			//initialize every edge to a minimum length of 1
			foreach(Edge e in reducedGraph.OriginalGraph.Edges) {
				// Every edge starts at one grid unit; later steps raise the lengths of the edges
				// they create or split.
				reducedGraph.SetMinimumLength(e, 1);
			}

			//process self-loops.
			selfloopLengths = layoutGraph.Context.GetData<IMapper<Face, int[]>>(OrthogonalDataKeys.SelfloopLengthsDataKey);
			// isDummy is indexed for every face inside this block, so that map must be present
			// whenever self-loop lengths are.
			if(selfloopLengths != null)
			{
				foreach(Face face in reducedGraph.GetFaces())
				{
					if(!isDummy[face])
						continue;
					
					foreach(Edge e in face.GetEdges())
					{
						// A degree-1 edge whose source has more than two out edges is treated as a
						// shortened self-loop and split again at a new junction.
						if(reducedGraph.GetDegree(e) == 1 && e.Source.OutDegree > 2)
						{
							//restore shorted self-loop
							Edge se = getNextOutEdge(e);
							YDirection seDirection = reducedGraph.GetDirection(se);
							Edge me = e;
							// When e and the next out edge se are not both vertical or both
							// horizontal, the split moves to the reverse of the previous out edge;
							// me == e later tells the two cases apart.
							if(reducedGraph.GetDirection(e).IsVertical() != seDirection.IsVertical())
							{
								me = getReversedEdge(getPreviousOutEdge(e));
							}
						
							yrouter.AddEdgeToFake(me);
							// CreateJunction splits me at nmid; nsrc and ntgt are the two halves,
							// found afterwards from the endpoints.
							Node nmid = yrouter.CreateJunction(me);
							Edge nsrc = me.Source.GetEdgeTo(nmid);
							Edge ntgt = nmid.GetEdgeTo(me.Target);
							YDirection meDirection = reducedGraph.GetDirection(me);
							int me_deg = reducedGraph.GetDegree(me);
							int rev_deg = reducedGraph.GetDegree(getReversedEdge(me));
							// In the e case the first half points opposite to me and se gets
							// degree 1. Otherwise the second half turns left and e gets degree 2.
							// Both halves get fixed directions in either case.
							if(me == e)
							{
								reducedGraph.SetDirection(nsrc, meDirection.Opposite());
								reducedGraph.SetDirection(ntgt, meDirection);
								reducedGraph.FixDirection(nsrc);
								reducedGraph.FixDirection(ntgt);
								reducedGraph.SetDegree(ntgt, 1);
								reducedGraph.SetDegree(nsrc, 2);
								reducedGraph.SetDegree(getReversedEdge(nsrc), 3);
								reducedGraph.SetDegree(getReversedEdge(ntgt), rev_deg);
								reducedGraph.SetDegree(se, 1);
							}
							else
							{
								reducedGraph.SetDirection(nsrc, meDirection);
								reducedGraph.SetDirection(ntgt, meDirection.TurnLeft());
								reducedGraph.FixDirection(nsrc);
								reducedGraph.FixDirection(ntgt);
								reducedGraph.SetDegree(ntgt, 1);
								reducedGraph.SetDegree(nsrc, me_deg);
								reducedGraph.SetDegree(getReversedEdge(nsrc), 3);
								reducedGraph.SetDegree(getReversedEdge(ntgt), 1);
								reducedGraph.SetDegree(e, 2);
							}
							reducedGraph.SetMinimumLength(nsrc, 1);
							reducedGraph.SetMinimumLength(ntgt, 1);
							reducedGraph.SetMinimumLength(getReversedEdge(nsrc), 1);
							reducedGraph.SetMinimumLength(getReversedEdge(ntgt), 1);
						}
					}

					// Indexed by YDirection.ToIndex: each degree-1 edge of the face records its
					// source, and a later edge with the same direction overwrites an earlier one.
					Node[] sides = new Node[4];
					foreach(Edge e in face.GetEdges())
					{
						if(reducedGraph.GetDegree(e) == 1)
						{
							sides[reducedGraph.GetDirection(e).ToIndex()] = e.Source;
						}
					}

					int[] lengths = selfloopLengths[face];
					if(lengths != null)
					{
						// Converts to grid units with one extra unit: a length of 45 at spacing 10
						// gives floor(4.5)+1 = 5. lengths[0] feeds the horizontal constraint and
						// lengths[1] the vertical one.
						int width = (int)Math.Floor(lengths[0] / (float)gridPointRounding) + 1;
						int height = (int)Math.Floor(lengths[1] / (float)gridPointRounding) + 1;
						SegmentConstraint horizontalConstraint = new SegmentConstraint(sides[1], sides[0], width, 1, YDirection.Right);
						reducedGraph.AddConstraint(horizontalConstraint);
						SegmentConstraint verticalConstraint = new SegmentConstraint(sides[2], sides[1], height, 1, YDirection.Down);
						reducedGraph.AddConstraint(verticalConstraint);
					}
				}

				foreach(Face face in reducedGraph.GetFaces())
				{
					if(!isDummy[face])
						continue;

					// Moves the cursor to the face's first degree-1 edge; count is taken first, so
					// the loop below visits each edge once, wrapping cyclically from that start.
					ICursor<Edge> cursor = face.GetEdges().GetCursor();
					int count = cursor.Count;
					while(cursor.Ok)
					{
						if(reducedGraph.GetDegree(cursor.Current) == 1)
						{
							break;
						}
						cursor.Next();
					}

					Edge lastInserted = null;
					for(int i = 0; i < count; i++)
					{
						Edge current = cursor.Current;
						Edge reversedCurrent = yrouter.GetReversedEdge(current);
						// loopEdge is the reverse of the out edge before reversedCurrent at
						// current's target, and next follows current at its source; a shortcut is
						// considered only when loopEdge's direction turned right matches next's
						// direction.
						Edge loopEdge = getReversedEdge(getPreviousOutEdge(reversedCurrent));
						Edge next = getNextOutEdge(current);
						if(reducedGraph.GetDirection(loopEdge).TurnRight().SameAs(reducedGraph.GetDirection(next)))
						{
							Face loopFace = yrouter.GetFace(loopEdge);
							// A shortcut from next.Target to loopEdge.Source needs loopEdge.Source
							// of degree 2, and either a fresh start (no earlier insert,
							// next.Target of degree 2) or next equal to the edge recorded by the
							// last insert. lastInserted chains such shortcuts, and a non-matching
							// edge resets it.
							if((lastInserted == null && next.Target.Degree == 2 || lastInserted == next) && loopEdge.Source.Degree == 2)
							{
								lastInserted = getReversedEdge(loopEdge);
								Edge shortcut = layoutGraph.CreateEdge(next.Target, loopEdge.Source, null, RelativePosition.After, null, RelativePosition.After);
								yrouter.AddEdgeToFake(shortcut);
								yrouter.InsertIntoFace(loopFace, shortcut);
								reducedGraph.SetDegree(shortcut, 1);
								reducedGraph.SetDegree(getReversedEdge(shortcut), 3);
								reducedGraph.SetDegree(loopEdge, 1);
								reducedGraph.SetDegree(getNextOutEdge(shortcut), reducedGraph.GetDegree(getNextOutEdge(shortcut)) - 1);
								reducedGraph.SetDirection(shortcut, reducedGraph.GetDirection(current));
								reducedGraph.SetDirection(getReversedEdge(shortcut), reducedGraph.GetDirection(getReversedEdge(current)));
								reducedGraph.SetMinimumLength(shortcut, 1);
								reducedGraph.SetMinimumLength(getReversedEdge(shortcut), 1);
								// The embedding changed, so paths are invalidated, the embedding
								// resolved and faces resorted before the next edge's neighbour and
								// face lookups.
								reducedGraph.InvalidatePaths();
								reducedGraph.ResolveEmbedding();
								reducedGraph.ResortFaces();
							}
						}
						else
						{
							lastInserted = null;
						}
						Cursors.CyclicNext(cursor);
					}
				}
			}

				//handle graphgroups
				foreach(Node compound in layoutGraph.Nodes)
				{
					// A node without a stored compound size, or a graph without the map, yields
					// null and is skipped; this step runs whether or not self-loop lengths exist.
					SizeD? comval = layoutGraph.Context.GetItemData<SizeD?>(OrthogonalDataKeys.CompoundNodeSizeDataKey)?[compound];
					if(comval.HasValue)
					{
						SizeD comdim = comval.Value;
						Edge previous;

						// ToList takes the out edges before the loop changes them by splitting
						// each one.
						foreach(Edge e1 in LinkedItemEnumerableExtensions.ToList(compound.OutEdges)) 
						{
							YDirection direction = reducedGraph.GetDirection(e1);
							int d1 = reducedGraph.GetDegree(e1);
							int rd1 = reducedGraph.GetDegree(getReversedEdge(e1));
							string targetDirectionName = reducedGraph.GetDirectionName(e1);
							// Splits the edge, or its counterpart when it is stored reversed, at
							// junction n1. n11 leaves the compound in the original direction and
							// keeps degree d1, n12 keeps the target's direction name, and the
							// reverse of n12 keeps rd1.
							Node n1 = yrouter.CreateJunction(yrouter.IsReversed(e1) ? yrouter.GetReversedEdge(e1) : e1);
							Edge n11 = e1.Source.GetEdgeTo(n1);
							Edge n12 = n1.GetEdgeTo(e1.Target);
							reducedGraph.SetDirectionName(n11, direction.ToString());
							reducedGraph.FixDirection(n11);
							reducedGraph.SetDirectionName(n12, targetDirectionName);
							reducedGraph.FixDirection(n12);
							reducedGraph.SetDegree(yrouter.GetReversedEdge(n12), rd1);
							reducedGraph.SetDegree(n11, d1);
							reducedGraph.SetDegree(n12, 2);
							reducedGraph.SetDegree(yrouter.GetReversedEdge(n11), 2);
							reducedGraph.SetCost(n11, 1.0);
							reducedGraph.SetCost(yrouter.GetReversedEdge(n11), 1.0);
							reducedGraph.SetCost(n12, 1.0);
							reducedGraph.SetCost(yrouter.GetReversedEdge(n12), 1.0);
							double length;
							if(direction.IsHorizontal())
							{
								// The arm n11 is at least half the compound's extent along its
								// direction plus one unit: a width of 100 at spacing 10 gives
								// floor(5)+1 = 6.
								length = Math.Floor(0.5 * comdim.Width / gridPointRounding) + 1;
							}
							else
							{
								length = Math.Floor(0.5 * comdim.Height / gridPointRounding) + 1;
							}
							reducedGraph.SetMinimumLength(n11, (int)length);
							reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(n11), (int)length);
							reducedGraph.SetMinimumLength(n12, 1);
							reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(n12), 1);
						}

						// A compound with one out edge gets a dummy node and a stub turned right
						// from it, which gives the connector loop below a second arm. The stub's
						// length uses half the extent across the single edge's direction.
						if(compound.OutDegree == 1)
						{
							Edge single = compound.FirstOutEdge;
							Face singleFace = yrouter.GetFace(single);
							YDirection singleDirection = reducedGraph.GetDirection(single);
							Node dummy = layoutGraph.CreateNode(default(Node), default(RectD?));
							Edge stub = layoutGraph.CreateEdge(compound, dummy, null, RelativePosition.After, null, RelativePosition.After);
							yrouter.AddEdgeToFake(stub);
							yrouter.AttachEdge(stub, dummy, singleFace);
							reducedGraph.SetDegree(stub, 2);
							reducedGraph.SetDegree(getReversedEdge(stub), 4);
							reducedGraph.SetDegree(single, 2);
							reducedGraph.SetDirection(stub, singleDirection.TurnRight());
							reducedGraph.FixDirection(stub);
							int halfWidth = (int)Math.Floor(0.5 * comdim.Width / gridPointRounding) + 1;
							int halfHeight = (int)Math.Floor(0.5 * comdim.Height / gridPointRounding) + 1;
							if(singleDirection.IsHorizontal())
							{
								reducedGraph.SetMinimumLength(stub, halfHeight);
								reducedGraph.SetMinimumLength(getReversedEdge(stub), halfHeight);
							}
							else
							{
								reducedGraph.SetMinimumLength(stub, halfWidth);
								reducedGraph.SetMinimumLength(getReversedEdge(stub), halfWidth);
							}
						}

						// Starting from the last out edge makes the connectors wrap around: each e
						// is joined from the previous arm's target to its own, and the first is
						// joined from the last.
						previous = compound.LastOutEdge;
						foreach(Edge e in LinkedItemEnumerableExtensions.ToList(compound.OutEdges))
						{
							YDirection direction = reducedGraph.GetDirection(e);
							int degree = reducedGraph.GetDegree(e);
							Node target = e.Target;
							Node previousTarget = previous.Target;
							Face face = yrouter.GetFace(e);
							Edge insertAfter = getReversedEdge(getPreviousOutEdge(getReversedEdge(previous)));
							Edge nextEdge = getNextOutEdge(getReversedEdge(e));
							int nextDegree = reducedGraph.GetDegree(nextEdge);
							int reversedPreviousDegree = reducedGraph.GetDegree(getReversedEdge(previous));
							Edge connector = layoutGraph.CreateEdge(previousTarget, target, null, RelativePosition.After, null, RelativePosition.After);
							yrouter.AddEdgeToFake(connector);
							yrouter.InsertIntoFace(face, connector, insertAfter, e);
							// The degree of e decides how the connector is split: degree 1 gives
							// two parts, 2 gives three and 3 gives four, each with a fixed
							// direction. Other degrees leave it unsplit.
							if(degree == 1)
							{
								Node junction = yrouter.CreateJunction(connector);
								Edge first = connector.Source.GetEdgeTo(junction);
								Edge second = junction.GetEdgeTo(connector.Target);
								reducedGraph.SetDirectionName(first, direction.ToString());
								reducedGraph.FixDirection(first);
								reducedGraph.SetDirectionName(second, direction.Opposite().ToString());
								reducedGraph.FixDirection(second);
								reducedGraph.SetDegree(nextEdge, 1);
								reducedGraph.SetDegree(first, 1);
								reducedGraph.SetDegree(getReversedEdge(first), 1);
								reducedGraph.SetDegree(second, 3);
								reducedGraph.SetDegree(getReversedEdge(second), 1);
								reducedGraph.SetDegree(getReversedEdge(previous), 1);
								// With one junction the parts copy the minimum lengths of the
								// previous arm and of e, and each reverse edge mirrors its forward
								// edge.
								reducedGraph.SetMinimumLength(first, reducedGraph.GetMinimumLength(previous));
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(first), reducedGraph.GetMinimumLength(first));
								reducedGraph.SetMinimumLength(second, reducedGraph.GetMinimumLength(e));
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(second), reducedGraph.GetMinimumLength(second));
							}
							else if(degree == 2)
							{
								YList<Edge> parts = yrouter.CreateJunctions(connector, 2);
								Edge first = parts.Pop();
								Edge second = parts.Pop();
								Edge third = parts.Pop();
								reducedGraph.SetDirectionName(first, direction.TurnLeft().ToString());
								reducedGraph.FixDirection(first);
								reducedGraph.SetDirectionName(second, direction.ToString());
								reducedGraph.FixDirection(second);
								reducedGraph.SetDirectionName(third, direction.Opposite().ToString());
								reducedGraph.FixDirection(third);
								reducedGraph.SetDegree(nextEdge, nextDegree - 1);
								reducedGraph.SetDegree(first, reversedPreviousDegree - 1);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(first), 1);
								reducedGraph.SetDegree(second, 3);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(second), 1);
								reducedGraph.SetDegree(third, 3);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(third), 1);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(previous), 1);
								// Sizes are in grid units plus one and swap when e is horizontal.
								// A width of 95 and height of 40 at spacing 10 give 10 and 5,
								// swapped to 5 and 10, so first and third need 5/2+1 = 3 units and
								// second needs 10.
								int width = (int)Math.Floor(comdim.Width / gridPointRounding) + 1;
								int height = (int)Math.Floor(comdim.Height / gridPointRounding) + 1;
								if(direction.IsHorizontal())
								{
									int swap = width;
									width = height;
									height = swap;
								}
								reducedGraph.SetMinimumLength(first, width / 2 + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(first), reducedGraph.GetMinimumLength(first));
								reducedGraph.SetMinimumLength(second, height);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(second), reducedGraph.GetMinimumLength(second));
								reducedGraph.SetMinimumLength(third, width / 2 + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(third), reducedGraph.GetMinimumLength(third));
							}
							else if(degree == 3)
							{
								YList<Edge> parts = yrouter.CreateJunctions(connector, 3);
								Edge first = parts.Pop();
								Edge second = parts.Pop();
								Edge third = parts.Pop();
								Edge fourth = parts.Pop();
								reducedGraph.SetDirectionName(first, direction.TurnRight().ToString());
								reducedGraph.FixDirection(first);
								reducedGraph.SetDirectionName(second, direction.TurnLeft().ToString());
								reducedGraph.FixDirection(second);
								reducedGraph.SetDirectionName(third, direction.ToString());
								reducedGraph.FixDirection(third);
								reducedGraph.SetDirection(fourth, direction.Opposite());
								reducedGraph.FixDirection(fourth);
								reducedGraph.SetDegree(nextEdge, 1);
								reducedGraph.SetDegree(first, 1);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(first), 1);
								reducedGraph.SetDegree(second, 3);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(second), 1);
								reducedGraph.SetDegree(third, 3);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(third), 1);
								reducedGraph.SetDegree(fourth, 3);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(fourth), 1);
								reducedGraph.SetDegree(yrouter.GetReversedEdge(previous), 1);
								int width = (int)Math.Floor(comdim.Width / gridPointRounding) + 1;
								int height = (int)Math.Floor(comdim.Height / gridPointRounding) + 1;
								if(direction.IsHorizontal())
								{
									int swap = width;
									width = height;
									height = swap;
								}
								// Four parts use the same swapped sizes: height/2+1, width+1,
								// height+1 and width/2+1.
								reducedGraph.SetMinimumLength(first, height / 2 + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(first), reducedGraph.GetMinimumLength(first));
								reducedGraph.SetMinimumLength(second, width + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(second), reducedGraph.GetMinimumLength(second));
								reducedGraph.SetMinimumLength(third, height + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(third), reducedGraph.GetMinimumLength(third));
								reducedGraph.SetMinimumLength(fourth, width / 2 + 1);
								reducedGraph.SetMinimumLength(yrouter.GetReversedEdge(fourth), reducedGraph.GetMinimumLength(fourth));
							}
							previous = e;
						}
					}
				}

			foreach(Edge e in reducedGraph.OriginalGraph.Edges) 
			{
				// Every edge cost is reset to 1.0 after all splits and inserts, so the new edges
				// are covered too.
				reducedGraph.SetCost(e, 1.0);
			}

			compactor = new ShapeCompactor();
			compactor.SetIterations(iterations);
			switch(mode)
			{
				case 0:
					compactor.SetCompactionStrategy(new FastCompactionStrategy());
					compactor.SetRefinementStrategy(new DefaultRefinementStrategy());
					break;
				case 1:
					compactor.SetCompactionStrategy(new BalancedCompactionStrategy());
					compactor.SetRefinementStrategy(new DefaultRefinementStrategy());
					break;
				case 2:
					compactor.SetCompactionStrategy(new QualityCompactionStrategy());
					compactor.SetRefinementStrategy(new DefaultRefinementStrategy());
					break;
			}

			// The compactor fills this map in grid units. Each position is scaled by the spacing
			// and written onto the node layout, so (3, 4) at spacing 10 becomes (30, 40), and the
			// map is disposed afterwards.
			positions = layoutGraph.CreateNodeDataMap<PointD>();
			compactor.SetGraph(reducedGraph);
			compactor.SetDeterministic(Deterministic);
			compactor.ComputeCoordinates(positions);

			int gridX = gridPointRounding;
			int gridY = gridPointRounding;
			foreach(Node n in layoutGraph.Nodes)
			{
				PointD p = positions[n];
				PointD location = new PointD(p.X * gridX, p.Y * gridY);
				positions[n] = location;
				n.Layout.SetLocation(location.X, location.Y);
			}
			layoutGraph.DisposeDataMap<PointD>(positions);
		}

		internal Edge getNextOutEdge(Edge e) 
		{
			// Cyclic successor in the source's out-edge list: past the last edge it wraps to the
			// first.
			return e.Next ?? e.Source.FirstOutEdge;
		}

		internal Edge getPreviousOutEdge(Edge e) 
		{		
			// Cyclic predecessor in the source's out-edge list: before the first edge it wraps to
			// the last.
			return e.Previous ?? e.Source.LastOutEdge;
		}

		internal Edge getReversedEdge(Edge e) 
		{		
			// Delegates to yrouter, so it only works after Route has assigned it.
			return yrouter.GetReversedEdge(e);
		}
	}
	#endregion
}

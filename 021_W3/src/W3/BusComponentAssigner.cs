using System;
using System.Collections.Generic;
using Edge = zaldaNia.Layout.Graph.Edge;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Orthogonal;

namespace W3
{
	/// <summary>
	/// Helper class that handles assigning the graph components to the computed bus objects.
	/// </summary>
	internal sealed class BusComponentAssigner : IEdgeChangeListener
	{
		// maps edges to the bundle they belong to
		private IMapper<Edge, PathSegment> edgeToBus;

		// the list of busses
		private System.Collections.Generic.List<PathSegment> buses;

		private bool hasBuses; // flag that stores if any bundle has been found

		private OrthogonalRepresentation representation; // stores the direction ids and the orders of the edges

		private PlanarizationInfo compoundEdges; // utilities to access the parts of the edges

		private StubEdgeLabelHandler labelData;

		// the relation from a bundle to its sweep line objects
		private Myk<PathSegment, System.Collections.Generic.List<BusSweeper>> sweepersByBus;

		/*
		* A dictionary for the new label locations.
		* Entries need to be added when there is no ldm for the labels, thus the dict has to be writable unfortunately.
		*/
		private readonly Myk<EQJ, PointD> labelLocations;

		private bool optimizationsAllowed;

		private IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors;

		/// <summary>
		/// Creates a new instance of this helper class.
		/// </summary>
		public BusComponentAssigner()
		{
			labelLocations = new Myk<EQJ, PointD>();
		}

        /// <summary>
        /// Returns the mapping from labels to their computed locations.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
		public IDictionary<EQJ, PointD> w2Fi()
		{
			return labelLocations;
		}

        /// <summary>
        /// Returns whether the the layout produced by this instance is allowed to apply optimizations
        /// </summary>
        /// <returns>
        /// <c>true</c> if the the layout produced by this instance is allowed to apply optimizations; <c>false</c> otherwise.
        /// </returns>
        [global::System.Runtime.CompilerServices.SpecialName]
		public bool A2FD()
		{
			return optimizationsAllowed;
		}

        /// <summary>
        /// Sets whether the layout produced by this instance is allowed to apply optimizations
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
		public void p2Fj(bool value)
		{
			optimizationsAllowed = value;
		}

        /// <summary>
        /// Returns the edge descriptors that determine the min segment length for the edges.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
		public IMapper<Edge, OrthogonalLayoutEdgeDescriptor> m2FJ()
		{
			return edgeDescriptors;
		}

        /// <summary>
        /// Sets the edge descriptors that determine the min segment length for the edges.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
		public void x2FT(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> value)
		{
			edgeDescriptors = value;
		}

		/// <summary>
		/// Determines if the edge has a source or target edge group id.
		/// </summary>
		/// <param name="e">the edge to be checked</param>
		/// <param name="e1">the source group ids</param>
		/// <param name="e2">the target group ids</param>
		/// <returns>true if the edge belongs to an edge group</returns>
		private static bool HasEdgeGroup(Edge e, IMapper<Edge, object> e1, IMapper<Edge, object> e2)
		{
			return e1 != null && e1[e] != null || e2 != null && e2[e] != null;
		}

		private static bool CrossesGroupBoundary(Edge edge, zaldaNia.Layout.Graph.LayoutGraphGrouping layoutGraphGrouping)
		{
			return layoutGraphGrouping.GetParent(edge.Source) != layoutGraphGrouping.GetParent(edge.Target);
		}

		/// <summary>
		/// Finds all bundles within the graph and constructs the corresponding bundle objects.
		/// </summary>
		/// <remarks>
		/// After this method has been executed, no further changes w.r.t. the graph must occur.
		/// If such a change occurs, this method should be executed again.
		/// </remarks>
		/// <param name="graph">the graph to be laid out via bundle edge routing</param>
		/// <seealso cref="r2pk(zaldaNia.Layout.Graph.LayoutGraph,System.Collections.Generic.ISet{zaldaNia.Layout.Graph.Edge})" />
		public void E2pt(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			r2pk(graph, null);
		}

		public void r2pk(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.ISet<Edge> consideredEdgesSet)
		{
			// A second call without clearing cached data does not rebuild the bundles. It only
			// removes the edges that were extracted earlier, because they may have been reinserted
			// since the last call.
			if (edgeToBus != null)
			{
				// this method has been called twice without calling clearcacheddata - just remove
				// the edges that are cached from the graph again as we don't know if they have been removed
				foreach (Edge tmpEdge in u2FU())
				{
					graph.Remove(tmpEdge);
				}
				return;
			}
			// A non-null edgeToBus marks that bundles were built. The early return above and e2pp
			// both depend on that.
			edgeToBus = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Edge, PathSegment>();

			buses = new System.Collections.Generic.List<PathSegment>();
			YList<Edge> tmpEdges;
			IMapper<zaldaNia.Layout.Graph.Node, YList<Edge>> nodeLayoutInfos = graph.CreateNodeDataMap<YList<Edge>>();

			// work on data maps - this is way better than dynamic data because the layouter does a bunch of lookups
			IMapper<Edge, object> sourceGroupMap = graph.Context.GetItemData<object>(zaldaNia.Layout.LayoutKeys.SourceEdgeGroupIdDataKey);
			IMapper<Edge, object> targetGroupMap = graph.Context.GetItemData<object>(zaldaNia.Layout.LayoutKeys.TargetEdgeGroupIdDataKey);
			zaldaNia.Layout.Graph.LayoutGraphGrouping layoutGraphGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);

			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> oppositeNodesWithParallelEdges = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>();
				// determine all parallel edges between the current node
				// and any other node
				foreach (Edge currentEdge in node.Edges)
				{
					if (consideredEdgesSet == null || consideredEdgesSet.Contains(currentEdge))
					{
						// Self-loops, edges that carry a source or target edge group id, and edges
						// whose ends have different group parents are never bundled. They stay in
						// the graph and are routed on their own.
						if (!currentEdge.SelfLoop && !HasEdgeGroup(currentEdge, sourceGroupMap, targetGroupMap) && !CrossesGroupBoundary(currentEdge, layoutGraphGrouping))
						{
							zaldaNia.Layout.Graph.Node oppositeNode = currentEdge.Opposite(node);
							// A null entry means this is the first qualifying edge from the
							// current node to oppositeNode. The node is recorded once, so the loop
							// below visits each opposite node only once.
							if (nodeLayoutInfos[oppositeNode] == null)
							{
								// new parallel edge found
								nodeLayoutInfos[oppositeNode] = new YList<Edge>(currentEdge);
								oppositeNodesWithParallelEdges.Add(oppositeNode);
							}
							else
							{
								// other parallel edge found
								nodeLayoutInfos[oppositeNode].Add(currentEdge);
							}
						}
					}
				}

				// create bundle objects and remove components from graph
				foreach (zaldaNia.Layout.Graph.Node tmpNode in oppositeNodesWithParallelEdges)
				{
					tmpEdges = nodeLayoutInfos[tmpNode];
					// A single edge to an opposite node is not a bundle and stays in the graph.
					// Every list entry is reset to null below, so the map is clean before the next
					// node is scanned.
					if (tmpEdges != null && tmpEdges.Count > 1)
					{
						hasBuses = true;
						// a bundle is made up of multiple edges and is treated differently from a single edge
						// choose the edge for layout that is supposed to be the representative (master) edge in the bundle
						Edge masterEdge = ChooseMasterEdge(graph, tmpEdges);
						PathSegment bus = new PathSegment(masterEdge.Source, masterEdge.Target, masterEdge, tmpEdges);
						buses.Add(bus);
						// the master edge has a hook back to its bundle object
						edgeToBus[masterEdge] = bus;

						// remove all other edges for this bundle from the graph since we only 
						// layout one of them and assign its bends to all others
						RemoveBusEdges(graph, bus);
					}
					// Clearing the entry lets the next scanned node start with no leftover lists
					// for its neighbours.
					nodeLayoutInfos[tmpNode] = null; // help garbage collector
				}
			}
			graph.DisposeDataMap(nodeLayoutInfos);
		}

		public void A2ph(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Without bundles, buses may still be null from r2pk never having run, so this early
			// return also guards the loop below.
			if (!hasBuses)
			{
				return;
			}

			// iterate of all previously extracted bundles and assign the calculated
			// bends to the edges in the bundle
			foreach (PathSegment bus in buses)
			{
				// skip edge bundles that are disconnected - they weren't treated by the algorithm during layout
				if (!bus.IsReversed())
				{
					int numberOfEdgesInBundle = bus.GetEdgeCount();
					Edge masterEdge = bus.GetEdges().First; // master edge of the bundle

					YList<Edge> copyOfOtherEdgesInBundle = bus.GetSubPath(); // get all other edges in the bundle (without the master edge)
					// The master is placed first so it takes the first offset. The Pop at the end
					// of this block removes it again.
					copyOfOtherEdgesInBundle.AddFirst(masterEdge);
					int masterEdgeBendCount = masterEdge.Bends.Count;

					// With zero bends the master is a straight segment. Every bundle edge becomes
					// a parallel straight copy, offset across the bundle's width.
					if (masterEdgeBendCount == 0) // no bends on master edge, so it must be a straight edge
					{
						var masterEdgeSourcePortLocation = masterEdge.SourcePortLocation;
						var masterEdgeTargetPortLocation = masterEdge.TargetPortLocation;
						if (masterEdgeSourcePortLocation.Y == masterEdgeTargetPortLocation.Y)
						{
							// horizontal edge
							var seperatorYStart = masterEdgeSourcePortLocation.Y + Math.Max(bus.d2py(), bus.Q2p3());
							var distanceBetweenBends = (masterEdgeSourcePortLocation.Y + Math.Min(bus.B2pm(), bus.c2pl()) - seperatorYStart) /
							                           (numberOfEdgesInBundle);
							var y = seperatorYStart;
							foreach (Edge e in copyOfOtherEdgesInBundle)
							{
								// Extracted edges are put back into the graph before they receive
								// geometry.
								if (!graph.Contains(e))
								{
									graph.Reinsert(e);
								}

								// nXXc is called before the port locations are set, so the ports
								// assigned below are not changed by it.
								e.ClearBends();

								// An edge running the opposite way takes the master's X ends
								// swapped, so all copies cover the same horizontal span.
								if (e.Source == masterEdge.Source)
								{
									e.SourcePortLocation = new PointD(masterEdgeSourcePortLocation.X, y);
									e.TargetPortLocation = new PointD(masterEdgeTargetPortLocation.X, y);
								}
								else
								{
									e.SourcePortLocation = new PointD(masterEdgeTargetPortLocation.X, y);
									e.TargetPortLocation = new PointD(masterEdgeSourcePortLocation.X, y);
								}
								y += distanceBetweenBends;
							}
						}
						else
						{
							// vertical edge
							var separatorXStart = masterEdgeSourcePortLocation.X + Math.Max(bus.d2py(), bus.Q2p3());
							var distanceBetweenBends = (masterEdgeSourcePortLocation.X + Math.Min(bus.B2pm(), bus.c2pl()) - separatorXStart) /
							                           (numberOfEdgesInBundle);
							var x = separatorXStart;
							foreach (Edge e in copyOfOtherEdgesInBundle)
							{
								if (!graph.Contains(e))
								{
									graph.Reinsert(e);
								}

								e.ClearBends();
								
								if (e.Source == masterEdge.Source)
								{
									e.SourcePortLocation = new PointD(x, masterEdgeSourcePortLocation.Y);
									e.TargetPortLocation = new PointD(x, masterEdgeTargetPortLocation.Y);
								}
								else
								{
									e.SourcePortLocation = new PointD(x, masterEdgeTargetPortLocation.Y);
									e.TargetPortLocation = new PointD(x, masterEdgeSourcePortLocation.Y);	
								}
								x += distanceBetweenBends;
							}
						}
					}
					else if (masterEdgeBendCount == 1) // master edge has one bend
					{
						// strategy: place the connector lines of the L-shape of the master edge next to each other
						// using the spacing of the bundle
						LineSegment seg1 = new LineSegment(masterEdge.SourcePortLocation, masterEdge.Bends.First.Location);
						LineSegment seg2 = new LineSegment(masterEdge.Bends.First.Location, masterEdge.TargetPortLocation);
						// the vertical segment of the L-shape
						LineSegment line1 = seg1.IsVertical(1e-08) ? seg1 : seg2;
						// the horizontal segment of the L-shape
						LineSegment line2 = seg1.IsHorizontal(1e-08) ? seg1 : seg2;
						// firstVertical tells which end holds the vertical leg. The vertical leg's
						// node supplies the X spacing, and the other node supplies the Y spacing.
						bool firstVertical = seg1.IsVertical(1e-08);

						PointD nodeCenter = firstVertical ? masterEdge.Target.Layout.Center : masterEdge.Source.Layout.Center;

						// The Y spacing is measured from the center of the node at the horizontal
						// end. Which offsets are used depends on which end is vertical.
						double seperatorY2Start = nodeCenter.Y + (firstVertical ? bus.Q2p3() : bus.d2py()); // computes the starting y coordinate for the bundle connectors with the default spacing

						// compute offset for distance between horizontal bundle lines
						double distanceBetweenCurves =
							(nodeCenter.Y + (firstVertical ? bus.c2pl() : bus.B2pm()) - seperatorY2Start) /
							(numberOfEdgesInBundle);
						PointD nodeCenter2 = firstVertical ? masterEdge.Source.Layout.Center : masterEdge.Target.Layout.Center;

						double seperatorX2Start = nodeCenter2.X + (firstVertical ? bus.d2py() : bus.Q2p3());
						// computes the starting x coordinate for the vertical legs with the default spacing
						double distanceBetweenVerticalSegments =
							(nodeCenter2.X + (firstVertical ? bus.B2pm() : bus.c2pl()) - seperatorX2Start) / (numberOfEdgesInBundle);

						zaldaNia.Layout.Graph.Node verticalNode = firstVertical ? masterEdge.Source : masterEdge.Target;
						double startYCoordinateVertical = firstVertical ? masterEdge.SourcePortLocation.Y : masterEdge.TargetPortLocation.Y;
						double startXCoordinateVertical = firstVertical ? masterEdge.TargetPortLocation.X : masterEdge.SourcePortLocation.X;
						// wayDown flips the order of the X positions and deltaXPositiv flips the
						// order of the Y positions. Together they keep the nested L-shapes from
						// crossing. For example, with 3 edges going down, edge 0 takes the
						// outermost X, at start plus 2 * spacing.
						bool wayDown = line1.DeltaY > 0; // will be false for upward-routing.
						bool deltaXPositiv = line2.DeltaX > 0;

						// compute actual bends from the coordinates for each edge in the bundle
						int edgesInBundle = copyOfOtherEdgesInBundle.Count;
						int count = 0;
						foreach (Edge currentEdge in copyOfOtherEdgesInBundle)
						{
							if (!graph.Contains(currentEdge))
							{
								graph.Reinsert(currentEdge);
							}

							YList<PointD> bends = new YList<PointD>();
							// Indices run over the full list including the master, so count 0 is
							// always the master.
							double xCoordinate = seperatorX2Start + (wayDown ? (edgesInBundle - count - 1) * distanceBetweenVerticalSegments : count * distanceBetweenVerticalSegments);
							double yCoordinate = seperatorY2Start + (deltaXPositiv ? count * distanceBetweenCurves : (edgesInBundle - count - 1) * distanceBetweenCurves);
							bends.Add(new PointD(xCoordinate, startYCoordinateVertical));
							bends.Add(new PointD(xCoordinate, yCoordinate));
							bends.Add(new PointD(startXCoordinateVertical, yCoordinate));
							// Bends are built from verticalNode outward and are reversed for edges
							// that start at the other node.
							if (currentEdge.Source != verticalNode)
							{
								bends.Reverse();
							}
							GraphPathHelpers.SetPath(currentEdge, bends);

							count++;
						}
					}
					// This removes the master that was added at the front. The list then holds
					// only the non-master edges again.
					copyOfOtherEdgesInBundle.Pop();
				}
			}
		}


		/// <summary>
		/// For the edge that makes up a bundle, returns its number of connector curves, 
		/// for all other edges, 0 is returned.
		/// </summary>
		/// <param name="edge">the edge whose number of bends is queried</param>
		/// <returns>the number of connector curves of the bundle of the edge</returns>
		public int D2pV(Edge edge)
		{
			PathSegment edgeBus = e2pp(edge);
			if (edgeBus != null)
			{
				return edgeBus.GetEdgeCount(); // number of connector curves
			}
			return 0;
		}

		/// <summary>
		/// Returns the bundle the given edge is within or null.
		/// </summary>
		/// <param name="e">the edge whose bundle should be checked</param>
		/// <returns>the bundle the edge is part of or null</returns>
		public PathSegment e2pp(Edge e)
		{
			// The map is only read when bundles exist. Any edge without a mapping yields null.
			if (hasBuses && edgeToBus != null)
			{
				return edgeToBus[e];
			}
			return null;
		}

		/// <summary>
		/// Returns all edges that have been extracted from the graph by this edge grouping helper
		/// </summary>
		/// <returns> all edges that have been extracted </returns>
		[global::System.Runtime.CompilerServices.SpecialName]
		public YList<Edge> u2FU()
		{
			// A fresh list is always returned, empty when there are no bundles, so callers can
			// iterate it without a null check.
			var result = new YList<zaldaNia.Layout.Graph.Edge>();
			if (hasBuses)
			{
				foreach (PathSegment connectorBus in buses)
				{
					result.AddAll(connectorBus.GetSubPath());
				}
			}
			return result;
		}

		/// <summary>
		/// Reinserts all extracted edges into the given graph.
		/// </summary>
		/// <param name="graph">the graph to reinsert the edges into</param>
		public void K2pF(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Reinsert is called for every extracted edge without checking membership. This relies
			// on the edges being out of the graph at that point.
			if (hasBuses)
			{
				var cachedEdges = u2FU();
				foreach (Edge edge in cachedEdges)
				{
					graph.Reinsert(edge);
				}
			}
		}

		/// <summary>
		/// Chooses a representative edge (the masteredge) for the bundle given by the list of edges.
		/// For parallel busses the chosen representative (master) edge is not important, but bundle may be considered
		/// to be a local bus. In this special case the orientation of the bus is determined by the master edge, thus it
		/// has to be located on an edge that has its targetport on the local bus node.
		/// </summary>
		/// <param name="graph">the graph that contains the edges</param>
		/// <param name="edges">the edges to choose from</param>
		/// <returns>the master edge of the bundle</returns>
		private Edge ChooseMasterEdge(zaldaNia.Layout.Graph.LayoutGraph graph, YList<Edge> edges)
		{
			// When no label map is registered, both partitions stay empty and the reordering below
			// is skipped.
			IMapper<Edge, EQJ[]> labelModelMap = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			YList<Edge> edgesWithLabels = new YList<Edge>();
			YList<Edge> edgesWithoutLabels = new YList<Edge>();
			if (labelModelMap != null)
			{
				foreach (Edge edge in edges)
				{
					var labels = labelModelMap[edge];
					// A null label array counts as no labels.
					if ((labels != null ? labels.Length : 0) > 0)
					{
						edgesWithLabels.Add(edge);
					}
					else
					{
						edgesWithoutLabels.Add(edge);
					}
				}
			}
			// Labelled edges are pushed alternately to the front and the back, with unlabelled
			// ones in the middle. For example, a, b plus labelled L1, L2, L3 become L3, L1, a, b,
			// L2.
			if (edgesWithLabels.Count > 0 && edgesWithoutLabels.Count > 0)
			{
				//there are edges with labels and edges without labels in the bundle
				//place the labeled edges alternately at both ends of the list
				edges.Clear();
				foreach (var edge in edgesWithoutLabels)
				{
					edges.Add(edge);
				}
				bool first = true;
				foreach (var edge in edgesWithLabels)
				{
					if (first)
					{
						edges.AddFirst(edge);
					}
					else
					{
						edges.AddLast(edge);
					}
					first = !first;
				}
			}
			// The local-bus preference applies only when optimizations are allowed. Otherwise the
			// choice falls through to the rule at the end.
			if (A2FD())
			{
				var firstEdgesOnLocalBuses = graph.Context.GetItemData<bool>(LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey);
				if (firstEdgesOnLocalBuses != null)
				{
					ListCell<Edge> candidate = null;
					// The loop keeps the last flagged edge but stops early at the first flagged
					// edge that has labels. That gives a labelled flagged edge priority.
					for (ListCell<Edge> cell = edges.FirstCell; cell != null; cell = cell.Next)
					{
						Edge edge = cell.Info;
						if (firstEdgesOnLocalBuses[edge])
						{
							candidate = cell;
							if (labelModelMap != null)
							{
								EQJ[] labels = labelModelMap[edge];
								if (labels != null && labels.Length > 0)
								{
									break; //this is a good candidate, as it has a label
								}
							}
						}
					}
					if (candidate != null)
					{
						Edge result = candidate.Info;
						// The chosen cell is removed from the list, so edges keeps only the
						// non-master edges.
						edges.RemoveCell(candidate);
						return result;
					}
				}
			}
			// With more than one labelled edge the last entry is taken, which after the reordering
			// is a labelled edge. Otherwise the first entry is taken. Both Pop calls remove the
			// master from edges.
			return edgesWithLabels.Count > 1 ? edges.PopLast() : edges.Pop();
		}

		/// <summary>
		/// This method removes all edges the given bundle consists of from the given graph.
		/// This needs to be called since edges are assigned new bends to from one edge to
		/// all others and they shouldn't be layed out more than once.
		/// </summary>
		/// <param name="graph">the graph to remove the bundle's edges from</param>
		/// <param name="bus">the bundle object the edges of which should be removed</param>
		private static void RemoveBusEdges( zaldaNia.Layout.Graph.LayoutGraph graph,  PathSegment bus)
		{
		    foreach (Edge currentEdge in bus.GetSubPath())
		    {
			    graph.Remove(currentEdge);
		    }
		}

		/// <param name="edges">the ordered edges of the bundle</param>
		/// <param name="representation">the direction ids of the edges</param>
		private int CountDirectionChanges( YList<Edge> edges,  OrthogonalRepresentation representation)
		{

			// The count is the number of bends along the chain. It adds the turns inside each
			// edge's direction string and one more wherever consecutive edges join at a turn. For
			// example, two edges with two-letter ids whose last and first letters match give 2.
			OrthogonalDirection lastDirection = null;
			int length = 0;
			foreach (Edge edge in edges)
			{
				   string str = representation.GetShape(edge);
				   // Each id string is read from its first character, so every edge must have a
				   // non-empty direction string.
				   OrthogonalDirection direction = OrthogonalDirection.FromCharacter(str[0]);
				if (lastDirection != null && !lastDirection.IsSameAs(direction))
				{
					// a turn in the path
					length++;
				}
				// A string of n direction letters contributes n - 1 internal turns.
				length += str.Length - 1;
				lastDirection = OrthogonalDirection.FromCharacter(str[str.Length - 1]);
			}
			return length;
		}

		/// <summary>
		/// If a port of a bundle is a local bus then a change of the order of the edges can affect
		/// the routing, i.e. a crossing can be reduced or a vertex can be avoided. This method iterates over
		/// all bundles and the local buses attached to it and checks if a change in order has occured. If
		/// such a change is detected all orders are rearranged, and consequently the local buses are
		/// rearranged as well
		/// </summary>
		public void A2ps(zaldaNia.Layout.Graph.LayoutGraph graph,  OrthogonalRepresentation representation,  PlanarizationInfo compoundEdges,  StubEdgeLabelHandler labelData,  bool stampPortOrder)
		{
			if (!hasBuses) //If no buses are present nothing needs to be done
			{
				return;
			}

			this.representation = representation;
			this.compoundEdges = compoundEdges;
			// labelData is stored only when it holds entries. Otherwise the field keeps its
			// earlier value, and HasMovedLabels and the label code depend on that.
			if (labelData != null && labelData.Y2VO != null && labelData.Y2VO.Count > 0)
			{
				this.labelData = labelData;
			}

			foreach (PathSegment bus in buses)
			{
				// collect components in ordered list beginning at the master edge
				YList<Edge> orderedEdges = CollectOrderedEdges(bus);

				// The value is stored on the bus whether or not a rearrangement follows.
				int edgesWithChangedPortOrder = CountDirectionChanges(orderedEdges, representation);
				bus.T2Vp(edgesWithChangedPortOrder);

				// A bus is rearranged when its chain bends more than once, when port order
				// stamping is requested, or when any of its edges carries labels.
				if (edgesWithChangedPortOrder > 1 || stampPortOrder || HasMovedLabels(orderedEdges, bus.GetSubPath()))
				{
					bus.SetReversed(true);

					// If any chain edge ends at a local bus node, the local-bus path is taken for
					// the whole bundle.
					if (TargetsLocalBusNode(orderedEdges, representation))
					{
						RearrangeLocalBuses(orderedEdges, bus);
					}
					else
					{
						RearrangeBus(graph, orderedEdges, bus);
					}
				}
			}

			// The faces are recalculated once, after every bus has been processed.
			representation.InitFaces();
		}

		/// <summary>
		/// Determines if the edge list contains a local bus node as the target node of any edge.
		/// </summary>
		/// <param name="edges">the list of edges to check</param>
		/// <param name="representation">the representation that knows the local bus nodes</param>
		/// <returns>true if any of the edges targets a local bus node</returns>
		private static bool TargetsLocalBusNode(YList<Edge> edges,  OrthogonalRepresentation representation)
		{
			foreach (Edge edge in edges)
			{
				if (representation.IsOriginal(edge.Target))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the master edge in the given list of edges.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">no master edge was found</exception>
		/// <param name="edges">the edges to search through</param>
		/// <param name="node">the node to assume as the start</param>
		/// <returns>the master edge for this node or an exception</returns>
		private static Edge FindMasterEdge(YList<Edge> edges, zaldaNia.Layout.Graph.Node node)
		{
			foreach (var edge in edges)
			{
				// Only an edge still in a graph that starts at the given node qualifies. If there
				// is none, an exception is thrown instead of returning null.
				if (edge.Graph != null && edge.Source == node)
				{
					return edge;
				}
			}
			throw new InvalidOperationException("No master edge found.");
		}

		/// <summary>
		/// Creates a list of all edges within the given bus. The edges are ordered.
		/// </summary>
		/// <param name="bus">the bus to construct the list of edges for</param>
		/// <returns>a list of edges that contains all edges but starts at mastereedge</returns>
		private YList<Edge> CollectOrderedEdges(PathSegment bus)
		{
			Edge mainEdge = FindMasterEdge(bus.GetEdges(), bus.GetSource());
			YList<Edge> orderedEdges = new YList<Edge>();
			System.Collections.Generic.HashSet<Edge> set = new System.Collections.Generic.HashSet<Edge>();
			orderedEdges.Add(mainEdge);
			set.Add(mainEdge);
			zaldaNia.Layout.Graph.Node nextNode = mainEdge.Target;
			// The walk follows outgoing edges of the same bus from GetSource until it reaches GetTarget.
			// Those edges must form a chain that reaches GetTarget for this loop to end.
			while (nextNode != bus.GetTarget())
			{
				foreach (var edge in nextNode.OutEdges)
				{
					// The set keeps an edge already taken from being taken again when a node has
					// several bus edges.
					if (e2pp(edge) == bus && !set.Contains(edge))
					{
						nextNode = edge.Target;
						orderedEdges.Add(edge);
						set.Add(edge);
						break;
					}
				}
			}
			return orderedEdges;
		}

		private YList<zaldaNia.Layout.Graph.Node> FindSwapNodes(YList<Edge> edges)
		{
			System.Collections.Generic.HashSet<Edge> h = new System.Collections.Generic.HashSet<Edge>();
			YList<Edge> edgesToBeRemoved = new YList<Edge>();

			foreach (var edge in edges)
			{
				// The last chain edge is excluded, as in RearrangeLocalBuses.
				if (this.representation.IsOriginal(edge.Target) && edge != edges.Last)
				{
					Edge t = this.representation.GetReverseEdge(edge);
					Edge edge1 = this.compoundEdges.GetCyclicNextOutEdge(t);
					Edge edge2 = this.compoundEdges.GetReverse(edge1);

					// HashSet.Add returns false for a repeat, so a compound part seen twice marks
					// a local bus that must have its ports swapped.
					if (!h.Add(edge1) || !h.Add(edge2))
					{
						// The part chosen for swapping depends on IsInsertedEdge of the first part.
						edgesToBeRemoved.Add(this.representation.IsInsertedEdge(edge1) ? edge2 : edge1);
					}
				}
			}

			YList<zaldaNia.Layout.Graph.Node> nodes = new YList<zaldaNia.Layout.Graph.Node>();

			foreach (var edge in edgesToBeRemoved)
			{
				Edge masterLocalBusEdge = GetFirstSplitEdge(edge, this.representation);
				// The first orthogonal edge of the local bus's first split part ends at the node
				// whose ports get swapped.
				YList<Edge> orthogonalEdges = this.representation.SplitSimpleEdge(masterLocalBusEdge, 1);
				nodes.Add(orthogonalEdges.First.Target);
			}

			return nodes;
		}

		/// <summary>
		/// returns the first edge that this edge has been divided into (the master edge of the local bus)
		/// </summary>
		/// <param name="edge">the local bus edge</param>
		/// <param name="representation">the representation that knows the divided edges</param>
		/// <returns>the first part of the edge or the edge itself</returns>
		private static Edge GetFirstSplitEdge(Edge edge, OrthogonalRepresentation representation)
		{
			YList<Edge> edges = representation.SplitAtBends(edge);
			if (edges != null)
			{
				return edges.First;
			}
			return edge;
		}

		/// <summary>
		/// Changes the order in which the edges ending in the nodes are routed. Currently this is done by swapping ports at the end of the edges.
		/// </summary>
		/// <param name="nodes">the nodes whose assigned edge order has to change</param>
		private void SwapPorts(YList<zaldaNia.Layout.Graph.Node> nodes)
		{
			PlanarizationInfo adjacentEdgeDetection = (PlanarizationInfo) this.representation.GetPlanarInformation();

			foreach (var node in nodes)
			{
				// The in and out edges exchange direction ids and orders with the edge found on
				// the adjacent node. The pairing depends on which of them shares the in edge's
				// target.
				Edge inEdge = node.FirstOutEdge;
				string inEdgeIDs = this.representation.GetShape(inEdge);
				int inEdgeOrder = this.representation.GetAngle(this.representation.GetReverseEdge(inEdge));

				Edge outEdge = node.LastOutEdge;
				string outEdgeIDs = this.representation.GetShape(outEdge);
				int outEdgeOrder = this.representation.GetAngle(this.representation.GetReverseEdge(outEdge));

				Edge edgeInAnotherNode = adjacentEdgeDetection.RemoveCrossing(node);
				Edge realEdge = this.representation.GetReverseEdge(edgeInAnotherNode);

				if (edgeInAnotherNode.Target == inEdge.Target)
				{
					this.representation.SetShape(edgeInAnotherNode, inEdgeIDs);
					this.representation.SetAngle(edgeInAnotherNode, outEdgeOrder);
					this.representation.SetShape(realEdge, outEdgeIDs);
					this.representation.SetAngle(realEdge, inEdgeOrder);
				}
				else
				{
					this.representation.SetShape(edgeInAnotherNode, outEdgeIDs);
					this.representation.SetAngle(edgeInAnotherNode, inEdgeOrder);
					this.representation.SetShape(realEdge, inEdgeIDs);
					this.representation.SetAngle(realEdge, outEdgeOrder);
				}
			}
		}

		/// <param name="edges">the ordered edges of the bundle</param>
		/// <param name="bus">the bundle to rearrange</param>
		private void RearrangeLocalBuses(YList<Edge> edges, PathSegment bus)
		{
			YList<zaldaNia.Layout.Graph.Node> vipNodes = FindSwapNodes(edges);

			System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> localBusEdgeTargetsSet = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>();
			YList<Edge> localBusEdgeTargets = new YList<Edge>();
			// The arrays have one slot per chain edge except the last. pos still advances for
			// edges that are skipped, so the slots line up with chain positions.
			string[] orderIds = new string[edges.Count - 1];
			int[] orderIdsOrderingS = new int[edges.Count - 1];

			int pos = 0;

			foreach (var edge in edges)
			{
				if (this.representation.IsOriginal(edge.Target) && edge != edges.Last)
				{
					Edge localBusEdge = this.representation.GetReverseEdge(edge);
					Edge realLocalBusEdge = this.compoundEdges.GetCyclicNextOutEdge(localBusEdge);
					localBusEdgeTargets.Add(this.compoundEdges.GetReverse(realLocalBusEdge));
					orderIds[pos] = this.representation.GetShape(realLocalBusEdge);
					orderIdsOrderingS[pos] = this.representation.GetAngle(this.representation.GetReverseEdge(realLocalBusEdge));
					localBusEdgeTargetsSet.Add(edge.Target);
				}

				pos++;
			}

			bool reversed = false;

			// The swapper works on compound edges, and each outer bus edge is passed to MarkOriginal
			// before it is handed over.
			LocalBusEdgeMerger edgeSwapper = new LocalBusEdgeMerger(this.compoundEdges);

			int count = 0;

			YList<Edge> outerBusEdges = bus.GetSubPath();
			// The middle index rounds down. For example, 5 other edges give 2 and 4 give 1.
			int middleOfBus = (outerBusEdges.Count - 1) / 2;

			YList<Edge> lastLocalBusEdgeTargets = null;

			foreach (Edge outerBusEdge in outerBusEdges)
			{
				this.compoundEdges.MarkOriginal(outerBusEdge);

				// Outer edges that start away from GetSource are walked backwards. The target list is
				// reversed whenever that direction flips between consecutive outer edges.
				bool shouldBeReversed = outerBusEdge.Source != bus.GetSource();
				bool different = shouldBeReversed != reversed;
				if (different)
				{
					localBusEdgeTargets.Reverse();
					reversed = shouldBeReversed;
				}

				Edge oldFirst, oldLast;

				if (shouldBeReversed)
				{
					// The first outer edge uses the chain's own end edges as bounds. Later ones
					// use the targets recorded for the previous outer edge.
					oldFirst = lastLocalBusEdgeTargets == null ? edges.Last : lastLocalBusEdgeTargets.Last;
					Edge oldFirstLBusEdge = lastLocalBusEdgeTargets == null ? edges.First : lastLocalBusEdgeTargets.First;
					oldLast = this.compoundEdges.GetReverse(this.compoundEdges.GetCyclicPreviousOutEdge(oldFirstLBusEdge));
				}
				else
				{
					Edge oldLastLBusEdge = lastLocalBusEdgeTargets == null ? edges.First : lastLocalBusEdgeTargets.First;
					oldFirst = this.compoundEdges.GetReverse(this.compoundEdges.GetCyclicPreviousOutEdge(oldLastLBusEdge));
					oldLast = lastLocalBusEdgeTargets == null ? edges.Last : lastLocalBusEdgeTargets.Last;
				}

				YList<Edge> orthogonalLocalBusEdges =
					edgeSwapper.P2eQ(localBusEdgeTargets, oldFirst, oldLast, outerBusEdge);

				System.Collections.Generic.HashSet<Edge> currentLocalBusEdges = new System.Collections.Generic.HashSet<Edge>();
				foreach (var edge in orthogonalLocalBusEdges)
				{
					currentLocalBusEdges.Add(edge);
					currentLocalBusEdges.Add(this.representation.GetReverseEdge(edge));
				}

				localBusEdgeTargets = new YList<Edge>();

				pos = shouldBeReversed ? orderIds.Length - 1 : 0;

				// The cursor walks the chain forwards or backwards, in step with pos, so orderIds
				// and the chain edges stay aligned.
				zaldaNia.Utils.ICursor<Edge> it = edges.GetCursor();
				if (shouldBeReversed)
				{
					it.ToLast();
				}

				// swap ids and order of all edges in between
				foreach (Edge first in orthogonalLocalBusEdges)
				{
					Edge current = shouldBeReversed ? this.representation.GetReverseEdge(it.Current) : it.Current;
					string ids = this.representation.GetShape(current);

					Edge last = current;
					// Edges that pass through IsBend nodes are merged. Their direction ids are
					// appended and the cursor and pos move past them.
					while (this.representation.IsBend(last.Target))
					{
						if (shouldBeReversed)
						{
							it.Previous();
							pos--;
						}
						else
						{
							it.Next();
							pos++;
						}
						last = shouldBeReversed ? this.representation.GetReverseEdge(it.Current) : it.Current;
						ids += this.representation.GetShape(last);
					}

					// Only targets that are local bus nodes are recorded, so their out edges are
					// redistributed below.
					zaldaNia.Layout.Graph.Node target = this.representation.IsOriginal(first.Target) ? first.Target : null;
					if (target != null)
					{
						localBusEdgeTargetsSet.Add(target);
					}

					bool isFirst = first == orthogonalLocalBusEdges.First;
					bool isLast = first == orthogonalLocalBusEdges.Last;

					// A single-direction id at either end of the run is turned into a detour by
					// AssignEndOrientations instead of being copied.
					if (ids.Length == 1 && (isFirst || isLast))
					{
						bool wasLastLocalBus = shouldBeReversed ? isLast : isFirst;

						this.AssignEndOrientations(first, current, count, outerBusEdges.Count, middleOfBus, wasLastLocalBus);

						// The outer edge at the middle index is registered with the bus through
						// AddSubPathEdge.
						if (count == middleOfBus)
						{
							bus.AddSubPathEdge(outerBusEdge);
						}

						if (wasLastLocalBus)
						{
							bus.EnableUseLastSegment();
						}
						else
						{
							bus.EnableAdjustAfterFirstLayout();
						}
					}
					else
					{
						this.representation.SetShape(first, ids);
					}

					this.representation.UpdateReverseShape(first);

					// The end that begins the run takes order 0. On the last outer edge it first
					// inherits the order of the run's matching edge, which is then set to 0.
					if (isFirst && !shouldBeReversed || isLast & shouldBeReversed)
					{
						Edge temp = shouldBeReversed ? this.representation.GetReverseEdge(first) : first;

						if (outerBusEdge == outerBusEdges.Last)
						{
							Edge temp2 = shouldBeReversed ? this.representation.GetReverseEdge(last) : current;
							this.representation.SetAngle(temp, this.representation.GetAngle(temp2));
							this.representation.SetAngle(temp2, 0);
						}
						else
						{
							this.representation.SetAngle(temp, 0);
						}
					}
					else if (isLast && !shouldBeReversed || isFirst & shouldBeReversed)
					{
						if (shouldBeReversed)
						{
							this.representation.SetAngle(first, 0);
						}
						else
						{
							this.representation.SetAngle(this.representation.GetReverseEdge(first), 0);
						}
					}

					if (target != null)
					{
						string targetIds = orderIds[pos];
						// Out edges of a local bus target that lead to another recorded local bus
						// target get the opposite of the stored first direction and order 1. The
						// others take the stored ids and order and become targets for the next
						// outer edge.
						foreach (var edgeInTarget in target.OutEdges)
						{
							if (!currentLocalBusEdges.Contains(edgeInTarget))
							{
								if (localBusEdgeTargetsSet.Contains(edgeInTarget.Target))
								{
									this.representation.SetShape(edgeInTarget, OrthogonalDirection.FromCharacter(targetIds[0]).Opposite().ToString());
									this.representation.SetAngle(this.representation.GetReverseEdge(edgeInTarget), 1);
								}
								else
								{
									localBusEdgeTargets.Add(edgeInTarget);
									this.representation.SetShape(edgeInTarget, targetIds);
									this.representation.SetAngle(this.representation.GetReverseEdge(edgeInTarget), orderIdsOrderingS[pos]);
								}

								this.representation.UpdateReverseShape(edgeInTarget);
							}
							// Every out edge of the target ends with order 1, including the
							// current local bus edges.
							this.representation.SetAngle(edgeInTarget, 1);
						}
					}
					if (shouldBeReversed)
					{
						it.Previous();
						pos--;
					}
					else
					{
						it.Next();
						pos++;
					}
				}

				this.compoundEdges.NormalizeFaces();
				// Targets are saved only when another outer edge follows. When reversed they are
				// mapped through GetReverse and collected from the back, so they read in forward order.
				if (count < outerBusEdges.Count - 1)
				{
					if (shouldBeReversed)
					{
						lastLocalBusEdgeTargets = new YList<zaldaNia.Layout.Graph.Edge>();
						//reorganize ids
						for (ListCell<Edge> cell = orthogonalLocalBusEdges.LastCell; cell != null; cell = cell.Previous)
						{
							Edge otherE = this.compoundEdges.GetReverse(cell.Info);
							lastLocalBusEdgeTargets.Add(otherE);
						}
					}
					else
					{
						lastLocalBusEdgeTargets = orthogonalLocalBusEdges;
					}
				}
				count++;
			}

			// Port swapping runs after all outer edges have been processed, on the nodes found
			// before any ids changed.
			SwapPorts(vipNodes);
		}

		private void AssignEndOrientations(Edge firstEdge, Edge lastEdge, int index, int count, int middle, bool wasLastLocalBus)
		{
			OrthogonalDirection orientation = this.representation.GetFirstDirection(lastEdge);
			string[] newNumbers = this.ComputeEndOrientations(orientation, wasLastLocalBus);

			// The middle edge keeps the original orientation. Edges before it take the first
			// detour and edges after it take the second.
			if (index == middle)
			{
				this.representation.SetShapeDirection(firstEdge, orientation);
			}
			else if (index < middle)
			{
				this.representation.SetShape(firstEdge, newNumbers[0]);
			}
			else
			{
				this.representation.SetShape(firstEdge, newNumbers[1]);
			}

			// The last outer edge also rewrites the far edge with the first detour.
			if (index == count - 1)
			{
				this.representation.SetShape(lastEdge, newNumbers[0]);
				this.representation.UpdateReverseShape(lastEdge);
			}
		}

		private void RearrangeBus(zaldaNia.Layout.Graph.LayoutGraph graph, YList<Edge> edges, PathSegment bus)
		{
			System.Collections.Generic.ISet<Edge> localBusEdges = new System.Collections.Generic.HashSet<Edge>();
			foreach (var edge in edges)
			{
				Edge t = this.representation.GetReverseEdge(edge);
				localBusEdges.Add(edge);
				localBusEdges.Add(t);
			}

			// selectedEdge must lie outside this bundle. If the first entry is inside, the first
			// outside entry replaces it, and if there is none, the first entry is kept.
			Edge selectedEdge = this.representation.GetOuterFace().GetEdges().First;
			if (localBusEdges.Contains(selectedEdge))
			{
				foreach (var edge in this.representation.GetOuterFace().GetEdges())
				{
					if (!localBusEdges.Contains(edge))
					{
						selectedEdge = edge;
						break;
					}
				}
			}

			YList<Edge> splitedEdges = bus.GetSubPath();

			string ids = string.Empty;
			foreach (var edge in edges)
			{
				ids += this.representation.GetShape(edge);
			}

			string[] orderedNumbers = null;
			Edge sourceLocalBusEdge = edges.First;
			Edge targetLocalBusEdge = edges.Last;

			int middleOfBus = -1;
			// A single-direction chain splits into loops. Edges before the middle take numbers[1],
			// edges after it take numbers[0], and the middle edge keeps the plain orientation. For
			// example, 5 split edges give middle 2 and the pattern n2, n2, o, n, n.
			if (ids.Length == 1)
			{
				OrthogonalDirection orientation = this.representation.GetFirstDirection(sourceLocalBusEdge);
				string[] numbers = ComputeLoopOrientations(orientation);
				string newN = numbers[0];
				string newN2 = numbers[1];

				middleOfBus = splitedEdges.Count / 2;

				orderedNumbers = new string[splitedEdges.Count];
				for (int g = 0; g < orderedNumbers.Length; g++)
				{
					if (g > middleOfBus)
					{
						orderedNumbers[g] = newN;
					}
					else if (g < middleOfBus)
					{
						orderedNumbers[g] = newN2;
					}
					else
					{
						orderedNumbers[g] = orientation.ToString();
					}
				}
				bus.EnableAdjustAfterSecondLayout();
				this.representation.SetShape(sourceLocalBusEdge, newN);
				this.representation.UpdateReverseShape(sourceLocalBusEdge);
			}
			else if (ids.Length == 2)
			{
				// With two direction letters and several chain edges, both end edges take the
				// pair. The pair is then doubled, for example "ab" to "abab", for the split edges.
				// A single edge is given the doubled string directly.
				bool areEdges = edges.Count > 1;

				if (areEdges)
				{
					this.representation.SetShape(sourceLocalBusEdge, ids);
					this.representation.UpdateReverseShape(sourceLocalBusEdge);
					this.representation.SetShape(targetLocalBusEdge, ids);
					this.representation.UpdateReverseShape(targetLocalBusEdge);
					this.representation.SetBend(targetLocalBusEdge.Source);
				}

				ids += ids;

				if (!areEdges)
				{
					this.representation.SetShape(sourceLocalBusEdge, ids);
					this.representation.UpdateReverseShape(sourceLocalBusEdge);
				}
			}


			int count = 0;

			Edge masterEdge = null;

			Edge t2 = this.representation.GetReverseEdge(targetLocalBusEdge);

			// Split edges are reinserted and expanded before their ends are connected to the local
			// bus edges at the source and target.
			foreach (var splitedEdge in splitedEdges)
			{
				graph.Reinsert(splitedEdge);
				this.compoundEdges.MarkOriginal(splitedEdge);
				this.compoundEdges.CreateReverseEdge(splitedEdge);

				// The part that touches the bundle's source end depends on the direction of the
				// split edge.
				Edge firstE = splitedEdge.Source == sourceLocalBusEdge.Source ? splitedEdge : this.compoundEdges.GetReverse(splitedEdge);

				if (masterEdge == null)
				{
					masterEdge = firstE;
				}

				Edge lastE = splitedEdge.Source == sourceLocalBusEdge.Source ? this.compoundEdges.GetReverse(splitedEdge) : splitedEdge;

				SubstructureProcessor.r2cj(sourceLocalBusEdge.Source, firstE, sourceLocalBusEdge, false);
				SubstructureProcessor.r2cj(targetLocalBusEdge.Target, lastE, t2, true);

				if (orderedNumbers != null)
				{
					if (count == middleOfBus)
					{
						bus.AddSubPathEdge(splitedEdge);
					}
					// count advances only here, so orderedNumbers is indexed by split edge
					// position.
					this.representation.SetShape(firstE, orderedNumbers[count++]);
				}
				else
				{
					this.representation.SetShape(firstE, ids);
				}

				this.representation.UpdateReverseShape(firstE);
			}

			// The source edge's order moves to the first split edge's first part, and the source
			// edge becomes order 0.
			int order = this.representation.GetAngle(sourceLocalBusEdge);
			this.representation.SetAngle(sourceLocalBusEdge, 0);
			this.representation.SetAngle(masterEdge, order);

			this.compoundEdges.CalculateFaces();

			Face localBusNode = this.compoundEdges.GetFace(selectedEdge);
			this.compoundEdges.SetOuterFace(localBusNode);
		}

		/// <summary>
		/// Computes the direction ids of the edges that loop around on both sides of the given orientation.
		/// </summary>
		/// <param name="orientation">orientation of next edge</param>
		/// <returns>the direction ids for both sides</returns>
		private static string[] ComputeLoopOrientations(OrthogonalDirection orientation)
		{
			string[] numbers = new string[2];
			System.String initletter = orientation.ToString();
			// Each loop id has five letters. It is the orientation, a side turn, the orientation,
			// the opposite of that turn, and the orientation again, one for each side.
			numbers[0] = initletter + orientation.TurnClockwise() + initletter + orientation.TurnClockwise().Opposite() + initletter;
			numbers[1] = initletter + orientation.TurnCounterClockwise() + initletter + orientation.TurnCounterClockwise().Opposite() + initletter;
			return numbers;
		}

		/// <summary>
		/// Computes the new orientations for edges extending two more bends away from the local
		/// bus.
		/// </summary>
		/// <param name="orientation">orientation of the edge arround the master splitted edge of the local bus edge</param>
		/// <param name="sameOrientation">whether both new edge connections to the local bus have the same orientation</param>
		/// <returns>the direction ids for both sides</returns>
		private string[] ComputeEndOrientations(OrthogonalDirection orientation, bool sameOrientation)
		{
			string[] newNumbers = new string[2];
			string init = orientation.ToString();

			// For the same orientation the detour turns to the side and then continues. Otherwise
			// it uses the opposite of the side turn.
			if (sameOrientation) // both new edge connection to local bus have same orientation
			{
				newNumbers[0] = init + orientation.TurnClockwise() + init;
			}
			else
			{
				newNumbers[0] = init + orientation.TurnClockwise().Opposite() + init;
			}

			if (sameOrientation) // both new edge connection to local bus have same orientation
			{
				newNumbers[1] = init + orientation.TurnCounterClockwise() + init;
			}
			else
			{
				newNumbers[1] = init + orientation.TurnCounterClockwise().Opposite() + init;
			}
			return newNumbers;
		}

		/// <summary>
		/// Computes the sweep line objects for the bundles, i.e. curves and horizontal or vertical backs,
		/// and assigns them to their bundles.
		/// </summary>
		public void J2Fy(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			if (!hasBuses)
			{ //If no busses are present nothing needs to be done
				return;
			}

			YList<IPlaneObject> objects = new YList<IPlaneObject>();
			for (int busPos = 0; busPos < buses.Count; busPos++)
			{
				PathSegment bus = buses[busPos];

				// IsUseLastSegment bundles always try curves. Back bundles fall back to backs only when no
				// curve could be built.
				if (bus.IsUseLastSegment())
				{
					//build curve
					this.AddCurveSweepers(objects, bus);
				}
				else if (bus.IsAdjustAfterFirstLayout() || bus.IsAdjustAfterSecondLayout())
				{
					//build horizontal or vertical back, unless curves could be built
					if (this.AddCurveSweepers(objects, bus))
					{
						continue;
					}

					if (bus.IsAdjustAfterFirstLayout())
					{
						this.AddBackSweepers(objects, bus, true);
					}

					if (bus.IsAdjustAfterSecondLayout())
					{
						this.AddBackSweepers(objects, bus, false);
					}
				}
			}

			this.AddLabelObjects(graph, objects);

			// Node bounds join the sweep as type 0 objects, so overlapping bus sweepers become
			// fixed.
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				if (this.compoundEdges.IsNormal(node))
				{
					objects.Add(new BusSweeper(node.Layout.Bounds));
				}
			}

			// Overlap handling fixes bus sweepers that touch nodes or labels before they are
			// grouped by bus.
			OverlapSweep.ReportOverlaps<IPlaneObject>(objects, new NodeOverlapHandler());
			this.sweepersByBus = new Myk<PathSegment, System.Collections.Generic.List<BusSweeper>>();
			// Every plane object is cast to BusSweeper, so only BusSweeper objects may be added to
			// this list.
			foreach (BusSweeper sweeper in objects)
			{
				if (this.IsBusSweeper(sweeper))
				{
					if (!this.sweepersByBus.ContainsKey(sweeper.Bus))
					{
						this.sweepersByBus[sweeper.Bus] = new System.Collections.Generic.List<BusSweeper>();
					}
					this.sweepersByBus[sweeper.Bus].Add(sweeper);
				}
			}
		}

		private bool IsBusSweeper(BusSweeper sweeper)
		{
			// Types 1 to 3 are grouped by bus. Type 0 is a node or label area, and type 4 is
			// reachable only through Stem.
			return sweeper.Type == 3 || sweeper.Type == 1 || sweeper.Type == 2;
		}

		private void AddLabelObjects(zaldaNia.Layout.Graph.LayoutGraph graph, YList<IPlaneObject> objects)
		{
			if (this.labelData != null && !CollectionUtil.IsNullOrEmpty(this.labelData.Y2VO))
			{
				foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
				{
					var labels = this.labelData.c2h0(edge);
					if (labels != null)
					{
						foreach (EQJ lm in labels)
						{
							objects.Add(new BusSweeper(lm.DQa.Bounds));
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies the computed layout of all sweeplines to the underlying graph.
		/// </summary>
		/// <param name="graph">the graph with all bundles - node positions remain unchanged</param>
		/// <param name="defaultDescriptor">the descriptor used for edges without their own descriptor</param>
		public void N2Fm(zaldaNia.Layout.Graph.LayoutGraph graph, OrthogonalLayoutEdgeDescriptor defaultDescriptor)
		{
			// RyI is checked in addition to the null check. Neither case has anything to apply.
			if (!this.hasBuses || this.sweepersByBus == null || this.sweepersByBus.RyI())
			{
				return;
			}

			var mapper = graph.Context.GetItemData<OrthogonalLayoutEdgeDescriptor>(OrthogonalLayout.EdgeDescriptorDataKey);

			foreach (PathSegment bus in buses)
			{
				// Buses without sweepers read null here and are skipped.
				System.Collections.Generic.List<BusSweeper> sweepers = this.sweepersByBus[bus];
				if (sweepers != null)
				{
					IMapper<Edge, BusSweeper> topLevelDataMap = null;
					IMapper<Edge, BusSweeper> straightDataMap = null;

					foreach (BusSweeper sweeper in sweepers)
					{
						// Curves and forward backs form the top level. They are straightened first
						// so merged straight sweepers can follow their result.
						if (sweeper.Type == 1 || sweeper.Forward)
						{
							if (topLevelDataMap == null)
							{
								topLevelDataMap = graph.CreateEdgeDataMap<BusSweeper>();
							}
							// One sweeper is stored per edge, and a later sweeper for the same
							// edge replaces the earlier one.
							topLevelDataMap[sweeper.OwnerEdge] = sweeper;
						}
						else
						{
							if (straightDataMap == null)
							{
								straightDataMap = graph.CreateEdgeDataMap<BusSweeper>();
							}
							straightDataMap[sweeper.OwnerEdge] = sweeper;
						}
					}

					if (topLevelDataMap != null)
					{
						this.StraightenBus(defaultDescriptor, mapper, bus, topLevelDataMap);
					}

					if (straightDataMap != null)
					{
						// Merged positions are moved only for bundles that have both kinds of
						// back, after the top level has been applied.
						if (topLevelDataMap != null && bus.IsAdjustAfterSecondLayout() && bus.IsAdjustAfterFirstLayout())
						{
							this.MoveMergedPositions(bus, topLevelDataMap, straightDataMap);
						}

						this.StraightenBus(defaultDescriptor, mapper, bus, straightDataMap);
						graph.DisposeDataMap(straightDataMap);
					}

					if (topLevelDataMap != null)
					{
						graph.DisposeDataMap(topLevelDataMap);
					}
				}
			}
		}

		private void StraightenBus(
			OrthogonalLayoutEdgeDescriptor defaultDescriptor,
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptorMap,
			PathSegment bus,
			IMapper<Edge, BusSweeper> sweeperMap)
		{
			Edge master = bus.GetEdges().First;
			// lines holds the other edges, in reverse order unless IsUseLastSegment is set, followed by the
			// master as the last entry.
			int linesSize = bus.GetEdgeCount() + 1;
			Edge[] lines = new Edge[linesSize];
			var others = bus.GetSubPath();

			if (bus.IsUseLastSegment())
			{
				int index = 0;
				for (ListCell<Edge> cell = others.FirstCell; cell != null; cell = cell.Next)
				{
					lines[index] = cell.Info;
					++index;
				}
			}
			else
			{
				int index = 0;
				for (ListCell<Edge> cell = others.LastCell; cell != null; cell = cell.Previous)
				{
					lines[index] = cell.Info;
					++index;
				}
			}

			lines[linesSize - 1] = master;

			int lastStraightLine = -1;

			for (int i = 0; i < lines.Length; i++)
			{
				if (lines[i] == bus.R2pM())
					lastStraightLine = i;
			}

			// The bundle's R2pM edge must appear in lines. Straightening works outward from it.
			if (lastStraightLine == -1)
			{
				throw new InvalidOperationException("No straight-shaped edge found!");
			}

			int firstTopLevel = lastStraightLine + 1;
			int n2 = lastStraightLine - 1;

			bool first = true;
			// From the straight line each side is walked outward, and a side stops at the first
			// sweeper that cannot be straightened. A missing sweeper does not stop the walk.
			for (int i = n2; first && i >= 0; i--)
			{
				BusSweeper sweeper = sweeperMap[lines[i]];
				if (sweeper != null)
				{
					first = this.TryStraighten(defaultDescriptor, descriptorMap, sweeper);
				}
			}

			bool last = true;
			for (int i = firstTopLevel; last && i < linesSize; i++)
			{
				BusSweeper sweeper = sweeperMap[lines[i]];
				if (sweeper != null)
				{
					last = this.TryStraighten(defaultDescriptor, descriptorMap, sweeper);
				}
			}
		}

        /// <summary>
        /// Determines if the desired position can be applied to the sweep-line object and applies it.
        /// </summary>
        /// <param name="defaultDescriptor">the descriptor used for edges without their own descriptor</param>
        /// <param name="edgeDescriptorMap">the mapper for the minimum segment length given by the grouping</param>
        /// <param name="sweeper">the sweep-line object to be optimized</param>
        /// <returns>true if the desired positions do not violate the constraints set by the grouping - false otherwise</returns>
        private bool TryStraighten(OrthogonalLayoutEdgeDescriptor defaultDescriptor, IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptorMap, BusSweeper sweeper)
		{
			// Fixed sweepers are never moved and also stop their side.
			if (sweeper.Fixed)
			{
				//the sweeper overlaps nodes or has labels that must not move
				return false;
			}

			// A merged sweeper moves only after its partner has been applied.
			if (sweeper.MergedWith != null)
			{
				if (!sweeper.MergedWith.Applied)
				{
					return false;
				}
			}
			if (sweeper.Type == 1 || sweeper.Type == 3)
			{
				bool b1 = this.ApplySweeper(sweeper, edgeDescriptorMap, defaultDescriptor);
				var labels = sweeper.LabelsToMove;
				if (b1 && labels != null && !CollectionUtil.IsNullOrEmpty(labels)
				   ) //if there are labels then they need to move as well since the main sweepline moved
				{
					this.MoveLabels(sweeper, labels);
					// After labels are moved the result is false, so this side stops even though
					// the move succeeded.
					return false;
				}
				return b1;
			}
			if (sweeper.Type == 2)
			{
				BusSweeper top = sweeper.Stem;
				bool b = true;
				if (top != null)
				{
					// A fixed stem blocks the back only when its merge partner was applied.
					if (top.Fixed)
					{
						if (top.MergedWith.Applied)
						{
							b = false;
						}
						else
						{
							b = true;
						}
					}
					else
					{
						if (top.MergedWith.Applied)
						{
							// The back follows the stem's position when the stem's partner was
							// applied.
							sweeper.NewPosition = top.NewPosition; //take over the position as the top edge has been aligned as well
							b = true;
						}
						else
						{
							b = true;
						}
					}
				}

				if (b)
				{
					this.ApplyBackSweeper(sweeper);
				}
				return b;
			}
			throw new InvalidOperationException("Unexpected object type");
		}

		private void MoveMergedPositions(PathSegment bus, IMapper<Edge, BusSweeper> topLevelSweepers, IMapper<Edge, BusSweeper> straightSweepers)
		{
			Edge masterEdge = bus.GetEdges().First;
			var edges = bus.GetSubPath();
			edges.Add(masterEdge);

			// for all edges of a bundle determine whether the regular edge is to be moved
			foreach (var edge in edges)
			{
				// Only three-bend edges that have both a top-level and a straight sweeper,
				// unmerged, are shifted.
				if (edge.Bends.Count == 3 && topLevelSweepers[edge] != null && straightSweepers[edge] != null)
				{
					BusSweeper sweeper1 = topLevelSweepers[edge];
					BusSweeper sweeper2 = straightSweepers[edge];

					if (sweeper1.Applied && sweeper2.MergedWith == null)
					{
						var point = sweeper2.NewPosition.Value;
						// The shift is Offset, negated when the sweeper is not positive. It goes
						// along X for horizontal sweepers and along Y otherwise.
						var distanceToMoveSegment = sweeper1.Positive ? sweeper1.Offset : sweeper1.Offset * -1;
						PointD point1;
						if (sweeper1.Horizontal)
						{
							point1 = new PointD(point.X + distanceToMoveSegment, point.Y);
						}
						else
						{
							point1 = new PointD(point.X, point.Y + distanceToMoveSegment);
						}
						if (sweeper2.Stem != null)
						{
							sweeper2.Stem.NewPosition = point1;
						}
						else
						{
							sweeper2.NewPosition = point1;
						}
					}
				}
			}
			// This removes the master appended above.
			edges.PopLast();
		}

		private double GetMinimumSegmentLength(Edge edge, IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptorMap, OrthogonalLayoutEdgeDescriptor defaultDescriptor)
		{
			return this.GetDescriptor(edge, descriptorMap, defaultDescriptor).MinimumSegmentLength;
		}

		private OrthogonalLayoutEdgeDescriptor GetDescriptor(
			Edge edge,
			IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptorMap,
			OrthogonalLayoutEdgeDescriptor defaultDescriptor
		)
		{
			if (descriptorMap != null)
			{
				// A null entry falls back to the default descriptor.
				OrthogonalLayoutEdgeDescriptor o = descriptorMap[edge];
				if (o != null)
				{
					return o;
				}
			}

			return defaultDescriptor;
		}

		/// <summary>
		/// Determines if the given lists of edges contain labels.
		/// </summary>
		/// <param name="edgesOfFirstBus">the list of edges to check</param>
		/// <param name="edgesOfSecondBus">another set of edges to check</param>
		/// <returns>true if any of the edges have labels</returns>
		private bool HasMovedLabels(YList<Edge> edgesOfFirstBus, YList<Edge> edgesOfSecondBus)
		{
			return this.labelData != null && (this.labelData.s2hh(edgesOfSecondBus) || this.labelData.s2hh(edgesOfFirstBus));
		}

		private bool AddCurveSweepers(YList<IPlaneObject> objects, PathSegment bus)
		{
			//get all edges
			bool success = false;
			YList<Edge> edges = bus.GetSubPath();
			// The master is appended so curves are checked for every edge. PopLast removes it
			// again.
			edges.Add(bus.GetEdges().First);

			foreach (var current in edges)
			{
				// need 4 segments for a curve
				LineSegment[] bends = new LineSegment[4];
				OrthogonalDirection[] allUsed = new OrthogonalDirection[3];
				OrthogonalDirection last = null;
				int i = 0;

				PointD? source = null;

				System.Collections.Generic.List<EQJ> labelsToMove = null;

				bool skip = true;

				foreach (var bend in this.compoundEdges.GetSegments(current))
				{
					OrthogonalDirection copyOfCurrent = this.representation.GetFirstDirection(bend);
					if (last != null)
					{
						if (copyOfCurrent != last)
						{
							// A curve has exactly four direction changes. A fifth change, or any
							// out-of-order direction, discards the edge.
							if (bends[3] != null) //more segments than a curve has
							{
								bends = null;
								break;
							}

							var target = bend.SourcePortLocation;
							LineSegment s = new LineSegment(source.Value, target);

							if (i == 0)
							{
								// The first change fixes the expected sequence. It is the side
								// turn that is not the current direction, then the reverse of the
								// current direction, then the starting direction.
								bool cond = copyOfCurrent == last.TurnClockwise();
								allUsed[0] = cond ? copyOfCurrent.TurnCounterClockwise() : copyOfCurrent.TurnClockwise();
								allUsed[1] = copyOfCurrent.Opposite();
								allUsed[2] = last;
							}
							else if (i == 1 && copyOfCurrent != allUsed[0] || (i == 2 && copyOfCurrent != allUsed[1]) || (i == 3 && copyOfCurrent != allUsed[2]))
							{
								bends = null;
								break;
							}

							bends[i++] = s;
							source = target;
						}
					}
					else
					{
						source = bend.SourcePortLocation;
					}

					if (this.labelData != null)
					{
						var labels = labelData.c2h0(bend);
						if (labels != null)
						{
							// Labels on segments 1 or 3 fix the curve. Labels on segment 2 are
							// collected so they can move with it.
							if (i == 1 || i == 3)
							{
								skip = false;
							}
							else if (i == 2)
							{
								if (labelsToMove == null)
								{
									labelsToMove = new System.Collections.Generic.List<EQJ>();
								}
								CollectionOps.AddAll(labelsToMove, labels);
							}
						}
					}
					last = copyOfCurrent;
				}

				if (bends != null && bends[3] != null)
				{
					BusSweeper sweeper = new BusSweeper(current, bus, bends, labelsToMove, 1);
					sweeper.Fixed = !skip;
					objects.Add(sweeper);
					success = true;
				}
			}
			edges.PopLast();
			return success;
		}

		private void AddBackSweepers(YList<IPlaneObject> objects, PathSegment bus, bool forward)
		{
			YList<Edge> all = bus.GetSubPath();
			all.Add(bus.GetEdges().First);
			foreach (var current in all)
			{
				if (current != bus.R2pM())
				{
					// need 4 segments
					LineSegment[] bends = new LineSegment[4];

					int i = 0;

					PointD? lastTarget = null;
					bool skip = true;

					var it = this.compoundEdges.GetSegments(current).GetCursor();
					// The direction is flipped by XOR for edges that start away from GetSource, so all
					// backs are read from the same side.
					bool inOrder = forward ^ current.Source != bus.GetSource();

					if (!inOrder)
					{
						it.ToLast();
					}

					Edge iterationLastEdge = null;
					while (it.Ok)
					{
						Edge current2 = inOrder ? it.Current : this.compoundEdges.GetReverse(it.Current);

						OrthogonalDirection copyOfCurrent2 = this.representation.GetFirstDirection(current2);
						if (iterationLastEdge != null)
						{
							if (copyOfCurrent2 != this.representation.GetFirstDirection(iterationLastEdge))
							{
								// Changes beyond four are counted but not stored. The count is
								// checked to be 5 below.
								if (i < bends.Length)
								{
									var target = current2.SourcePortLocation;
									bends[i] = new LineSegment(lastTarget.Value, target);
									lastTarget = target;
								}

								i++;
							}
						}
						else
						{
							lastTarget = current2.SourcePortLocation;
						}

						if (this.labelData != null && this.labelData.c2h0(current2) != null)
						{
							if (i == 1 || i == 3)
							{
								skip = false;
							}
							else if (i == 2)
							{
								skip = false;
							}
						}
						iterationLastEdge = current2;

						if (inOrder) it.Next(); else it.Previous();
					}

					// When fewer changes were found, the last segment runs to the final target
					// port.
					if (bends[3] == null && lastTarget.HasValue)
					{
						bends[3] = new LineSegment(lastTarget.Value, iterationLastEdge.TargetPortLocation);
					}

					//decide if back or stem
					int whereTheBackIs = F2FG(bends[1]) == F2FG(bends[3]) ? 2 : 3;

					BusSweeper sweeper = new BusSweeper(current, bus, bends, null, whereTheBackIs);
					// Merging is tried only for the backward pass of an edge with five changes.
					// The candidate is the last object added, which is the forward sweeper of the
					// same edge.
					if (!forward && i == 5)
					{
						BusSweeper merge = objects.tRP == 0 ? null : (BusSweeper)objects.Last;

						//collapse the two lines if they are vertical or horizontal back edges
						//preconditions: same edge, last one merges to this one
						if (merge != null &&
						   whereTheBackIs == 3 &&
						   merge.OwnerEdge == current &&
						   merge.Forward &&
						   merge.Type == whereTheBackIs &&
						   !merge.Reversed && sweeper.Reversed
						   )
						{
							var x = merge.NewPosition.Value;
							// The type 3 merge ends segment 2 at the forward sweeper's position
							// and redraws segment 3 from there, so the sweeper is rebuilt.
							bends[2] = new LineSegment(bends[2].FirstEndPoint, x);
							bends[3] = new LineSegment(x, iterationLastEdge.Source == bus.GetSource()
									? iterationLastEdge.SourcePortLocation : iterationLastEdge.TargetPortLocation);

							//must recreate sweeper because bend 3 is different
							sweeper = new BusSweeper(current, bus, bends, null, whereTheBackIs);
							sweeper.MergedWith = merge;
						}
						else if (merge != null &&
							whereTheBackIs == 2 &&
							merge.OwnerEdge == current &&
							merge.Forward &&
							merge.Type == whereTheBackIs
							) //another potential merge
						{
							var x = merge.NewPosition.Value;

							LineSegment[] newBends = new LineSegment[4];
							newBends[0] = bends[0];
							newBends[1] = bends[1];

							newBends[2] = new LineSegment(bends[1].SecondEndPoint, x);
							// The type 2 merge adds a type 4 stem that repeats segment 1's offset
							// from the forward position.
							newBends[3] = new LineSegment(x, new PointD(x.X + bends[1].DeltaX, x.Y + bends[1].DeltaY));

							var merged = new BusSweeper(current, bus, newBends, sweeper.LabelsToMove, 4);
							merged.Fixed = !skip;
							merged.MergedWith = merge;

							sweeper.Stem = merged;
							objects.Add(merged);
						}
					}
					sweeper.Fixed = !skip;
					sweeper.Forward = forward;
					objects.Add(sweeper);
				}
			}

			all.PopLast();
		}

		/// <summary>
		/// Tries to straighten the edge of the sweep line object by moving its segments to the new position.
		/// This fails if the resulting segment would be shorter than the minimum segment length.
		/// </summary>
		/// <param name="sweeper">the object that is supposed to be shifted forward</param>
		/// <param name="edgeDescriptorMap">if provided, determines descriptors for each edge which may specify the minimum segment length thresholds.</param>
		/// <param name="edgeDescriptor">the descriptor used for edges without their own descriptor</param>
		/// <returns>true if the object could be aligned</returns>
		private bool ApplySweeper(BusSweeper sweeper, IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptorMap, OrthogonalLayoutEdgeDescriptor edgeDescriptor)
		{
			var newPos = sweeper.NewPosition;
			Edge edge = sweeper.OwnerEdge;

			// get geometry path as points
			var bends = GraphPathHelpers.GetPathList(edge);
			var points = new YList<PointD>();

			// reverse the path if needed
			bool notReversed = sweeper.Type == 1 || sweeper.Forward ^ edge.Source != sweeper.Bus.GetSource();
			if (!notReversed)
			{
				bends.Reverse();
			}
			bool success = false;
			if (!newPos.HasValue)
			{
				//merge the sweeper with the overall path
				int i = 0;
				for (var it = bends.hRY(); it.HasNext; i++)
				{
					PointD point = it.Next();

					// Without a new position, points 1 to 3 are dropped, so the path goes straight
					// from the first point to the fifth.
					if (i > 3 || i == 0)
					{
						points.Add(point);
					}
				}

				success = true;
			}
			else
			{
				PointD newP = newPos.Value;
				int i = 0;
				double stopDistance = -1;

				if (sweeper.Reversed)
				{
					// A reversed sweeper keeps points 0 and 1 and then the new point. The
					// remaining segment length is measured from point 1.
					for (var it = bends.hRY(); it.HasNext; i++)
					{
						PointD point = it.Next();

						if (i == 1)
						{
							points.Add(point);
							points.Add(newP);
							stopDistance = point.DistanceTo(newP);
						}
						else if (i > 4 || i < 1)
						{
							points.Add(point);
						}
					}
				}
				else
				{
					for (var it = bends.hRY(); it.HasNext; i++)
					{
						PointD point = it.Next();

						if (i == 0)
						{
							points.Add(point);
							points.Add(newP);
						}
						else if (i > 3)
						{
							points.Add(point);
							if (i == 4)
							{
								stopDistance = point.DistanceTo(newP);
							}
						}
					}
				}

				// The move is applied only when the remaining segment is at least the edge's
				// minimum segment length.
				success = stopDistance >= this.GetMinimumSegmentLength(edge, edgeDescriptorMap, edgeDescriptor);
			}

			if (!notReversed)
			{
				points.Reverse();
			}

			if (success)
			{
				sweeper.Applied = true;
				GraphPathHelpers.SetPath(edge, points);
			}

			return success;
		}

		/// <summary>
		/// Creates new bends for the underlying edge by replacing the sweep-line coordinates with the appropriate new ones.
		/// </summary>
		/// <param name="sweeper">the sweep line object for which to straightened out its underlying edge</param>
		private void ApplyBackSweeper(BusSweeper sweeper)
		{
			Edge edge = sweeper.OwnerEdge;

			// get geometry path as points
			var bends = GraphPathHelpers.GetPathList(edge);
			var points = new YList<PointD>();

			// reverse the path if needed
			bool notReversed = sweeper.Forward ^ edge.Source != sweeper.Bus.GetSource();
			if (!notReversed)
			{
				bends.Reverse();
			}

			int i = 0;
			// Points 1 to 3 are replaced by the new position without a minimum length check.
			for (var it = bends.hRY(); it.HasNext; i++)
			{
				PointD point = it.Next();

				if (i == 0)
				{
					points.Add(point);
					points.Add(sweeper.NewPosition.Value);
				}
				else if (i > 3)
				{
					points.Add(point);
				}
			}

			if (!notReversed)
			{
				points.Reverse();
			}

			sweeper.Applied = true;
			GraphPathHelpers.SetPath(edge, points);
		}

		private void MoveLabels(BusSweeper sweeper, System.Collections.Generic.IList<EQJ> labels)
		{
			double d1 = sweeper.Offset;
			foreach (var label in labels)
			{
				// Labels shift by Offset along the sweeper's axis, negated when it is not
				// positive.
				double d2 = sweeper.Horizontal ? d1 : 0;
				double d3 = !sweeper.Horizontal ? d1 : 0;
				if (!sweeper.Positive)
				{
					d2 *= -1;
					d3 *= -1;
				}
				label.mQv(label.VQt() + d2, label.iQk() + d3);
			}
		}

		public void t2F8(StubEdgeLabelHandler labels)
		{
			foreach (PathSegment bus in buses)
			{
				if (bus.IsUseLastSegment())
				{
					MergeLabels(labels, bus.GetEdges().First, compoundEdges);
					foreach (Edge edge in bus.GetSubPath())
					{
						MergeLabels(labels, edge, compoundEdges);
					}
				}
			}
		}

		/// <summary>
		/// Collects the labels of all parts of the edge and assigns them to its third part.
		/// </summary>
		private static void MergeLabels(StubEdgeLabelHandler labels, Edge edge, PlanarizationInfo parts)
		{
			YList<Edge> edgeParts = parts.GetSegments(edge);
			int index = 0;
			Edge labelPart = null;
			System.Collections.Generic.List<EQJ> collected = null;
			foreach (Edge part in edgeParts)
			{
				System.Collections.Generic.List<EQJ> partLabels = labels.U2Vl[part];
				if (partLabels != null)
				{
					if (collected == null)
					{
						collected = new System.Collections.Generic.List<EQJ>();
					}
					CollectionOps.AddAll(collected, partLabels);
				}
				// All part labels go to the third part, index 2, and the other parts are cleared.
				// Edges with fewer than three parts, or with no labels, are left untouched.
				if (index == 2)
				{
					labelPart = part;
				}
				index++;
			}
			if (labelPart != null && collected != null)
			{
				foreach (Edge part in edgeParts)
				{
					if (part == labelPart)
					{
						labels.U2Vl[part] = collected;
					}
					else
					{
						labels.U2Vl[part] = null;
					}
				}
			}
		}

		public void f2FO(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			IMapper<Edge, EQJ[]> labelModelMap = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			// labelLocations is never null after construction, so only a missing label map stops
			// this method.
			if (labelModelMap == null || labelLocations == null)
			{
				return;
			}
			YList<IPlaneObject> objects = new YList<IPlaneObject>();
			foreach (Edge edge in graph.Edges)
			{
				PathSegment bus = e2pp(edge);
				// Only segments of active bundles join the sweep, but labels of every edge do.
				if (bus != null && !bus.IsReversed())
				{
					AddSegmentObjects(objects, edge);
					foreach (Edge other in bus.GetSubPath())
					{
						AddSegmentObjects(objects, other);
					}
				}
				EQJ[] labels = labelModelMap[edge];
				if (labels != null)
				{
					for (int i = 0; i < labels.Length; i++)
					{
						EQJ label = labels[i];
						objects.Add(new EdgeSweepObject(label.DQa.Bounds, label, edge));
					}
				}
			}
			// A label that overlaps a segment of a different edge returns to its recorded
			// location.
			OverlapSweep.ReportOverlaps<IPlaneObject>(objects, new LabelOverlapHandler(labelLocations));
		}

		private static void AddSegmentObjects(YList<IPlaneObject> objects, Edge edge)
		{
			foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
			{
				objects.Add(new EdgeSweepObject(segment.Bounds, edge));
			}
		}

		internal void H2Fo(OrthogonalLayoutEdgeDescriptor defaultDescriptor)
		{
			foreach (PathSegment bus in buses)
			{
				bus.MergeDescriptors(m2FJ(), defaultDescriptor);
			}
		}

		internal static OrthogonalDirection F2FG(LineSegment segment)
		{
			PointD first = segment.FirstEndPoint;
			PointD second = segment.SecondEndPoint;
			if (segment.IsHorizontal(1e-08))
			{
				if (first.X < second.X)
				{
					return OrthogonalDirection.Right;
				}
				return OrthogonalDirection.Left;
			}
			if (first.Y < second.Y)
			{
				return OrthogonalDirection.Down;
			}
			return OrthogonalDirection.Up;
		}

		internal static double z2FQ(LineSegment segment)
		{
			if (segment.IsHorizontal(1e-08))
			{
				return Math.Abs(segment.DeltaX);
			}
			if (segment.IsVertical(1e-08))
			{
				return Math.Abs(segment.DeltaY);
			}
			throw new InvalidOperationException("Non-orthogonal segment found.");
		}

		public void ANik(Edge edge, Edge[] newEdges)
		{
			PathSegment bus = e2pp(edge);
			if (bus != null)
			{
				for (int i = 0; i < newEdges.Length; i++)
				{
					// Every split piece inherits the bus and is added to it.
					edgeToBus[newEdges[i]] = bus;
					bus.AddSubPathEdge(newEdges[i]);
				}
			}
		}

		public void nNih(Edge[] edges, Edge newEdge)
		{
			for (int i = 0; i < edges.Length; i++)
			{
				Edge edge = edges[i];
				PathSegment bus = e2pp(edge);
				// Only the first bundled source edge is used, and only when newEdge has no bus
				// yet.
				if (bus != null && edgeToBus[newEdge] == null)
				{
					edgeToBus[newEdge] = bus;
					bus.AddSubPathEdge(newEdge);
					return;
				}
			}
		}

		public void DNiV(Edge edge, Face[] before, Face[] after)
		{
		}

		public void TNip(Edge edge, Face[] before, Face[] after)
		{
		}

		private sealed class LabelOverlapHandler : OverlapSweep.IOverlapHandler
		{
			private readonly Myk<EQJ, PointD> locations;

			internal LabelOverlapHandler(Myk<EQJ, PointD> locations)
			{
				this.locations = locations;
			}

			public void OnOverlap(object first, object second)
			{
				EdgeSweepObject bu = (EdgeSweepObject)first;
				EdgeSweepObject bu2 = (EdgeSweepObject)second;
				//only label and edge pairs are of interest
				if (bu.IsLabel() != bu2.IsLabel())
				{
					EdgeSweepObject label = bu.IsLabel() ? bu : bu2;
					EdgeSweepObject edge = bu.IsLabel() ? bu2 : bu;
					// Overlap with the label's own edge is allowed.
					if (label.OwnerEdge != edge.OwnerEdge)
					{
						RestoreLocation(label.Label);
					}
				}
			}

			private void RestoreLocation(EQJ label)
			{
				// A label with no recorded location keeps its current position.
				PointD? location = this.locations != null ? this.locations[label] : (PointD?) null;
				if (location.HasValue)
				{
					label.DQa.Center = location.Value;
				}
			}
		}

		/// <summary>
		/// Implements a sweepline object based on an edge segment or a label. This is used for detection of overlaps
		/// of labels and edge segments.
		/// </summary>
		internal sealed class EdgeSweepObject : IPlaneObject
		{
			internal readonly EQJ Label;

			internal readonly Edge OwnerEdge;

			private readonly sbyte kind; // to distinguish between edge segments and labels

			private readonly RectD bounds;

			//initializes for edge segment
			internal EdgeSweepObject(RectD bounds, Edge edge)
			{
				this.bounds = bounds;
				this.Label = null;
				this.OwnerEdge = edge;
				this.kind = 0;
			}

			//initializes for label
			internal EdgeSweepObject(RectD bounds, EQJ label, Edge edge)
			{
				this.bounds = bounds;
				this.Label = label;
				this.OwnerEdge = edge;
				this.kind = 1;
			}

			public RectD Bounds
			{
				get { return this.bounds; }
			}

			/// <summary>
			/// Is used to determine if this is a label
			/// </summary>
			/// <returns> true if this is a label, false otherwise </returns>
			[global::System.Runtime.CompilerServices.SpecialName]
			public bool IsLabel()
			{
				return this.kind == 1;
			}
		}

		private sealed class NodeOverlapHandler : OverlapSweep.IOverlapHandler
		{
			public void OnOverlap(object first, object second)
			{
				// a bundle sweeper that overlaps a node or label object must not be moved

				BusSweeper sweep1 = (BusSweeper)first;
				BusSweeper sweep2 = (BusSweeper)second;
				int type1 = sweep1.Type;
				int type2 = sweep2.Type;
				// Type 0 marks a node or label area. Any bus sweeper touching one becomes fixed.
				if (type1 != 0 && type2 == 0)
				{
					sweep1.Fixed = true;
				}
				if (type2 != 0 && type1 == 0)
				{
					sweep2.Fixed = true;
				}
			}
		}

		/// <summary>
		/// Keeps sweep lines for edges or node boundaries.
		/// </summary>
		private sealed class BusSweeper : IPlaneObject
		{
			internal readonly int Type;

			internal readonly Edge OwnerEdge;

			internal readonly PathSegment Bus;

			internal readonly System.Collections.Generic.List<EQJ> LabelsToMove;

			internal bool Fixed;

			internal double Offset;

			internal bool Horizontal;

			internal bool Positive;

			internal PointD? NewPosition;

			internal bool Reversed;

			internal bool Applied;

			/// <summary>
			/// This links the backward sweeper to the forward sweeper it was merged with.
			/// </summary>
			internal BusSweeper MergedWith; // reference to potential merge horizontal/vertical of edges

			internal BusSweeper Stem; // potential stem part of a merged back

			private readonly RectD bounds;

			internal bool Forward = true;

			/*
			* Constructor for the bundle-specific part of edges and merged fictional edges.
			* @param edge the edge supplying this sweep-line object
			* @param bus the bundle supplying this sweep-line
			* @param segments the segments of the 'edge'
			*/
			internal BusSweeper(Edge edge, PathSegment bus, LineSegment[] segments, System.Collections.Generic.List<EQJ> labelsToMove, int type)
			{
				this.Type = type;
				this.OwnerEdge = edge;
				this.Bus = bus;
				LabelsToMove = labelsToMove;

				// Types 1 and 3 use curve bounds, and types 2 and 4 use local bus bounds. Other
				// types throw.
				if (type == 1 || type == 3)
				{
					bounds = this.ComputeCurveBounds(segments);
				}
				else if (type == 2 || type == 4)
				{
					bounds = this.ComputeLocalBusBounds(segments);
				}
				else
				{
					throw new ArgumentException("Unexpected sweep-line object type.");
				}
			}

			/// <summary>
			/// Creates a sweep-line object for the given area of a node or label.
			/// </summary>
			/// <param name="area">the area of the object</param>
			internal BusSweeper(RectD area)
			{
				this.Type = 0;
				bounds = area;
			}

			public RectD Bounds
			{
				get { return this.bounds; }
			}

			/*
			* Determines the size and position information for sweep-line objects that represent local buses.
			* @param segments the segments of the edge
			*/
			private RectD ComputeLocalBusBounds(LineSegment[] segments)
			{
				OrthogonalDirection orientationSegment1 = BusComponentAssigner.F2FG(segments[1]);
				OrthogonalDirection orientationSegment2 = BusComponentAssigner.F2FG(segments[3]);

				// Only equal orientations of segments 1 and 3 form a local bus. Otherwise the
				// curve bounds are used.
				if (orientationSegment1 == orientationSegment2)
				{
					//local bus
					OrthogonalDirection edgeOrientation = BusComponentAssigner.F2FG(segments[0]);

					PointD position;

					//determine start coordinate
					if (OrthogonalDirection.Up == edgeOrientation)
					{
						if (OrthogonalDirection.Right == orientationSegment1)
						{
							position = new PointD(segments[1].FirstEndPoint.X, segments[3].FirstEndPoint.Y);
							Positive = false;
						}
						else
						{
							position = segments[3].FirstEndPoint;
							Positive = true;
						}
						Horizontal = true;
					}
					else if (OrthogonalDirection.Down == edgeOrientation)
					{
						if (OrthogonalDirection.Right == orientationSegment1)
						{
							position = segments[1].FirstEndPoint;
							Positive = false;
						}
						else
						{
							position = segments[2].FirstEndPoint;
							Positive = true;
						}
						Horizontal = true;
					}
					else if (OrthogonalDirection.Right == edgeOrientation)
					{
						if (OrthogonalDirection.Down == orientationSegment1)
						{
							position = segments[1].FirstEndPoint;
							Positive = false;
						}
						else
						{
							position = segments[2].FirstEndPoint;
							Positive = true;
						}
						this.Horizontal = false;
					}
					else
					{
						if (OrthogonalDirection.Down == orientationSegment1)
						{
							position = new PointD(segments[3].FirstEndPoint.X, segments[1].FirstEndPoint.Y);
							Positive = false;
						}
						else
						{
							position = segments[3].FirstEndPoint;
							Positive = true;
						}
						Horizontal = false;
					}

					double width, height;

					if (edgeOrientation.IsVertical())
					{
						width = BusComponentAssigner.z2FQ(segments[1]);
						height = BusComponentAssigner.z2FQ(segments[2]);
						NewPosition = new PointD(segments[1].FirstEndPoint.X, segments[3].FirstEndPoint.Y);
					}
					else
					{
						height = BusComponentAssigner.z2FQ(segments[1]);
						width = BusComponentAssigner.z2FQ(segments[2]);
						NewPosition = new PointD(segments[3].FirstEndPoint.X, segments[1].FirstEndPoint.Y);
					}
					// Offset is the length of segment 1, which is how far the back moves.
					Offset = BusComponentAssigner.z2FQ(segments[1]);
					return new RectD(position, new SizeD(width, height));
				}
				else
				{
					//it is a curve
					return this.ComputeCurveBounds(segments);
				}
			}

			private RectD ComputeCurveBounds(LineSegment[] segments)
			{
				double width = BusComponentAssigner.z2FQ(segments[1]);
				double height = BusComponentAssigner.z2FQ(segments[3]);

				// The lengths are compared exactly. With equal lengths NewPosition stays unset, so
				// ApplySweeper drops the detour.
				bool equalLength = width == height;
				// Reversed is set when segment 1 is longer than segment 3, and then the moving
				// part is taken from the far end.
				bool reversed = width > height;

				OrthogonalDirection orientationSegment1 = BusComponentAssigner.F2FG(segments[0]);

				PointD position;

				if (OrthogonalDirection.Up == orientationSegment1)
				{
					if (segments[1].FirstEndPoint.X < segments[1].SecondEndPoint.X)
					{
						position = reversed ? segments[3].SecondEndPoint : new PointD(segments[1].FirstEndPoint.X, segments[3].SecondEndPoint.Y);
						Positive = false;
					}
					else
					{
						position = segments[3].FirstEndPoint;
						Positive = true;
					}
					Horizontal = true;
				}
				else if (OrthogonalDirection.Down == orientationSegment1)
				{
					if (segments[1].FirstEndPoint.X < segments[1].SecondEndPoint.X)
					{
						position = reversed ? new PointD(segments[3].SecondEndPoint.X, segments[1].FirstEndPoint.Y) : segments[1].FirstEndPoint;
						Positive = false;
					}
					else
					{
						position = segments[1].SecondEndPoint;
						Positive = true;
					}
					Horizontal = true;
				}
				else if (OrthogonalDirection.Right == orientationSegment1)
				{
					if (segments[1].SecondEndPoint.Y > segments[1].FirstEndPoint.Y)
					{
						position = reversed ? new PointD(segments[1].FirstEndPoint.X, segments[3].SecondEndPoint.Y) : segments[1].FirstEndPoint;
						Positive = false;
					}
					else
					{
						position = segments[1].SecondEndPoint;
						Positive = true;
					}
					this.Horizontal = false;
				}
				else
				{
					if (segments[1].SecondEndPoint.Y > segments[1].FirstEndPoint.Y)
					{
						position = reversed ? segments[3].SecondEndPoint : new PointD(segments[3].SecondEndPoint.X, segments[1].FirstEndPoint.Y);
						Positive = false;
					}
					else
					{
						position = segments[3].FirstEndPoint;
						Positive = true;
					}
					Horizontal = false;
				}

				//determine opposite coordinate
				double fullWidth, fullHeight;
				if (orientationSegment1.IsVertical())
				{
					// The smaller of the two legs bounds the area swept, and it is also the
					// offset. For example, legs of 10 and 30 give an offset of 10.
					fullWidth = Math.Min(width, height);
					fullHeight = BusComponentAssigner.z2FQ(segments[2]);
					if (!equalLength)
					{
						NewPosition = reversed ? new PointD(segments[3].SecondEndPoint.X, segments[1].SecondEndPoint.Y) : new PointD(segments[1].FirstEndPoint.X, segments[3].FirstEndPoint.Y);
					}
					Offset = fullWidth;
				}
				else
				{
					fullWidth = BusComponentAssigner.z2FQ(segments[2]);
					fullHeight = Math.Min(width, height);
					if (!equalLength)
					{
						NewPosition = reversed ? new PointD(segments[1].FirstEndPoint.X, segments[3].SecondEndPoint.Y) : new PointD(segments[3].FirstEndPoint.X, segments[1].FirstEndPoint.Y);
					}
					Offset = fullHeight;
				}
				Reversed = reversed;
				return new RectD(position, new SizeD(fullWidth, fullHeight));
			}
		}
	}
}

/*
 * Turns edges that span several layers into chains of bend nodes, one per intermediate layer, and
 * later folds those chains back into point paths on the reinserted edges. InsertBendNodes hands
 * each long edge to ReplaceLongEdge, which picks one column for the whole chain through
 * GetPreferredColumn. That column comes from a recursive-edge bend at either end if one exists,
 * otherwise from GetTargetColumn, which compares the column spans of both end nodes in their layer
 * rows. MergeBendNodes walks each chain from its first bend, collects port locations and existing
 * path points through AddPathPoints, and then deletes every bend node. RemoveBendNode instead
 * splices a single dummy out by joining its in-edge and out-edge.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	///   Replaces long edges by bend nodes that are placed into columns
	///   of ports of nodes connected at that bend, and merges them back into edge paths.
	/// </summary>
	internal sealed class BendNodeHelper
	{
		/// <summary>
		/// AddPathPoints subtracts this from a target's height and places half of the remainder
		/// above and half below the target port.
		/// </summary>
		const double RECURSIVE_EDGE_POINT_OFFSET = 30;

		public void InsertBendNodes(LayoutGraph graph,
		                                                   HierarchicalLayoutContext layoutContext) {
			// insert bend nodes for edges that span more than one layer
			foreach (Edge edge in graph.Collect_All_Edges()) {
				HierarchicalLayoutNodeContext sourceCtx = layoutContext.GetNodeContext(edge.Source);
				HierarchicalLayoutNodeContext targetCtx = layoutContext.GetNodeContext(edge.Target);
				// Only spans of two or more layers need bends. ReplaceLongEdge repeats this check
				// and returns without changes otherwise.
				if ((targetCtx.Layer - sourceCtx.Layer) > 1) {
					ReplaceLongEdge(graph, edge, layoutContext, false);
				}
			}
		}

		public void MergeBendNodes(LayoutGraph graph,
		          HierarchicalLayoutContext layoutContext,
		          k7O2 layerAssignerContext) {
			// merge the bend nodes of long edges into the paths of the reinserted edges
			foreach (Node dummy in graph.Nodes) {
				// n is moved back along the chain, so the path built below starts at the edge that
				// leaves the real source.
				Node n = dummy;
				HierarchicalLayoutNodeContext nodeCtx = layoutContext.GetNodeContext(n);
				// Once the associated edge has been reinserted, later bends of the same chain fail
				// the Contains test, so each chain is merged only once.
				if ((nodeCtx.Type == HierarchicalLayoutNodeType.Bend) && !graph.Contains(nodeCtx.AssociatedEdge)) {
					// find source
					Node sourceDummy = n.FirstInEdge.Source;
					while (layoutContext.GetNodeContext(sourceDummy).Type == HierarchicalLayoutNodeType.Bend) {
						n = sourceDummy;
						sourceDummy = n.FirstInEdge.Source;
					}

					// reinsert dummy edge
					Edge e = nodeCtx.AssociatedEdge;
					graph.Reinsert(e);

					//obtain original edge
					Edge originalEdge = null;
					// originalEdge stays null unless both checks pass, and AddPathPoints then adds
					// no extra points for this chain.
					if (layerAssignerContext.fHb()) {
						// we know the original, un-simplified graph
						Edge expandedToOriginal = zaldaNia.Layout.Hierarchical.HierarchicalLayout.GetOriginalEdge(e, layoutContext);
						if (layerAssignerContext.tKY(expandedToOriginal)) {
							// have assigner context
							originalEdge = expandedToOriginal;
						}
					}
					// create path
					Edge currentEdge = n.FirstInEdge;
					YList<PointD> path = new YList<PointD>();
					// Adds one edge's points per pass while the edge still ends at a bend. The
					// last edge, which enters the real target, is handled after the loop.
					while (layoutContext.GetNodeContext(currentEdge.Target).Type == HierarchicalLayoutNodeType.Bend) {
						AddPathPoints(originalEdge, currentEdge, path, layerAssignerContext);
						currentEdge = currentEdge.Target.FirstOutEdge;
					}
					AddPathPoints(originalEdge, currentEdge, path, layerAssignerContext);
					GraphPathHelpers.SetPath(e, path);
				}
			}

			// remove all dummy nodes
			foreach (Node g in graph.Nodes) {
				// This runs only after all chains are merged, because the merge loop walks chains
				// through the in-edges and out-edges of bend nodes.
				if (layoutContext.GetNodeContext(g).Type == HierarchicalLayoutNodeType.Bend) {
					graph.Remove(g);
				}
			}
		}

		/// <summary>
		/// Appends the points of one chain edge to path: its source port, its existing intermediate
		/// points, and then its target port.
		/// </summary>
		private void AddPathPoints(Edge graphLongEdge, Edge edge,
		                                                    YList<PointD> path,
		                                                    k7O2 edgeInfo) {
			PointD sourcePortLocation = edge.SourcePortLocation;
			IMapper<Node, double> heights = edgeInfo.o7Oy();
			path.Add(sourcePortLocation);
			// add all intermediate points
			path.Splice(GraphPathHelpers.GetOriginalPathList(edge));
			PointD targetPortLocation = edge.TargetPortLocation;
			// When the target port equals the source port, the target point is not added, so the
			// path gets no duplicate point.
			if (!targetPortLocation.Equals(sourcePortLocation)) {
				if (graphLongEdge != null && heights != null && heights[edge.Target] > 0) {
					// A height of 50 gives 20, so points at Y-10 and Y+10 on the target port's X
					// are handed to edgeInfo for the original edge; they are not added to path.
					double additionalHeight = heights[edge.Target] - RECURSIVE_EDGE_POINT_OFFSET;

					// add additional recursive point
					PointD recursiveEdgePointUpper = new PointD(
					                                            targetPortLocation.X,
					                                            targetPortLocation.Y - additionalHeight*.5);
					edgeInfo.yHK(graphLongEdge, recursiveEdgePointUpper);
					PointD recursiveEdgePointLower = new PointD(
					                                            targetPortLocation.X,
					                                            targetPortLocation.Y + additionalHeight*.5);
					edgeInfo.yHK(graphLongEdge, recursiveEdgePointLower);
				}

				path.Add(targetPortLocation);
			}
		}

		/// <summary>
		/// Only the first in-edge and first out-edge of the dummy are used. All bends are copied
		/// before outEdge is removed, because its port location and bends are read here.
		/// </summary>
		public void RemoveBendNode(LayoutGraph graph, Node dummy) {
			Edge inEdge = dummy.FirstInEdge;
			Edge outEdge = dummy.FirstOutEdge;
			PointD location = inEdge.TargetPortLocation;
			inEdge.AddBend(location.X, location.Y,
			               null, RelativePosition.After);
			PointD oc = outEdge.SourcePortLocation;
			// A second bend is added only when the out-edge leaves from a different point than
			// where the in-edge arrives.
			if (oc.X != location.X || oc.Y != location.Y) {
				inEdge.AddBend(oc.X, oc.Y, null, RelativePosition.After);
			}
			foreach (Bend bend in outEdge.Bends) {
				inEdge.AddBend(bend.X, bend.Y, null,
				               RelativePosition.After);
			}
			// Keeps the merged edge ending at the same port on the final target as the removed
			// out-edge.
			inEdge.TargetPortOffset = outEdge.TargetPortOffset;
			graph.ChangeEdge(inEdge, inEdge.Source, outEdge.Target,
			                    null, RelativePosition.After, null,
			                    RelativePosition.After);
			graph.Remove(outEdge);
			graph.Remove(dummy);
		}

		static LayoutGrid.Column GetTargetColumn(Edge edge, HierarchicalLayoutContext layout) {
			HierarchicalLayoutNodeContext sourceNodeCtx = layout.GetNodeContext(edge.Source);
			HierarchicalLayoutNodeContext targetNodeCtx = layout.GetNodeContext(edge.Target);
			LayoutGrid.Column.ColumnSpan sourcePort = GetPortForNode(sourceNodeCtx, layout);
			LayoutGrid.Column.ColumnSpan targetPort = GetPortForNode(targetNodeCtx, layout);
			// Without a span in the layer row at either end, no column is preferred.
			if (sourcePort == null || targetPort == null) {
				return null;
			}
			// A column is returned if at least one end has room for bends.
			if (!HasSpaceForBends(sourcePort) && !HasSpaceForBends(targetPort)) {
				return null;
			}
			// The span that starts further wins, and a tie goes to the source. Source start 10 and
			// target start 40 gives the target's column.
			return sourcePort.Start >= targetPort.Start ? sourceNodeCtx.Column : targetNodeCtx.Column;
		}

		static bool HasSpaceForBends(LayoutGrid.Column.ColumnSpan port) {
			// A span whose end is not past its start has zero width and no room for bends.
			return port.End > port.Start;
		}

		static LayoutGrid.Column.ColumnSpan GetPortForNode(
		                                             HierarchicalLayoutNodeContext nodeContext,
		                                             HierarchicalLayoutContext layout) {
			IReadOnlyList<HierarchicalLayoutLayer> rows = layout.Layers;
			// This covers both a null node context and a node that has no column.
			if (nodeContext?.Column == null) {
				return null;
			}
			LayoutGrid.Row bandRow = rows[nodeContext.Layer].Row;
			if (bandRow == null) {
				return null;
			}
			return nodeContext.Column.GetSpan(bandRow);
		}

		/// <summary>
		///   Replaces a long edge by bend nodes.
		/// </summary>
		/// <param name="graph">The graph to layout.</param>
		/// <param name="edge">The edge to replace.</param>
		/// <param name="layoutContext">The context with additional information and callback functions.</param>
		/// <param name="createEdges">Whether the created helper edges should be collected.</param>
		/// <returns>
		///   If <paramref name="createEdges" /> <code>true</code>
		///   the created dummy edges are returned. Otherwise <code>null</code>
		///   is returned.
		/// </returns>
		public YList<Edge> ReplaceLongEdge(LayoutGraph graph, Edge edge, HierarchicalLayoutContext layoutContext,
		                                  bool createEdges) {
			HierarchicalLayoutNodeContext sourceNodeCtx = layoutContext.GetNodeContext(edge.Source);
			HierarchicalLayoutNodeContext targetNodeCtx = layoutContext.GetNodeContext(edge.Target);
			// Source layer 2 and target layer 5 give bends in layers 3 and 4 and three helper
			// edges: 2→3, 3→4 and 4→5.
			if (sourceNodeCtx.Layer + 1 >= targetNodeCtx.Layer) {
				return null;
			}

			ItemFactory itemFactory = layoutContext.ItemFactory;
			YList<Edge> createdEdges = null;
			if (createEdges) {
				createdEdges = new YList<Edge>();
			}
			Node sport = edge.Source;
			// The preferred column is computed once and shared by every bend node of the chain.
			LayoutGrid.Column sourcePreferredColumn = GetPreferredColumn(edge, graph, layoutContext);
			for (int i = sourceNodeCtx.Layer + 1; i < targetNodeCtx.Layer; i++) {
				Node bend = itemFactory.CreateBendNode(edge, layoutContext.Layers[i], sourcePreferredColumn, false);
				// The fourth argument is true only for the first helper edge, which leaves the
				// original source.
				Edge helperEdge1 = itemFactory.CreateHelperEdge(sport, bend, edge, sport == edge.Source, false, false, false);
				if (createdEdges != null) {
					createdEdges.AddLast(helperEdge1);
				}
				sport = bend;
			}
			// The final helper edge closes the chain at the real target and is the only one
			// created with the fifth argument set to true.
			Edge helperEdge2 = itemFactory.CreateHelperEdge(sport, edge.Target, edge, false, true, false, false);
			if (createdEdges != null) {
				createdEdges.AddLast(helperEdge2);
			}

			// The original edge is removed only if the graph still holds it, so an edge that is
			// already hidden is not removed twice.
			if (graph.Contains(edge)) {
				graph.Remove(edge);
			}

			return createdEdges;
		}

		internal static LayoutGrid.Column GetPreferredColumn(Edge edge, LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
			if (edge == null) {
				return null;
			}

			RecursiveEdgeSupport expandedState = RecursiveEdgeSupport.GetInstance(graph);
			Edge associatedEdge = layoutContext.GetEdgeContext(edge).AssociatedEdge;
			// The recursive-edge column is tried only if the graph has a RecursiveEdgeSupport
			// instance that accepts the associated edge. Otherwise, or when it yields null, the
			// end-node spans decide.
			if (expandedState != null && expandedState.E7Ht(associatedEdge)) {
				LayoutGrid.Column preferredColumn = GetRecursiveEdgeColumn(edge, layoutContext);
				if (preferredColumn != null) {
					return preferredColumn;
				}
			}

			return GetTargetColumn(edge, layoutContext);
		}

		static LayoutGrid.Column GetRecursiveEdgeColumn(Edge edge, HierarchicalLayoutContext layoutContext) {
			Node sourceNode = edge.Source;
			Node targetNode = edge.Target;
			HierarchicalLayoutNodeContext sourceCtx = layoutContext.GetNodeContext(sourceNode);
			HierarchicalLayoutNodeContext targetCtx = layoutContext.GetNodeContext(targetNode);

			if (sourceCtx.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend || targetCtx.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend) {
				LayoutGrid.Column recursiveEdgeColumn;
				// If both ends are recursive-edge bends, the source's column is used.
				if (sourceCtx.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend) {
					recursiveEdgeColumn = sourceCtx.Column;
				} else {
					recursiveEdgeColumn = targetCtx.Column;
				}

				if (recursiveEdgeColumn != null) {
					return recursiveEdgeColumn;
				}
			}

			return null;
		}
	}
}

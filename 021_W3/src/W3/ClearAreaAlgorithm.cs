/*
 * Clears a region of a LayoutGraph by pushing nodes, labels, bends, group borders and grid lines
 * out of it, then reroutes the edges that still run through it. ApplyLayout first rewrites the
 * graph into a helper form. Group nodes become corner and side dummy nodes linked by helper edges
 * that carry insets, grid lines become a lattice of dummy nodes, labels and bends become proxy
 * nodes, and nodes are bundled into Components that are shifted together. The local strategy moves
 * obstacles one by one with ShiftComponent. When IsAreaCleared then fails, it falls back to the
 * global strategy, which splits the graph into a before side and an after side of the area center
 * and pushes them apart. Afterwards grid rows and columns, group bounds, labels and edge paths are
 * written back from the helper positions and the helpers are removed, so the instance fields hold
 * valid state only during ApplyLayout.
 */
namespace W3
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Grid;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Partial;
	using zaldaNia.Layout.Router;
	using zaldaNia.Utils;
	using RoutingStyle = zaldaNia.Layout.Partial.RoutingStyle;
	
	/// <summary>
	/// Holds the layout and strategy given at construction; the remaining instance fields are
	/// assigned inside ApplyLayout and read by the helpers it calls.
	/// </summary>
	internal sealed class ClearAreaAlgorithm : ILayoutAlgorithm
	{
		/// <summary>
		/// Used by GetPrimaryDirections and GetSecondaryDirections when the orientation is none of
		/// the four handled ones. ShiftLocally tries directions in array order and keeps the
		/// earlier one on a full tie.
		/// </summary>
		private static readonly Direction[] AllDirections = new Direction[] {Direction.Up, Direction.Down, Direction.Left, Direction.Right};
		
		/// <summary>
		/// Width and height of every dummy node made by CreateDummyNode, and the thin side of the
		/// minimum-size proxy nodes. It is a mutable static, so a change affects every instance.
		/// </summary>
		internal static double DummySize = 1.0d;
		
		/// <summary>
		/// Fallback insets for edges without an entry in edgeInsets; AddSegment treats an edge with
		/// these insets as a bare segment instead of a padded rectangle.
		/// </summary>
		internal static readonly InsetsD ZeroInsets = new InsetsD(0.0d, 0.0d, 0.0d, 0.0d);
		
		private readonly ClearAreaLayout clearAreaLayout;
		private readonly ClearAreaStrategy strategy;
		/// <summary>
		/// Node to Component map; a node without an entry moves on its own, because
		/// GetComponentNodes then returns a one-node list.
		/// </summary>
		private IMapper<Node, Component> componentMap;
		/// <summary>
		/// Only grid-line links, group side links and their split halves get an entry. IsHelperEdge
		/// tests exactly for an entry, so any edge given insets here is treated as a helper.
		/// </summary>
		private IMapper<Edge, InsetsD?> edgeInsets;
		/// <summary>
		/// Maps each group node and every helper node its GroupInfo creates back to that GroupInfo;
		/// CountOverlaps reads it to charge each group once per trial.
		/// </summary>
		private IMapper<Node, GroupInfo> groupMap;
		/// <summary>
		/// Maps a node-label proxy to the node owning the label, so SplitAndShift classifies the
		/// proxy by its owner's bounds and keeps both on one side.
		/// </summary>
		private IMapper<Node, Node> labelOwners;
		/// <summary>
		/// Margin data found in the context at the start; RestoreNodeMargins puts it back, or
		/// removes the key when there was none.
		/// </summary>
		private IMapper<Node, InsetsD?> originalNodeMargins;
		/// <summary>
		/// Margins produced by LocalClearAreaStrategy.t27t for the duration of the shifting;
		/// cleared by RestoreNodeMargins.
		/// </summary>
		private IMapper<Node, InsetsD?> nodeMargins;
		/// <summary>
		/// One entry per group node replaced by helpers; empty when the graph carries no layout
		/// grid data.
		/// </summary>
		private GroupInfo[] groups;
		/// <summary>
		/// Grid-line lattice indexed [column][row], with one more column and one more row than the
		/// grid has, because the closing lines of the last column and row get their own nodes. Null
		/// when there is no grid.
		/// </summary>
		private Node[][] gridNodes;
		/// <summary>
		/// Four stepped borders of the area in Up, Right, Down, Left order. GetAreaBounds,
		/// TouchesArea and GetRequiredShift rely on that order, and GetSnappedCenter may replace
		/// all four.
		/// </summary>
		private BorderLine[] areaBorders;
		
		internal ClearAreaAlgorithm(ClearAreaLayout layout, ClearAreaStrategy strategy)
		{
			clearAreaLayout = layout;
			this.strategy = strategy;
		}
		
		/// <summary>
		/// Runs the whole pipeline: build the helpers, shift locally or globally, then tear the
		/// helpers down and restore geometry. Later steps read maps filled by earlier ones, so the
		/// steps cannot be reordered freely.
		/// </summary>
		public void ApplyLayout(LayoutGraph graph)
		{
			// Can be switched to true further down when the local attempt leaves the area
			// occupied.
			bool global = strategy == ClearAreaStrategy.Global;
			// Must precede any call to GetAreaBounds or TouchesArea, which read areaBorders. In
			// local mode the borders come from the layout's outline, in global mode from the plain
			// Area rectangle.
			areaBorders = CreateAreaBorders(global);
			edgeInsets = zaldaNia.Utils.Mappers.CreateMapper<Edge, InsetsD?>();
			componentMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Component>();
			// Components are assigned before any helper node exists, so dummy and proxy nodes join
			// a Component only when later code adds them explicitly.
			AssignComponents(graph, clearAreaLayout.ComponentAssignmentStrategy, ClearAreaLayout.ComponentIdDataKey, componentMap);
			clearAreaLayout.GetRouter().SetAdditionalModelMargin(0.0d);
			clearAreaLayout.GetRouter().MakeGroupPortsFree(graph);
			// Only nodes present before any helper is created are marked. Group corners, grid
			// nodes, label proxies and bend dummies created later are not marked true;
			// GetNodeMovement and ShiftGlobally use this to tell real nodes from helpers.
			IMapper<Node, bool> isOriginal = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
			
			foreach (Node node in graph.Nodes)
			{
				isOriginal[node] = true;
			}
			groupMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, GroupInfo>();
			// Removes each group node from the graph and replaces it with helper nodes and
			// inset-carrying helper edges; GroupInfo.Restore undoes this near the end.
			groups = CreateGroupInfos(graph, groupMap, edgeInsets, clearAreaLayout.Spacing);
			labelOwners = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
			// Node-label proxies join their owner's Component, so a label moves with its node.
			YList<Node> labelNodes = CreateNodeLabelProxies(graph);
			// Edge-label proxies are created only when xWCV() holds and the layout's own strategy
			// is not Global. A null array makes every later edge-label step skip.
			EdgeLabelProxy[] edgeLabelProxies = clearAreaLayout.xWCV() && !(clearAreaLayout.ClearAreaStrategy == ClearAreaStrategy.Global) ? CreateEdgeLabelProxies(graph) : null;
			SplitEdge[] splitEdges = null;
			// Collects every edge hidden from here on; UnhideAll is called on it both in the
			// fallback and after shifting.
			LayoutGraphHider hider = new LayoutGraphHider(graph);
			RoutingStyle routingStyle = clearAreaLayout.GetRouter().GetRoutingConfiguration().j2dd();
			// With straight-line routing, edges are not split. Edges whose ends lie in different
			// Components are hidden so they neither block nor drag a shift; those whose ends then
			// move by unequal vectors get their path reset afterwards.
			if (routingStyle == RoutingStyle.StraightLine)
			{
				foreach (Edge edge in graph.Edges)
				{
					if (!IsInsideComponent(edge, componentMap))
					{
						hider.Hide(edge);
					}
				}
			}
			else if (!global)
			{
				// Edges are split only in local mode with non-straight routing. Every bend becomes
				// a dummy node on a chain of edges, so bends can be shifted like nodes.
				splitEdges = SplitEdges(graph, edgeLabelProxies, componentMap);
			}
			if (splitEdges != null)
			{
				for (int i = 0; i < splitEdges.Length; i++)
				{
					// For octilinear or automatic routing, an all-octilinear chain keeps its
					// diagonals: the bend dummies on diagonal pieces are merged into one
					// Component. Any other chain has its non-axis-parallel links that cross
					// Components hidden.
					if (routingStyle == RoutingStyle.Octilinear || routingStyle == RoutingStyle.Automatic)
					{
						if (IsOctilinearPath(splitEdges[i]))
						{
							splitEdges[i].MergeBendComponents(componentMap);
							continue;
						}
					}
					splitEdges[i].HideNonStraightEdges(graph, hider, componentMap);
				}
			}
			LayoutGrid grid = clearAreaLayout.grid;
			double spacing = clearAreaLayout.Spacing;
			// Grid nodes and minimum-size nodes are created after edge splitting, so their links
			// never receive bend dummies.
			gridNodes = CreateGridNodes(graph, grid, edgeInsets, spacing);
			YList<Node> minimumSizeNodes = CreateMinimumSizeNodes(graph, grid, edgeInsets, gridNodes, spacing);
			originalNodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
			// IsHelperEdge is passed to t27t as a delegate; the result replaces the margin data
			// until RestoreNodeMargins.
			nodeMargins = LocalClearAreaStrategy.t27t(graph, originalNodeMargins, Mappers.FromDelegate<Edge, bool>(new DataGetter<Edge, bool>(IsHelperEdge), null));
			IMapper<Node, PointD> originalCenters = graph.CreateNodeDataMap<PointD>();
			IMapper<Edge, YList<PointD>> originalPaths = graph.CreateEdgeDataMap<YList<PointD>>();
			// Only centers are stored (storePaths is false). The snapshot already includes grid,
			// group and bend helpers, so the fallback below resets them as well.
			StoreLayout(graph, originalCenters, originalPaths, false);
			if (!global)
			{
				// The first pass tries only the directions from GetPrimaryDirections; a second
				// pass with the secondary directions runs only when PWCJ() holds.
				ShiftLocally(graph, groupMap, isOriginal, GetPrimaryDirections(clearAreaLayout));
				if (clearAreaLayout.PWCJ())
				{
					ShiftLocally(graph, groupMap, isOriginal, GetSecondaryDirections(clearAreaLayout));
				}
				// If local shifting leaves the area occupied, every change is rolled back and the
				// global strategy takes over, with borders rebuilt from the Area rectangle.
				if (!IsAreaCleared(graph, groupMap))
				{
					foreach (Node node in graph.Nodes)
					{
						PointD center = originalCenters[node];
						node.Layout.SetCenter(center.X, center.Y);
					}
					// Edges hidden for the split step must be visible again before
					// SplitEdge.Restore reinserts the original edges.
					hider.UnhideAll();
					for (int i = 0; splitEdges != null && i < splitEdges.Length; i++)
					{
						splitEdges[i].Restore(componentMap);
					}
					for (int i = 0; edgeLabelProxies != null && i < edgeLabelProxies.Length; i++)
					{
						// The proxy is taken out of its Component before Apply deletes it from the
						// graph, so the Component never lists a removed node. Apply also puts the
						// label at the proxy's rolled-back center.
						Node proxyNode = edgeLabelProxies[i].ProxyNode;
						Component component = componentMap[proxyNode];
						if (component != null)
						{
							component.Remove(proxyNode);
						}
						edgeLabelProxies[i].Apply(graph);
					}
					// Nulling both arrays makes every later proxy and split-edge step skip, since
					// both were already undone.
					edgeLabelProxies = null;
					splitEdges = null;
					global = true;
					areaBorders = CreateAreaBorders(true);
				}
			}
			if (global)
			{
				// ShiftGlobally reports the axis it applied. When it applied one and PWCJ() holds,
				// a second pass runs on the other axis, for example b2mV followed by O2mh.
				ShiftMode result = ShiftGlobally(graph, GetShiftMode(), isOriginal);
				if (result != ShiftMode.v2mk && clearAreaLayout.PWCJ())
				{
					ShiftMode other = result == ShiftMode.b2mV ? ShiftMode.O2mh : ShiftMode.b2mV;
					ShiftGlobally(graph, other, isOriginal);
				}
			}
			// Margins are put back before the teardown, so the final rerouting sees the caller's
			// margins.
			RestoreNodeMargins(graph);
			// From here on the area is tested against the layout's outline, not against the
			// working borders that the shifting may have enlarged.
			areaBorders = clearAreaLayout.AreaOutline;
			foreach (Node node in minimumSizeNodes)
			{
				graph.Remove(node);
			}
			// UpdateGrid reads the grid nodes' centers, so it must run before RemoveGridNodes
			// deletes them.
			UpdateGrid(gridNodes, grid, graph);
			RemoveGridNodes(gridNodes, graph);
			hider.UnhideAll();
			YList<Edge> unchangedEdges = new YList<Edge>();
			// A split edge counts as unchanged only when its source, its target and every bend
			// dummy kept exactly their stored centers. Restore(null) then rebuilds the original
			// path from the current dummy positions without Component bookkeeping.
			if (splitEdges != null)
			{
				for (int i = 0; i < splitEdges.Length; i++)
				{
					if (splitEdges[i].IsUnmoved(originalCenters))
					{
						unchangedEdges.Add(splitEdges[i].OriginalEdge);
					}
					splitEdges[i].Restore(null);
				}
			}
			else
			{
				// Without splitting, an edge is unchanged when both ends moved less than 0.1. With
				// straight-line routing, an edge whose ends moved by different vectors, for
				// example source by (20, 0) and target by (0, 0), gets ResetPath(true); equal
				// vectors leave the path alone here.
				bool straightLine = routingStyle == RoutingStyle.StraightLine;
				foreach (Edge edge in graph.Edges)
				{
					Node source = edge.Source;
					Node target = edge.Target;
					MutableVector2D sourceMove = new MutableVector2D(originalCenters[source], source.Layout.Center);
					MutableVector2D targetMove = new MutableVector2D(originalCenters[target], target.Layout.Center);
					if (sourceMove.Length() < 0.1d && targetMove.Length() < 0.1d)
					{
						unchangedEdges.Add(edge);
					}
					else if (straightLine && !HaveSameOffset(sourceMove, targetMove))
					{
						edge.ResetPath(true);
					}
				}
			}
			// Apply moves each edge label to its proxy's final center and deletes the proxy node.
			for (int i = 0; edgeLabelProxies != null && i < edgeLabelProxies.Length; i++)
			{
				edgeLabelProxies[i].Apply(graph);
			}
			foreach (Node node in labelNodes)
			{
				graph.Remove(node);
			}
			// Each group node is reinserted with bounds spanning its corner helpers, its edges are
			// moved back onto it, and its helper nodes are removed.
			for (int i = 0; i < groups.Length; i++)
			{
				groups[i].Restore();
			}
			graph.DisposeDataMap(originalCenters);
			graph.DisposeDataMap(originalPaths);
			// Unchanged edges are hidden while RemoveCollinearBendsStage runs, so only paths that
			// changed lose their collinear bends.
			foreach (Edge edge in unchangedEdges)
			{
				if (graph.Contains(edge))
				{
					hider.Hide(edge);
				}
			}
			new RemoveCollinearBendsStage().ApplyLayout(graph);
			hider.UnhideAll();
			// The final pass reroutes edges that still cross the outline, only when ConsiderEdges
			// is set and yWCo().Check() is false.
			if (!clearAreaLayout.yWCo().Check() && clearAreaLayout.ConsiderEdges)
			{
				RerouteIntersectingEdges(graph);
			}
		}
		
		/// <summary>
		/// Two move vectors match when their X parts and their Y parts each differ by less than
		/// 0.1.
		/// </summary>
		private static bool HaveSameOffset(MutableVector2D first, MutableVector2D second)
		{
			return System.Math.Abs(first.GetX() - second.GetX()) < 0.1d && System.Math.Abs(first.GetY() - second.GetY()) < 0.1d;
		}
		
		/// <summary>
		/// True when the points share an X or a Y within 0.5, so (0, 0) and (0.4, 80) count as
		/// aligned.
		/// </summary>
		private static bool IsAxisAligned(PointD first, PointD second)
		{
			return System.Math.Abs(first.X - second.X) < 0.5d || System.Math.Abs(first.Y - second.Y) < 0.5d;
		}
		
		internal static bool IsOrthogonal(LineSegment segment)
		{
			return IsAxisAligned(segment.FirstEndPoint, segment.SecondEndPoint);
		}
		
		/// <summary>
		/// True when every consecutive pair from GetPathPoints is axis-aligned within 0.5.
		/// </summary>
		internal static bool IsOrthogonalPath(SplitEdge splitEdge)
		{
			List<PointD> points = splitEdge.GetPathPoints();
			for (int i = 1; i < points.Count; i++)
			{
				PointD point = points[i];
				if (!IsAxisAligned(points[i - 1], point))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Same walk as IsOrthogonalPath, but each segment may also be a diagonal accepted by
		/// IsOctilinearSegment.
		/// </summary>
		internal static bool IsOctilinearPath(SplitEdge splitEdge)
		{
			List<PointD> points = splitEdge.GetPathPoints();
			for (int i = 1; i < points.Count; i++)
			{
				PointD point = points[i];
				if (!IsOctilinearSegment(new LineSegment(points[i - 1], point)))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Applies IsOctilinearSegment to every segment of the edge's current path.
		/// </summary>
		internal static bool IsOctilinear(Edge edge, LayoutGraph graph)
		{
			foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
			{
				if (!IsOctilinearSegment(segment))
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Accepts axis-aligned segments and diagonals whose absolute dx and dy differ by less than
		/// 0.5, so a step of (30, 30.3) passes but (30, 31) does not.
		/// </summary>
		private static bool IsOctilinearSegment(LineSegment segment)
		{
			return IsOrthogonal(segment) || System.Math.Abs(System.Math.Abs(segment.DeltaX) - System.Math.Abs(segment.DeltaY)) < 0.5d;
		}
		
		/// <summary>
		/// Returns borders in Up, Right, Down, Left order. With fromArea they are stepped borders
		/// of the single Area rectangle; otherwise each entry is CreateCopy(false, false) of the
		/// corresponding AreaOutline entry, whose length must not exceed four.
		/// </summary>
		private BorderLine[] CreateAreaBorders(bool fromArea)
		{
			BorderLine[] borders = new BorderLine[4];
			if (fromArea)
			{
				List<BorderLineUtil.Blocker> shapes = new List<BorderLineUtil.Blocker>();
				AddRectangle(shapes, clearAreaLayout.Area.Value);
				borders[0] = BorderLineUtil.CreateSteppedBorderLine(shapes, Direction.Up, true);
				borders[1] = BorderLineUtil.CreateSteppedBorderLine(shapes, Direction.Right, true);
				borders[2] = BorderLineUtil.CreateSteppedBorderLine(shapes, Direction.Down, true);
				borders[3] = BorderLineUtil.CreateSteppedBorderLine(shapes, Direction.Left, true);
			}
			else
			{
				BorderLine[] outline = clearAreaLayout.AreaOutline;
				for (int i = 0; i < outline.Length; i++)
				{
					borders[i] = outline[i].CreateCopy(false, false);
				}
			}
			return borders;
		}
		
		/// <summary>
		/// The area counts as cleared only if three checks pass. FindObstacles without edges must
		/// return nothing. The group named by fWCQ(), after h274 is applied to its helper bounds
		/// with 0.1, must still overlap or touch the area. When EWCi() gives a cell descriptor, its
		/// cells must still cover the area bounds within 0.1.
		/// </summary>
		private bool IsAreaCleared(LayoutGraph graph, IMapper<Node, GroupInfo> groupInfos)
		{
			if (FindObstacles(graph, false).tRP != 0)
			{
				return false;
			}
			RectD areaBounds = GetAreaBounds();
			Node areaGroup = clearAreaLayout.fWCQ();
			if (areaGroup != null && !RectangleOps.OverlapsOrTouches(LocalClearAreaStrategy.h274(groupInfos[areaGroup].GetBounds(), 0.1d), areaBounds))
			{
				return false;
			}
			LayoutGrid.CellDescriptor cellDescriptor = clearAreaLayout.EWCi();
			if (cellDescriptor != null)
			{
				double minX = double.MaxValue;
				double maxX = double.MinValue;
				double minY = double.MaxValue;
				double maxY = double.MinValue;
				// Each cell's span is read from the grid-line nodes: row r runs from the center Y
				// of gridNodes[0][r] to that of gridNodes[0][r + 1], and columns likewise along
				// row 0.
				foreach (LayoutGrid.Cell cell in cellDescriptor.Cells)
				{
					int rowIndex = cell.Row.Index;
					double rowY = gridNodes[0][rowIndex].Layout.CenterY;
					minY = System.Math.Min(minY, rowY);
					maxY = System.Math.Max(maxY, gridNodes[0][rowIndex + 1].Layout.CenterY);
					int columnIndex = cell.Column.Index;
					double columnX = gridNodes[columnIndex][0].Layout.CenterX;
					minX = System.Math.Min(minX, columnX);
					maxX = System.Math.Max(maxX, gridNodes[columnIndex + 1][0].Layout.CenterX);
				}
				return minX - 0.1d <= areaBounds.X && maxX + 0.1d >= areaBounds.X + areaBounds.Width && minY - 0.1d <= areaBounds.Y && maxY + 0.1d >= areaBounds.Y + areaBounds.Height;
			}
			return true;
		}
		
		/// <summary>
		/// Puts the caller's margin mapping back when one existed. When none existed but
		/// nodeMargins was created, the margin key is removed so the temporary data does not remain
		/// in the context.
		/// </summary>
		private void RestoreNodeMargins(LayoutGraph graph)
		{
			if (originalNodeMargins != null)
			{
				graph.Context.AddItemData(LayoutKeys.NodeMarginDataKey, originalNodeMargins);
			}
			else if (nodeMargins != null)
			{
				graph.Context.Remove(LayoutKeys.NodeMarginDataKey);
			}
			nodeMargins = null;
			originalNodeMargins = null;
		}
		
		/// <summary>
		/// Horizontal shifts are ruled out only for the LeftToRight and RightToLeft orientations;
		/// every other value permits them.
		/// </summary>
		private bool AllowsHorizontalShift()
		{
			PartialLayoutOrientation orientation = clearAreaLayout.QWCv();
			return orientation != PartialLayoutOrientation.LeftToRight && !(orientation == PartialLayoutOrientation.RightToLeft);
		}
		
		/// <summary>
		/// Mirrors AllowsHorizontalShift for the TopToBottom and BottomToTop orientations.
		/// </summary>
		private bool AllowsVerticalShift()
		{
			PartialLayoutOrientation orientation = clearAreaLayout.QWCv();
			return orientation != PartialLayoutOrientation.TopToBottom && !(orientation == PartialLayoutOrientation.BottomToTop);
		}
		
		/// <summary>
		/// Maps the two permissions to a mode: both allowed gives e2mp, horizontal only b2mV,
		/// vertical only O2mh, and neither v2mk, which ShiftGlobally treats as doing nothing.
		/// </summary>
		private ShiftMode GetShiftMode()
		{
			bool vertical = AllowsVerticalShift();
			if (AllowsHorizontalShift())
			{
				if (!vertical)
				{
					return ShiftMode.b2mV;
				}
				return ShiftMode.e2mp;
			}
			if (vertical)
			{
				return ShiftMode.O2mh;
			}
			return ShiftMode.v2mk;
		}
		
		/// <summary>
		/// Tries the horizontal split, the vertical split or both, each from the same starting
		/// layout, and keeps the one that leaves fewer crossing edges. It then reroutes those edges
		/// and returns b2mV or O2mh for the axis kept, or v2mk when nothing was done.
		/// </summary>
		private ShiftMode ShiftGlobally(LayoutGraph graph, ShiftMode mode, IMapper<Node, bool> isOriginal)
		{
			// Called for its effect on areaBorders: GetSnappedCenter inside it may replace them
			// with enlarged box borders, which FindObstacles below must already see.
			GetAreaCenter();
			if (mode == ShiftMode.v2mk || FindObstacles(graph, false).tRP == 0)
			{
				return ShiftMode.v2mk;
			}
			IMapper<Node, PointD> nodeLocations = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();
			IMapper<Edge, YList<PointD>> edgePaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<PointD>>();
			// A full snapshot including paths, so the trial on one axis can be undone before the
			// other is tried.
			StoreLayout(graph, nodeLocations, edgePaths, true);
			bool horizontal = mode == ShiftMode.e2mp || mode == ShiftMode.b2mV;
			YList<Edge> horizontalCrossings = horizontal ? SplitAndShift(graph, false) : null;
			// After the horizontal trial, the two layouts are swapped: the graph returns to the
			// snapshot, while nodeLocations and edgePaths keep the horizontal result for a later
			// restore.
			if (horizontal)
			{
				foreach (Node node in graph.Nodes)
				{
					PointD location = nodeLocations[node];
					nodeLocations[node] = node.Layout.Center;
					node.Layout.SetCenter(location.X, location.Y);
				}
				foreach (Edge edge in graph.Edges)
				{
					YList<PointD> path = edgePaths[edge];
					edgePaths[edge] = GraphPathHelpers.GetOriginalPathList(edge);
					GraphPathHelpers.SetPath(edge, path);
				}
			}
			bool vertical = mode == ShiftMode.e2mp || mode == ShiftMode.O2mh;
			YList<Edge> verticalCrossings = vertical ? SplitAndShift(graph, true) : null;
			// The vertical result stays unless there was no vertical trial, or both ran and the
			// vertical one produced strictly more crossing edges. On a tie, for example 3 and 3,
			// the vertical result is kept.
			bool useHorizontal = !vertical || (horizontal && verticalCrossings.Count > horizontalCrossings.Count);
			if (useHorizontal)
			{
				// Writes back the horizontal result saved by the swap above.
				foreach (Node node in graph.Nodes)
				{
					PointD location = nodeLocations[node];
					node.Layout.SetCenter(location.X, location.Y);
				}
				foreach (Edge edge in graph.Edges)
				{
					GraphPathHelpers.SetPath(edge, edgePaths[edge]);
				}
			}
			YList<Edge> crossings = useHorizontal ? horizontalCrossings : verticalCrossings;
			// Only the edges that run between the two sides on the kept axis are rerouted.
			if (crossings != null && crossings.tRP != 0)
			{
				PartialEdgeRerouter router = clearAreaLayout.GetRouter();
				List<EdgeEndRoutingData> routingData = new List<EdgeEndRoutingData>(crossings.Count);
				foreach (Edge edge in crossings)
				{
					EdgeEndRoutingData data = router.GetExtendedEdgeInfo(edge);
					bool sourceIsHelper = !isOriginal[edge.Source];
					bool targetIsHelper = !isOriginal[edge.Target];
					LayoutPortCandidate sourceCandidate = data.GetSourcePortCandidate();
					LayoutPortCandidate targetCandidate = data.GetTargetPortCandidate();
					// When a helper end node carries a port candidate flagged by IsConcrete, that end
					// is pinned to its current offset. This keeps the router from moving the port
					// along a group side or grid line.
					if ((sourceIsHelper && sourceCandidate != null && sourceCandidate.IsConcrete) || (targetIsHelper && targetCandidate != null && targetCandidate.IsConcrete))
					{
						EdgeEndRoutingData copy = data.CreateCopy();
						if (sourceIsHelper && sourceCandidate != null && sourceCandidate.IsConcrete)
						{
							PointD sourceOffset = edge.SourcePortOffset;
							copy.SetSourcePortCandidate(LayoutPortCandidate.CreateFixed(sourceCandidate.Side, sourceOffset, sourceCandidate.Cost, 1, null));
						}
						if (targetIsHelper && targetCandidate != null && targetCandidate.IsConcrete)
						{
							PointD targetOffset = edge.TargetPortOffset;
							copy.SetTargetPortCandidate(LayoutPortCandidate.CreateFixed(targetCandidate.Side, targetOffset, targetCandidate.Cost, 1, null));
						}
						routingData.Add(copy);
					}
					else
					{
						routingData.Add(data);
					}
				}
				// Before routing, grid positions are updated and each group node is reinserted
				// with bounds taken from its helpers, so the router sees the shifted grid and
				// groups. The groups are removed again afterwards, because the remaining steps
				// work on the helpers.
				UpdateGrid(gridNodes, clearAreaLayout.grid, graph);
				for (int i = 0; i < groups.Length; i++)
				{
					groups[i].Reinsert();
				}
				// Isolated helper nodes are hidden during routing; nodes that existed on entry
				// stay visible even with no edges.
				LayoutGraphHider hider = new LayoutGraphHider(graph);
				foreach (Node node in graph.Nodes)
				{
					if (node.Degree == 0 && !isOriginal[node])
					{
						hider.Hide(node);
					}
				}
				RouteEdges(routingData);
				hider.UnhideAll();
				for (int i = 0; i < groups.Length; i++)
				{
					groups[i].Remove();
				}
			}
			if (!useHorizontal)
			{
				return ShiftMode.O2mh;
			}
			return ShiftMode.b2mV;
		}
		
		private static void StoreLayout(LayoutGraph graph, IMapper<Node, PointD> nodeLocations, IMapper<Edge, YList<PointD>> edgePaths, bool storePaths)
		{
			foreach (Node node in graph.Nodes)
			{
				nodeLocations[node] = node.Layout.Center;
			}
			if (storePaths)
			{
				foreach (Edge edge in graph.Edges)
				{
					edgePaths[edge] = GraphPathHelpers.GetOriginalPathList(edge);
				}
			}
		}
		
		/// <summary>
		/// Classifies whole Components only when the graph has no layout grid data and
		/// clearAreaLayout.grid is null or has a single column (horizontal split) or a single row
		/// (vertical split). Otherwise nodes are classified one by one.
		/// </summary>
		private bool UseComponentBounds(LayoutGraph graph, bool vertical)
		{
			if (GraphPathHelpers.HasLayoutGrid(graph))
			{
				return false;
			}
			LayoutGrid grid = clearAreaLayout.grid;
			if (grid == null)
			{
				return true;
			}
			if (!vertical)
			{
				return grid.GetColumns().Count == 1;
			}
			return grid.GetRows().Count == 1;
		}
		
		/// <summary>
		/// Union of the plain layout bounds, without margins or labels; a single node skips the
		/// union, and an empty list yields null.
		/// </summary>
		private RectD? GetBounds(YList<Node> nodes)
		{
			if (nodes.Count == 1)
			{
				return nodes.First.Layout.Bounds;
			}
			RectD? bounds = null;
			foreach (Node node in nodes)
			{
				RectD nodeBounds = node.Layout.Bounds;
				bounds = Union(bounds, nodeBounds);
			}
			return bounds;
		}
		
		/// <summary>
		/// Arithmetic mean of the node centers; (0, 0) and (10, 20) give (5, 10).
		/// </summary>
		private PointD GetCenter(YList<Node> nodes)
		{
			if (nodes.Count == 1)
			{
				return nodes.First.Layout.Center;
			}
			double sumX = 0.0d;
			double sumY = 0.0d;
			foreach (Node node in nodes)
			{
				PointD center = node.Layout.Center;
				sumX += center.X;
				sumY += center.Y;
			}
			return new PointD(sumX / nodes.Count, sumY / nodes.Count);
		}
		
		/// <summary>
		/// For one node, its own neighbour list is returned. For several, each neighbour is
		/// collected once, and members of the list are excluded through the seeded set.
		/// </summary>
		private ILinkedItemEnumerable<Node> GetNeighbors(YList<Node> nodes)
		{
			if (nodes.Count == 1)
			{
				return nodes.First.Neighbors;
			}
			YList<Node> neighbors = new YList<Node>();
			HashSet<Node> seen = new HashSet<Node>(nodes);
			foreach (Node node in nodes)
			{
				foreach (Node neighbor in node.Neighbors)
				{
					if (seen.Add(neighbor))
					{
						neighbors.Add(neighbor);
					}
				}
			}
			return neighbors;
		}
		
		/// <summary>
		/// Returns the node's Component list itself when it has one, so changes to the result would
		/// change the Component; otherwise a new list holding only the node.
		/// </summary>
		private static YList<Node> GetComponentNodes(Node node, IMapper<Node, Component> components)
		{
			Component component = components[node];
			if (component != null)
			{
				return component.Nodes;
			}
			return new YList<Node>(node);
		}
		
		/// <summary>
		/// The first node stands for its whole group in the priority queue; nodeToGroup maps every
		/// member back to the group.
		/// </summary>
		private static Node GetRepresentative(YList<Node> nodes)
		{
			return nodes.First;
		}
		
		/// <summary>
		/// Every node is mapped to the same list instance, so a single lookup recovers the whole
		/// group.
		/// </summary>
		private static void MapNodesToList(YList<Node> nodes, IMapper<Node, YList<Node>> nodeToList)
		{
			foreach (Node node in nodes)
			{
				nodeToList[node] = nodes;
			}
		}
		
		/// <summary>
		/// Splits the nodes into a before side and an after side of the area center along one axis
		/// (Y when vertical). It moves the before side away from the area and the after side away
		/// from the before side, and returns the non-helper edges whose ends end up on different
		/// sides.
		/// </summary>
		private YList<Edge> SplitAndShift(LayoutGraph graph, bool vertical)
		{
			PointD center = GetAreaCenter();
			RectD area = GetAreaBounds(0.1d);
			var undecided = new YList<YList<Node>>();
			var handled = new HashSet<Node>();
			IMapper<Node, YList<Node>> nodeToGroup = graph.CreateNodeDataMap<YList<Node>>();
			IMapper<Node, YList<Node>> nodeToSide = graph.CreateNodeDataMap<YList<Node>>();
			YList<Node> before = new YList<Node>();
			YList<Node> after = new YList<Node>();
			// In per-component mode, a whole Component goes to a side only if its bounds overlap
			// the area across the axis and lie entirely on one side of the center; anything else
			// is undecided.
			bool useComponentBounds = UseComponentBounds(graph, vertical);
			
			foreach (Node node in graph.Nodes)
			{
				if (!handled.Contains(node))
				{
					YList<Node> component = GetComponentNodes(node, componentMap);
					W3.CollectionUtil.AddAll(handled, component);
					MapNodesToList(component, nodeToGroup);
					if (useComponentBounds)
					{
						RectD bounds = GetBounds(component).Value;
						if (IsBeforeArea(bounds, vertical, area))
						{
							AddToPartition(before, component, nodeToSide);
						}
						else if (IsAfterArea(bounds, vertical, area))
						{
							AddToPartition(after, component, nodeToSide);
						}
						else
						{
							undecided.Add(component);
						}
					}
					else
					{
						// In per-node mode, members are placed by their owner's bounds. A
						// Component with members on one side plus straddling ones goes wholly to
						// that side. One with members on both sides is split, its straddling
						// members forming a separate undecided group. One with only straddling
						// members stays undecided.
						var beforeNodes = new YList<Node>();
						var afterNodes = new YList<Node>();
						var middleNodes = new YList<Node>();
						foreach (Node member in component)
						{
							RectD bounds = GetOwnerBounds(member);
							if (IsBefore(bounds, vertical, center))
							{
								beforeNodes.Add(member);
							}
							else if (IsAfter(bounds, vertical, center))
							{
								afterNodes.Add(member);
							}
							else
							{
								middleNodes.Add(member);
							}
						}
						if (afterNodes.tRP == 0)
						{
							if (beforeNodes.tRP == 0)
							{
								undecided.Add(middleNodes);
							}
							else
							{
								AddToPartition(before, beforeNodes, nodeToSide);
								AddToPartition(before, middleNodes, nodeToSide);
							}
						}
						else if (beforeNodes.tRP == 0)
						{
							AddToPartition(after, afterNodes, nodeToSide);
							AddToPartition(after, middleNodes, nodeToSide);
						}
						else
						{
							AddToPartition(before, beforeNodes, nodeToSide);
							// Split parts get their own nodeToGroup entries, replacing the
							// whole-Component mapping set above.
							MapNodesToList(beforeNodes, nodeToGroup);
							AddToPartition(after, afterNodes, nodeToSide);
							MapNodesToList(afterNodes, nodeToGroup);
							if (middleNodes.tRP != 0)
							{
								undecided.Add(middleNodes);
								MapNodesToList(middleNodes, nodeToGroup);
							}
						}
					}
				}
			}
			// Undecided groups are queued min-first on maxPriority minus (decided neighbours ×
			// undecidedCount − undecided neighbours), so groups with more decided neighbours come
			// out first. With 10 nodes and 3 groups, 4 neighbours with 1 undecided give 30 − 8 =
			// 22, and 2 neighbours all decided give 30 − 6 = 24, so the first group is taken
			// first.
			var queue = new NodePriorityQueue(graph);
			int nodeCount = graph.Nodes.Count;
			int undecidedCount = undecided.Count;
			double maxPriority = nodeCount * undecidedCount;
			foreach (YList<Node> group in undecided)
			{
				int unassigned = 0;
				ILinkedItemEnumerable<Node> neighbors = GetNeighbors(group);
				foreach (Node neighbor in neighbors)
				{
					if (nodeToSide[neighbor] == null)
					{
						unassigned++;
					}
				}
				double priority = (neighbors.Count - unassigned) * undecidedCount - unassigned;
				queue.Add(GetRepresentative(group), maxPriority - priority);
			}
			
			// Groups are decided one at a time, and each decision is visible to later groups
			// through nodeToSide.
			while (!queue.Empty)
			{
				Node representative = queue.RemoveMin();
				YList<Node> group = nodeToGroup[representative];
				RectD bounds = GetBounds(group).Value;
				int beforeCount = 0;
				int afterCount = 0;
				foreach (Node neighbor in GetNeighbors(group))
				{
					Node neighborRepresentative = GetRepresentative(nodeToGroup[neighbor]);
					YList<Node> side = nodeToSide[neighbor];
					if (ReferenceEquals(before, side))
					{
						beforeCount++;
					}
					else if (ReferenceEquals(after, side))
					{
						afterCount++;
					}
					else if (queue.Contains(neighborRepresentative))
					{
						// An undecided neighbour's key drops by undecidedCount, moving it ahead,
						// since it is about to gain a decided neighbour.
						queue.DecreasePriority(neighborRepresentative, queue.GetPriority(neighborRepresentative) - undecidedCount);
					}
				}
				int balance = beforeCount - afterCount;
				bool isBefore = IsBefore(bounds, vertical, center);
				bool isAfter = IsAfter(bounds, vertical, center);
				// Rules in order: join a side that already holds a neighbour if the group lies
				// wholly on that side; else follow the neighbour majority; else the group's own
				// position; else compare its mean center with the area center, where a tie goes to
				// after.
				YList<Node> target;
				if (beforeCount > 0 & isBefore)
				{
					target = before;
				}
				else if (afterCount > 0 & isAfter)
				{
					target = after;
				}
				else if (balance > 0)
				{
					target = before;
				}
				else if (balance < 0)
				{
					target = after;
				}
				else if (isBefore)
				{
					target = before;
				}
				else if (isAfter)
				{
					target = after;
				}
				else
				{
					PointD groupCenter = GetCenter(group);
					if (vertical)
					{
						target = groupCenter.Y < center.Y ? before : after;
					}
					else
					{
						target = groupCenter.X < center.X ? before : after;
					}
				}
				AddToPartition(target, group, nodeToSide);
			}
			// nodeToGroup is released here; nodeToSide is still needed for finding crossing edges.
			graph.DisposeDataMap(nodeToGroup);
			double gridSpacing = clearAreaLayout.GridSpacing;
			// The before side's leading border is compared with the area's Up or Left border,
			// keeping 5 units of clearance. With an overlap of −12 and grid spacing 10, SnapUp
			// gives −20, and the before side moves 20 units up or left.
			BorderLine beforeBorder = CreateBorderLine(GetComponentShapes(before, graph), vertical ? Direction.Down : Direction.Right);
			double overlap = beforeBorder.GetDistanceTo(areaBorders[vertical ? 0 : 3]) - 5.0d;
			if (overlap < 0.0d)
			{
				double shift = SnapUp(overlap, gridSpacing);
				beforeBorder.AddValueOffset(shift);
				LayoutGeometry.MoveNodes(graph, before, vertical ? 0.0d : shift, vertical ? shift : 0.0d);
			}
			BorderLine afterBorder = CreateBorderLine(GetComponentShapes(after, graph), vertical ? Direction.Up : Direction.Left);
			// The before border, already moved by that shift, is merged with the area's Down or
			// Right border. The after side must therefore clear both, again with 5 units of
			// clearance; a negative gap is snapped away from zero and applied with its sign
			// flipped.
			beforeBorder.MergeWithMax(areaBorders[vertical ? 2 : 1]);
			double gap = beforeBorder.GetDistanceTo(afterBorder) - 5.0d;
			if (gap < 0.0d)
			{
				double shift = SnapUp(gap, gridSpacing);
				LayoutGeometry.MoveNodes(graph, after, vertical ? 0.0d : -shift, vertical ? -shift : 0.0d);
			}
			YList<Edge> crossingEdges = new YList<Edge>();
			foreach (Edge edge in graph.Edges)
			{
				// Any non-helper edge whose ends carry different side lists is returned for
				// rerouting.
				if (!IsHelperEdge(edge) && !ReferenceEquals(nodeToSide[edge.Source], nodeToSide[edge.Target]))
				{
					crossingEdges.Add(edge);
				}
			}
			graph.DisposeDataMap(nodeToSide);
			return crossingEdges;
		}
		
		/// <summary>
		/// Label proxies report their owner's bounds, so a proxy and its owner are classified
		/// alike; every other node reports its own bounds.
		/// </summary>
		private RectD GetOwnerBounds(Node node)
		{
			Node owner = labelOwners[node];
			if (owner != null)
			{
				return owner.Layout.Bounds;
			}
			return node.Layout.Bounds;
		}
		
		/// <summary>
		/// Before means the bounds end at or above (or left of) the center. With center Y 100,
		/// bounds at Y 60 with height 40 end at 100 and count as before.
		/// </summary>
		private static bool IsBefore(RectD bounds, bool vertical, PointD center)
		{
			if (vertical)
			{
				return bounds.Y + bounds.Height <= center.Y;
			}
			return bounds.X + bounds.Width <= center.X;
		}
		
		/// <summary>
		/// After means the bounds start at or below (or right of) the center; bounds that straddle
		/// it are neither before nor after.
		/// </summary>
		private static bool IsAfter(RectD bounds, bool vertical, PointD center)
		{
			if (vertical)
			{
				return bounds.Y >= center.Y;
			}
			return bounds.X >= center.X;
		}
		
		/// <summary>
		/// Also requires the bounds to overlap the area across the split axis, so a component lying
		/// beside the area stays undecided.
		/// </summary>
		private static bool IsBeforeArea(RectD bounds, bool vertical, RectD area)
		{
			if (vertical)
			{
				return OverlapsHorizontally(bounds, area) && IsBefore(bounds, vertical, CenterOf(area));
			}
			return OverlapsVertically(bounds, area) && IsBefore(bounds, vertical, CenterOf(area));
		}
		
		/// <summary>
		/// Touching intervals count: a first box ending at Y 50 and a second starting at 50
		/// overlap.
		/// </summary>
		private static bool OverlapsVertically(RectD first, RectD second)
		{
			double firstTop = first.Y;
			double firstBottom = first.Y + first.Height;
			double secondTop = second.Y;
			double secondBottom = second.Y + second.Height;
			return !(firstBottom < secondTop) && !(secondBottom < firstTop);
		}
		
		private static bool OverlapsHorizontally(RectD first, RectD second)
		{
			double firstLeft = first.X;
			double firstRight = first.X + first.Width;
			double secondLeft = second.X;
			double secondRight = second.X + second.Width;
			return !(firstRight < secondLeft) && !(secondRight < firstLeft);
		}
		
		private static bool IsAfterArea(RectD bounds, bool vertical, RectD area)
		{
			if (vertical)
			{
				return OverlapsHorizontally(bounds, area) && IsAfter(bounds, vertical, CenterOf(area));
			}
			return OverlapsVertically(bounds, area) && IsAfter(bounds, vertical, CenterOf(area));
		}
		
		/// <summary>
		/// Returns the center of the area bounds, with two possible pulls through GetSnappedCenter,
		/// both of which may change areaBorders. When fWCQ() names a group, the center is pulled
		/// into that group's inner bounds shrunk by one. When EWCi() names cells, it is pulled into
		/// the cells' inner region excluding paddings, shrunk by one.
		/// </summary>
		private PointD GetAreaCenter()
		{
			Node areaGroup = clearAreaLayout.fWCQ();
			RectD areaBounds = GetAreaBounds();
			PointD center = CenterOf(areaBounds);
			if (areaGroup != null)
			{
				// Grow with −1 shrinks by one unit on every side.
				RectD inner = Grow(groupMap[areaGroup].GetInnerBounds(), -1.0d);
				return GetSnappedCenter(inner, center, areaBounds);
			}
			if (clearAreaLayout.EWCi() != null)
			{
				double left = double.MaxValue;
				double right = double.MinValue;
				double top = double.MaxValue;
				double bottom = double.MinValue;
				foreach (LayoutGrid.Cell cell in clearAreaLayout.EWCi().Cells)
				{
					LayoutGrid.Column column = cell.Column;
					LayoutGrid.Row row = cell.Row;
					left = System.Math.Min(left, column.Position + column.LeftPadding);
					top = System.Math.Min(top, row.Position + row.TopPadding);
					right = System.Math.Max(right, column.Position + column.Width - column.RightPadding);
					bottom = System.Math.Max(bottom, row.Position + row.Height - row.BottomPadding);
				}
				// Rows and columns contribute their padded inner span; a column at 100 with width
				// 50 and paddings of 5 spans 105 to 145.
				var cellBounds = Grow(new RectD(left, top, right - left, bottom - top), -1.0d);
				return GetSnappedCenter(cellBounds, center, areaBounds);
			}
			return center;
		}
		
		/// <summary>
		/// A center inside target is kept; otherwise it is moved into target by grid multiples. If
		/// that point lies outside the area borders, all four borders are replaced by plain boxes
		/// around the area bounds enlarged to contain it, so later area tests include the new
		/// center.
		/// </summary>
		private PointD GetSnappedCenter(RectD target, PointD center, RectD areaBounds)
		{
			if (RectangleOps.Contains(target, center))
			{
				return center;
			}
			PointD snapped = SnapInto(center, target, clearAreaLayout.GridSpacing);
			if (BorderLineUtil.PointIntersects(snapped, areaBorders))
			{
				return snapped;
			}
			RectD enlarged = Enlarge(areaBounds, snapped);
			areaBorders[0] = BorderLineUtil.CreateBoxBorderLine(enlarged, Direction.Up);
			areaBorders[1] = BorderLineUtil.CreateBoxBorderLine(enlarged, Direction.Right);
			areaBorders[2] = BorderLineUtil.CreateBoxBorderLine(enlarged, Direction.Down);
			areaBorders[3] = BorderLineUtil.CreateBoxBorderLine(enlarged, Direction.Left);
			return snapped;
		}
		
		/// <summary>
		/// Smallest rectangle covering both the bounds and the point.
		/// </summary>
		private static RectD Enlarge(RectD bounds, PointD point)
		{
			double left = System.Math.Min(bounds.X, point.X);
			double right = System.Math.Max(bounds.X + bounds.Width, point.X);
			double top = System.Math.Min(bounds.Y, point.Y);
			double bottom = System.Math.Max(bounds.Y + bounds.Height, point.Y);
			return new RectD(left, top, right - left, bottom - top);
		}
		
		/// <summary>
		/// Expands each side by amount; negative amounts shrink, so a 10 by 10 box grown by −1
		/// becomes 8 by 8.
		/// </summary>
		internal static RectD Grow(RectD bounds, double amount)
		{
			return new RectD(bounds.X - amount, bounds.Y - amount, bounds.Width + 2.0d * amount, bounds.Height + 2.0d * amount);
		}
		
		private static PointD SnapInto(PointD point, RectD bounds, double gridSpacing)
		{
			return MoveInto(point, bounds.X, bounds.Y, bounds.Width, bounds.Height, gridSpacing);
		}
		
		/// <summary>
		/// Each coordinate outside the range moves inward by its distance rounded up to the grid,
		/// so it may overshoot. X 5 with the range starting at 12 and grid 10 becomes 15; with grid
		/// 0 it becomes 12.
		/// </summary>
		private static PointD MoveInto(PointD point, double x, double y, double width, double height, double gridSpacing)
		{
			double newX;
			if (point.X < x)
			{
				newX = point.X + SnapUp(x - point.X, gridSpacing);
			}
			else if (point.X > x + width)
			{
				newX = point.X - SnapUp(point.X - x - width, gridSpacing);
			}
			else
			{
				newX = point.X;
			}
			double newY;
			if (point.Y < y)
			{
				newY = point.Y + SnapUp(y - point.Y, gridSpacing);
			}
			else if (point.Y > y + height)
			{
				newY = point.Y - SnapUp(point.Y - y - height, gridSpacing);
			}
			else
			{
				newY = point.Y;
			}
			return new PointD(newX, newY);
		}
		
		/// <summary>
		/// User component ids take precedence over the strategy. With no ids and a strategy other
		/// than Clustering or Connected, no node gets a Component, so every node moves alone.
		/// </summary>
		internal static void AssignComponents(LayoutGraph graph, ComponentAssignmentStrategy assignmentStrategy, NodeDataKey<object> componentIdKey, IMapper<Node, Component> components)
		{
			IMapper<Node, object> componentIds = graph.Context.GetItemData(componentIdKey);
			if (componentIds != null)
			{
				AssignUserComponents(graph, components, componentIds);
				return;
			}
			if (assignmentStrategy == ComponentAssignmentStrategy.Clustering)
			{
				AssignClusters(graph, components);
				return;
			}
			if (assignmentStrategy == ComponentAssignmentStrategy.Connected)
			{
				AssignConnectedComponents(graph, components);
			}
		}
		
		/// <summary>
		/// Edges selected by the two PartialLayout hide helpers are hidden first, so connectivity
		/// is computed without them; they are unhidden at the end.
		/// </summary>
		private static void AssignConnectedComponents(LayoutGraph graph, IMapper<Node, Component> components)
		{
			LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			oXNU groupingHelper = new oXNU(grouping);
			LayoutGraphHider hider = new LayoutGraphHider(graph);
			PartialLayout.HideIntraComponentPartialEdges(graph, hider, grouping, groupingHelper);
			PartialLayout.HideEdgesCrossingClusterBorders(graph, hider);
			foreach (YList<Node> nodes in W3.GraphConnectivity.FindConnectedComponents(graph, null))
			{
				// A Component built from a given list has no cell entries, so Component.Remove
				// falls back to a list search for these nodes.
				Component component = new Component(nodes);
				foreach (Node node in nodes)
				{
					components[node] = component;
				}
			}
			hider.UnhideAll();
		}
		
		/// <summary>
		/// Hides the same edges as AssignConnectedComponents, runs edge betweenness clustering with
		/// between 1 and the node count of clusters, and gives each cluster id one Component.
		/// </summary>
		private static void AssignClusters(LayoutGraph graph, IMapper<Node, Component> components)
		{
			LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			oXNU groupingHelper = new oXNU(grouping);
			LayoutGraphHider hider = new LayoutGraphHider(graph);
			PartialLayout.HideIntraComponentPartialEdges(graph, hider, grouping, groupingHelper);
			PartialLayout.HideEdgesCrossingClusterBorders(graph, hider);
			IMapper<Node, int> clusterIds = graph.CreateNodeDataMap<int>();
			ClusteringAlgorithms.EdgeBetweennessClustering(graph, clusterIds, false, 1, graph.Nodes.Count, null);
			Dictionary<int, Component> clusters = new Dictionary<int, Component>();
			foreach (Node node in graph.Nodes)
			{
				int clusterId = clusterIds[node];
				Component component = DictionaryOps.GetOrDefault(clusters, clusterId);
				if (component == null)
				{
					component = new Component();
					clusters[clusterId] = component;
				}
				component.Add(node);
				components[node] = component;
			}
			hider.UnhideAll();
		}
		
		/// <summary>
		/// Nodes whose key is null get no Component; nodes with keys that are equal by Equals share
		/// one.
		/// </summary>
		private static void AssignUserComponents(LayoutGraph graph, IMapper<Node, Component> components, IMapper<Node, object> componentIds)
		{
			IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
			var componentsByKey = new Myk<object, Component>();
			foreach (Node node in graph.Nodes)
			{
				object key = GetComponentKey(node, componentIds, cellDescriptors);
				if (key != null)
				{
					Component component = componentsByKey[key];
					if (component == null)
					{
						component = new Component();
						componentsByKey[key] = component;
					}
					component.Add(node);
					components[node] = component;
				}
			}
		}
		
		/// <summary>
		/// A group node or a node without an id yields null. The bare id is used only when the node
		/// has no parent and no fixed cell; otherwise a ComponentKey of id, parent and cell is
		/// used, so the same id in two different groups or cells gives two Components.
		/// </summary>
		private static object GetComponentKey(Node node, IMapper<Node, object> componentIds, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
		{
			object componentId = componentIds[node];
			if (componentId == null || node.Graph.IsGroupNode(node))
			{
				return null;
			}
			LayoutGrid.CellDescriptor cell = cellDescriptors != null ? cellDescriptors[node] : null;
			Node parent = node.Graph.GetParent(node);
			if (cell == null || cell.IsDynamic)
			{
				if (parent == null)
				{
					return componentId;
				}
			}
			return new ComponentKey(componentId, parent, cell);
		}
		
		/// <summary>
		/// Collects every edge whose path or labels still cross the area. When tWC1() supplies a
		/// list, the edges are appended to it and left for its owner to route; otherwise they are
		/// routed here at once.
		/// </summary>
		private void RerouteIntersectingEdges(LayoutGraph graph)
		{
			if (graph.Edges.Count == 0)
			{
				return;
			}
			RectD area = GetAreaBounds(0.1d);
			List<EdgeEndRoutingData> pending = clearAreaLayout.tWC1();
			List<EdgeEndRoutingData> routingData = pending ?? new List<EdgeEndRoutingData>();
			PartialEdgeRerouter router = clearAreaLayout.GetRouter();
			foreach (Edge edge in graph.Edges)
			{
				if (IntersectsArea(edge, area))
				{
					routingData.Add(router.GetExtendedEdgeInfo(edge));
				}
			}
			// The identity test tells the two cases apart, since routingData differs from pending
			// only when pending was null.
			if (!ReferenceEquals(pending, routingData))
			{
				RouteEdges(routingData);
			}
		}
		
		/// <summary>
		/// Each segment and each label is tested first against the rectangle with 0.1 margin and
		/// then against the stepped borders; both tests must agree for a hit.
		/// </summary>
		private bool IntersectsArea(Edge edge, RectD area)
		{
			foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
			{
				if (LineSegment.BoxIntersectsSegment(area, segment.FirstEndPoint, segment.SecondEndPoint) && BorderLineUtil.SegmentIntersects(segment, areaBorders))
				{
					return true;
				}
			}
			foreach (EdgeLabel label in edge.Labels)
			{
				IOrientedRectangle labelLayout = label.Layout;
				if (area.Intersects(labelLayout, 0.0d) && BorderLineUtil.RectangleIntersects(labelLayout, areaBorders))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// The router gets the area with 0.1 margin and the monotonic restriction derived from the
		/// partial layout orientation.
		/// </summary>
		private void RouteEdges(List<EdgeEndRoutingData> routingData)
		{
			clearAreaLayout.GetRouter().RouteEdges(routingData, clearAreaLayout, GetAreaBounds(0.1d), GetMonotonicRestriction());
		}
		
		/// <summary>
		/// Vertical flows restrict paths vertically and horizontal flows horizontally; any other
		/// orientation imposes no restriction.
		/// </summary>
		private MonotonicPathRestrictions GetMonotonicRestriction()
		{
			switch (clearAreaLayout.QWCv())
			{
				case PartialLayoutOrientation.TopToBottom:
				case PartialLayoutOrientation.BottomToTop:
					return MonotonicPathRestrictions.Vertical;
				case PartialLayoutOrientation.LeftToRight:
				case PartialLayoutOrientation.RightToLeft:
					return MonotonicPathRestrictions.Horizontal;
				default:
					return MonotonicPathRestrictions.None;
			}
		}
		
		/// <summary>
		/// Moves obstacles out of the area one at a time, nearest to the center first. For each
		/// obstacle, every permitted direction is tried, scored and undone; the best is then
		/// applied for real and recorded in nodeLocations, so later trials and costs start from the
		/// updated layout.
		/// </summary>
		private bool ShiftLocally(LayoutGraph graph, IMapper<Node, GroupInfo> groupInfos, IMapper<Node, bool> isOriginal, Direction[] directions)
		{
			PointD center = GetAreaCenter();
			YList<Obstacle> obstacles = FindObstacles(graph, clearAreaLayout.ConsiderEdges);
			// With tRP at zero, the method returns false before storing anything.
			if (obstacles.tRP == 0)
			{
				return false;
			}
			// The sort axis depends on whether KPz.YOg holds for the first direction.
			obstacles.Sort(new ObstacleComparer(center, KPz.YOg(directions[0])));
			bool straightLine = clearAreaLayout.GetRouter().GetRoutingConfiguration().j2dd() == RoutingStyle.StraightLine;
			IMapper<Node, PointD> nodeLocations = graph.CreateNodeDataMap<PointD>();
			IMapper<Edge, YList<PointD>> edgePaths = graph.CreateEdgeDataMap<YList<PointD>>();
			// Paths are stored only for straight-line routing, since only then are edge paths
			// restored after a trial.
			StoreLayout(graph, nodeLocations, edgePaths, straightLine);
			HashSet<Node> moved = new HashSet<Node>();
			foreach (Obstacle obstacle in obstacles)
			{
				// Nodes already moved along with an earlier obstacle are skipped.
				if (moved.Add(obstacle.GetNode()))
				{
					Direction? bestDirection;
					bestDirection = null;
					double bestOverlaps = double.MaxValue;
					double bestCost = double.MaxValue;
					YList<Node> start = new YList<Node>(obstacle.GetNode());
					for (int i = 0; i < directions.Length; i++)
					{
						Direction direction = directions[i];
						if (obstacle.CanMove(direction))
						{
							PointD componentCenter = GetDependentCenter(start, graph, direction);
							// Among directions where KPz.YOg holds, Right qualifies only when the
							// dependent nodes' mean X exceeds the area center X, and the others
							// only when it does not; KPz.wO7 directions compare Y with Down the
							// same way. With the area center at X 100 and a group at X 150, Right
							// qualifies.
							bool movesAway = (KPz.YOg(direction) && (direction == Direction.Right) == (center.X < componentCenter.X)) || (KPz.wO7(direction) && (direction == Direction.Down) == (center.Y < componentCenter.Y));
							if (!movesAway)
							{
								continue;
							}
							// Each trial shift is applied to the graph, scored, and then undone
							// from nodeLocations.
							YList<Node> shifted = ShiftComponent(start, graph, direction);
							if (shifted != null)
							{
								double overlaps = CountOverlaps(shifted, graph, groupInfos);
								double cost = GetMovementCost(shifted, nodeLocations, isOriginal);
								// Fewer overlaps win, and cost only breaks exact ties; an earlier
								// direction keeps a tie on both.
								if (overlaps < bestOverlaps || (overlaps == bestOverlaps && cost < bestCost))
								{
									bestOverlaps = overlaps;
									bestCost = cost;
									bestDirection = direction;
								}
								// Undo: every shifted node gets its stored center back, and with
								// straight-line routing its out-edges get their stored paths.
								foreach (Node node in shifted)
								{
									PointD location = nodeLocations[node];
									node.Layout.SetCenter(location.X, location.Y);
									if (straightLine)
									{
										foreach (Edge edge in node.OutEdges)
										{
											GraphPathHelpers.SetPath(edge, edgePaths[edge]);
										}
									}
								}
							}
						}
					}
					if (bestDirection.HasValue)
					{
						// The best direction is run again on the just-restored layout, not
						// replayed from the trial.
						YList<Node> shifted = ShiftComponent(start, graph, bestDirection.Value);
						if (shifted != null)
						{
							foreach (Node node in shifted)
							{
								// Committed positions become the new baseline, and every shifted
								// node is marked so it is not handled again as an obstacle.
								nodeLocations[node] = node.Layout.Center;
								moved.Add(node);
								if (straightLine)
								{
									foreach (Edge edge in node.OutEdges)
									{
										edgePaths[edge] = GraphPathHelpers.GetOriginalPathList(edge);
									}
								}
							}
						}
					}
				}
			}
			graph.DisposeDataMap(nodeLocations);
			graph.DisposeDataMap(edgePaths);
			return true;
		}
		
		internal static PointD CenterOf(RectD bounds)
		{
			return new PointD(bounds.X + bounds.Width * 0.5d, bounds.Y + bounds.Height * 0.5d);
		}
		
		/// <summary>
		/// Mean center of everything that would move with start in that direction, computed with no
		/// exclusion set.
		/// </summary>
		private PointD GetDependentCenter(YList<Node> start, LayoutGraph graph, Direction direction)
		{
			double sumX = 0.0d;
			double sumY = 0.0d;
			YList<Node> nodes = CollectDependentNodes(start, graph, direction, null, componentMap);
			foreach (Node node in nodes)
			{
				PointD center = node.Layout.Center;
				sumX += center.X;
				sumY += center.Y;
			}
			return new PointD(sumX / nodes.Count, sumY / nodes.Count);
		}
		
		private RectD GetAreaBounds()
		{
			return GetAreaBounds(0.0d);
		}
		
		/// <summary>
		/// Reads the extremes of the four stepped borders (top from Up's minimum, bottom from
		/// Down's maximum, left from Left's minimum, right from Right's maximum) and pads every
		/// side by margin.
		/// </summary>
		private RectD GetAreaBounds(double margin)
		{
			double top = areaBorders[0].MinValue;
			double bottom = areaBorders[2].MaxValue;
			double left = areaBorders[3].MinValue;
			double right = areaBorders[1].MaxValue;
			return new RectD(left - margin, top - margin, right - left + 2.0d * margin, bottom - top + 2.0d * margin);
		}
		
		/// <summary>
		/// For TopToBottom or BottomToTop the first pass tries Left and Right; for the horizontal
		/// orientations it tries Up and Down. GetSecondaryDirections returns the other pair.
		/// </summary>
		private static Direction[] GetPrimaryDirections(ClearAreaLayout layout)
		{
			LayoutOrientation orientation = layout.hWCT();
			if (orientation == LayoutOrientation.BottomToTop || orientation == LayoutOrientation.TopToBottom)
			{
				return new Direction[] {Direction.Left, Direction.Right};
			}
			if (orientation == LayoutOrientation.RightToLeft || orientation == LayoutOrientation.LeftToRight)
			{
				return new Direction[] {Direction.Up, Direction.Down};
			}
			return AllDirections;
		}
		
		private static Direction[] GetSecondaryDirections(ClearAreaLayout layout)
		{
			LayoutOrientation orientation = layout.hWCT();
			if (orientation == LayoutOrientation.BottomToTop || orientation == LayoutOrientation.TopToBottom)
			{
				return new Direction[] {Direction.Up, Direction.Down};
			}
			if (orientation == LayoutOrientation.RightToLeft || orientation == LayoutOrientation.LeftToRight)
			{
				return new Direction[] {Direction.Left, Direction.Right};
			}
			return AllDirections;
		}
		
		/// <summary>
		/// A helper edge is any edge with an entry in edgeInsets.
		/// </summary>
		private bool IsHelperEdge(Edge edge)
		{
			return edgeInsets[edge].HasValue;
		}
		
		/// <summary>
		/// Collects the Obstacle entries for ShiftLocally. Helper edges are checked only when a
		/// grid or groups exist; axis-parallel ones overlapping the area become obstacles of their
		/// source node with their segment. Then every node whose margin bounds touch the area is
		/// added. With considerEdges, ordinary edges are added too, each adding both ends, when
		/// they either lie inside one Component and cross the borders, or are axis-parallel, touch
		/// the area and have neither end already listed.
		/// </summary>
		private YList<Obstacle> FindObstacles(LayoutGraph graph, bool considerEdges)
		{
			YList<Obstacle> obstacles = new YList<Obstacle>();
			HashSet<object> found;
			if (gridNodes != null || groups.Length != 0)
			{
				RectD area = GetAreaBounds(0.1d);
				foreach (Edge edge in graph.Edges)
				{
					if (IsHelperEdge(edge))
					{
						LineSegment segment = new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation);
						if (PartialEdgeRerouter.IsAxisParallel(segment) && RectangleOps.Overlaps(GetSegmentBounds(segment, GetEdgeInsets(edge)), area))
						{
							obstacles.Add(new Obstacle(edge.Source, segment));
						}
					}
				}
			}
			// found starts from the helper-edge entries and then collects the nodes added below,
			// which the edge test checks so ends are not listed twice.
			found = new HashSet<object>(obstacles);
			foreach (Node node in graph.Nodes)
			{
				RectD bounds = GetNodeBounds(node, graph);
				if (TouchesArea(bounds, 0.1d) && found.Add(node))
				{
					obstacles.Add(new Obstacle(node));
				}
			}
			if (considerEdges)
			{
				foreach (Edge edge in graph.Edges)
				{
					if (!IsHelperEdge(edge))
					{
						LineSegment segment = new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation);
						if ((IsInsideComponent(edge, componentMap) && BorderLineUtil.SegmentIntersects(segment, areaBorders)) || (PartialEdgeRerouter.IsAxisParallel(segment) && TouchesArea(GetSegmentBounds(segment, GetEdgeInsets(edge)), 0.1d) && !found.Contains(edge.Source) && !found.Contains(edge.Target)))
						{
							obstacles.Add(new Obstacle(edge.Source, segment));
							obstacles.Add(new Obstacle(edge.Target, segment));
						}
					}
				}
			}
			return obstacles;
		}
		
		/// <summary>
		/// Scores a trial. Each node touching the area adds the node count, each touched group adds
		/// it once per GroupInfo, and each axis-parallel edge touching the area adds 1. With 20
		/// nodes, one overlapping node and two edges score 22.
		/// </summary>
		private double CountOverlaps(YList<Node> nodes, LayoutGraph graph, IMapper<Node, GroupInfo> groupInfos)
		{
			int overlaps = 0;
			HashSet<object> seen = new HashSet<object>();
			foreach (Node node in nodes)
			{
				RectD bounds = GetNodeBounds(node, graph);
				if (TouchesArea(bounds, 0.1d))
				{
					overlaps += graph.Nodes.Count;
				}
				GroupInfo group = groupInfos[node];
				if (group != null && seen.Add(group))
				{
					RectD groupBounds = group.GetBounds();
					if (TouchesArea(groupBounds, 0.1d))
					{
						overlaps += graph.Nodes.Count;
					}
				}
				foreach (Edge edge in node.Edges)
				{
					if (seen.Add(edge))
					{
						LineSegment segment = new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation);
						if (PartialEdgeRerouter.IsAxisParallel(segment) && SegmentTouchesArea(segment, 0.1d))
						{
							overlaps++;
						}
					}
				}
			}
			return overlaps;
		}
		
		/// <summary>
		/// Cost is the distance the real nodes moved plus the change in straight length of every
		/// incident edge; shortened edges subtract, so the sum can be negative.
		/// </summary>
		private static double GetMovementCost(YList<Node> nodes, IMapper<Node, PointD> originalLocations, IMapper<Node, bool> isOriginal)
		{
			return GetNodeMovement(nodes, originalLocations, isOriginal) + GetEdgeStretch(nodes, originalLocations);
		}
		
		/// <summary>
		/// Helper nodes add nothing, since only nodes marked in isOriginal are measured.
		/// </summary>
		private static double GetNodeMovement(YList<Node> nodes, IMapper<Node, PointD> originalLocations, IMapper<Node, bool> isOriginal)
		{
			double movement = 0.0d;
			foreach (Node node in nodes)
			{
				if (isOriginal[node])
				{
					PointD original = originalLocations[node];
					double distance = PointD.Distance(node.Layout.Center, original);
					movement += distance;
				}
			}
			return movement;
		}
		
		/// <summary>
		/// Each edge is counted once, even when both of its ends are in nodes.
		/// </summary>
		private static double GetEdgeStretch(YList<Node> nodes, IMapper<Node, PointD> originalLocations)
		{
			double stretch = 0.0d;
			HashSet<Edge> seen = new HashSet<Edge>();
			foreach (Node node in nodes)
			{
				foreach (Edge edge in node.Edges)
				{
					if (seen.Add(edge))
					{
						double difference = GetLength(edge) - GetOriginalLength(edge, originalLocations);
						stretch += difference;
					}
				}
			}
			return stretch;
		}
		
		private static double GetLength(Edge edge)
		{
			return PointD.Distance(edge.SourcePortLocation, edge.TargetPortLocation);
		}
		
		/// <summary>
		/// Uses the stored centers, not port locations, so it differs from GetLength when ports are
		/// offset.
		/// </summary>
		private static double GetOriginalLength(Edge edge, IMapper<Node, PointD> originalLocations)
		{
			PointD source = originalLocations[edge.Source];
			PointD target = originalLocations[edge.Target];
			return PointD.Distance(source, target);
		}
		
		private RectD GetNodeBounds(Node node, LayoutGraph graph)
		{
			return NodeMarginSupport.GetBoundsWithMargins(graph, node);
		}
		
		/// <summary>
		/// Margin bounds, widened by the bounds of every node label when includeLabels is set.
		/// </summary>
		internal static RectD? GetBoundsWithLabels(Node node, LayoutGraph graph, bool includeLabels)
		{
			RectD? bounds = NodeMarginSupport.GetBoundsWithMargins(graph, node);
			if (includeLabels)
			{
				foreach (NodeLabel label in node.Labels)
				{
					IOrientedRectangle labelLayout = label.Layout;
					bounds = Union(bounds, labelLayout.GetBounds());
				}
			}
			return bounds;
		}
		
		/// <summary>
		/// When either side is null the other is returned, so two nulls give null.
		/// </summary>
		private static RectD? Union(RectD? first, RectD? second)
		{
			if (!first.HasValue || !second.HasValue)
			{
				return first ?? second;
			}
			RectD firstBounds = first.Value;
			RectD secondBounds = second.Value;
			double left = System.Math.Min(firstBounds.X, secondBounds.X);
			double right = System.Math.Max(firstBounds.X + firstBounds.Width, secondBounds.X + secondBounds.Width);
			double top = System.Math.Min(firstBounds.Y, secondBounds.Y);
			double bottom = System.Math.Max(firstBounds.Y + firstBounds.Height, secondBounds.Y + secondBounds.Height);
			return new RectD(left, top, right - left, bottom - top);
		}
		
		/// <summary>
		/// Creates one proxy node per edge label, sized to the label's bounding box. Proxies get no
		/// Component here; SplitEdges attaches them to the nearest path node.
		/// </summary>
		internal static EdgeLabelProxy[] CreateEdgeLabelProxies(LayoutGraph graph)
		{
			List<EdgeLabelProxy> proxies = new List<EdgeLabelProxy>();
			foreach (Edge edge in graph.Edges)
			{
				foreach (EdgeLabel label in edge.Labels)
				{
					IOrientedRectangle labelLayout = label.Layout;
					Node proxyNode = CreateProxyNode(graph, labelLayout.GetBounds());
					EdgeLabelProxy proxy = new EdgeLabelProxy(label, edge, proxyNode);
					proxies.Add(proxy);
				}
			}
			return proxies.ToArray();
		}
		
		/// <summary>
		/// Creates a singleton Component on demand, so a labelled node and its proxies can share
		/// one.
		/// </summary>
		private Component GetOrCreateComponent(Node node)
		{
			Component component = componentMap[node];
			if (component != null)
			{
				return component;
			}
			Component created = new Component();
			created.Add(node);
			componentMap[node] = created;
			return created;
		}
		
		/// <summary>
		/// Runs only when oWCF() holds. Labels that overlap or touch their node get no proxy; each
		/// other label gets a node sized to it, joined to the node's Component and recorded in
		/// labelOwners.
		/// </summary>
		private YList<Node> CreateNodeLabelProxies(LayoutGraph graph)
		{
			YList<Node> proxies = new YList<Node>();
			if (!clearAreaLayout.oWCF())
			{
				return proxies;
			}
			// The node snapshot keeps the new proxy nodes out of the loop.
			foreach (Node node in graph.Collect_All_Nodes())
			{
				NodeLabel[] labels = LinkedItemEnumerableExtensions.ToArray(node.Labels);
				if (labels.Length != 0)
				{
					RectD nodeBounds = node.Layout.Bounds;
					Component component = GetOrCreateComponent(node);
					for (int i = 0; i < labels.Length; i++)
					{
						IOrientedRectangle labelLayout = labels[i].Layout;
						if (!RectangleOps.OverlapsOrTouches(nodeBounds, labelLayout.GetBounds()))
						{
							Node proxyNode = CreateProxyNode(graph, labelLayout.GetBounds());
							component.Add(proxyNode);
							componentMap[proxyNode] = component;
							labelOwners[proxyNode] = node;
							proxies.Add(proxyNode);
						}
					}
				}
			}
			return proxies;
		}
		
		/// <summary>
		/// Turns every bend of every edge into a dummy node chained by new edges, and removes the
		/// original edge when it had bends; each SplitEdge remembers the original for Restore.
		/// Edge-label proxies are grouped per owning edge and merged into the Component of their
		/// nearest path node.
		/// </summary>
		internal static SplitEdge[] SplitEdges(LayoutGraph graph, EdgeLabelProxy[] labelProxies, IMapper<Node, Component> components)
		{
			IMapper<Edge, YList<object>> proxiesByEdge = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<object>>();
			
			for (int i = 0; labelProxies != null && i < labelProxies.Length; i++)
			{
				EdgeLabelProxy proxy = labelProxies[i];
				YList<object> edgeProxies = proxiesByEdge[proxy.OwnerEdge];
				if (edgeProxies == null)
				{
					edgeProxies = new YList<object>();
					proxiesByEdge[proxy.OwnerEdge] = edgeProxies;
				}
				edgeProxies.Add(proxy);
			}
			// The array is sized from the edge count before any chain edge exists, and the loop
			// walks a snapshot, so chain edges are never split again.
			SplitEdge[] splitEdges = new SplitEdge[graph.Edges.Count];
			Edge[] edges = graph.Collect_All_Edges();
			for (int i = 0; i < edges.Length; i++)
			{
				Edge edge = edges[i];
				Component component = GetCommonComponent(edge, components);
				splitEdges[i] = new SplitEdge(edge, graph);
				Node previous = null;
				foreach (Bend bend in edge.Bends)
				{
					Node bendNode = CreateDummyNode(graph, bend.X, bend.Y);
					// Bend dummies join the edge's Component only when both ends share one.
					if (component != null)
					{
						component.Add(bendNode);
						components[bendNode] = component;
					}
					splitEdges[i].AddBendNode(bendNode);
					if (previous == null)
					{
						// The first chain edge keeps the original source port location and the
						// last one the target port location, so port positions survive the split.
						graph.CreateEdge(edge.Source, bendNode, null, RelativePosition.After, null, RelativePosition.After).SourcePortLocation = edge.SourcePortLocation;
					}
					else
					{
						graph.CreateEdge(previous, bendNode, null, RelativePosition.After, null, RelativePosition.After);
					}
					previous = bendNode;
				}
				if (previous != null)
				{
					graph.CreateEdge(previous, edge.Target, null, RelativePosition.After, null, RelativePosition.After).TargetPortLocation = edge.TargetPortLocation;
					graph.Remove(edge);
				}
				YList<object> edgeProxies = proxiesByEdge[edge];
				if (edgeProxies != null)
				{
					YList<Node> pathNodes = splitEdges[i].GetPathNodes();
					foreach (EdgeLabelProxy proxy in edgeProxies)
					{
						AssignLabelProxy(proxy, pathNodes, components);
					}
				}
			}
			return splitEdges;
		}
		
		/// <summary>
		/// Null unless both ends belong to the same Component by Equals.
		/// </summary>
		private static Component GetCommonComponent(Edge edge, IMapper<Node, Component> components)
		{
			Component sourceComponent = components[edge.Source];
			if (sourceComponent == null)
			{
				return null;
			}
			Component targetComponent = components[edge.Target];
			if (!sourceComponent.Equals(targetComponent))
			{
				return null;
			}
			return sourceComponent;
		}
		
		/// <summary>
		/// Picks the path node whose rectangle is nearest to the proxy's rectangle, the first one
		/// on ties, and merges the proxy into its Component.
		/// </summary>
		private static void AssignLabelProxy(EdgeLabelProxy proxy, YList<Node> pathNodes, IMapper<Node, Component> components)
		{
			NodeLayout proxyLayout = proxy.ProxyNode.Layout;
			Node closest = null;
			double closestDistance = double.MaxValue;
			foreach (Node node in pathNodes)
			{
				NodeLayout layout = node.Layout;
				double distance = RectangleGeometry.GetRectangleDistance(proxyLayout.X, proxyLayout.Y, proxyLayout.Width, proxyLayout.Height, layout.X, layout.Y, layout.Width, layout.Height, false);
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closest = node;
				}
			}
			MergeComponents(closest, proxy.ProxyNode, components);
		}
		
		/// <summary>
		/// Runs only when the graph carries layout grid data. Each group node gets a GroupInfo with
		/// corner helpers, its edge ends are sorted by side and attached along side chains, and
		/// then the group node is removed. The loop walks a copied list because nodes are removed
		/// inside it.
		/// </summary>
		internal static GroupInfo[] CreateGroupInfos(LayoutGraph graph, IMapper<Node, GroupInfo> groupInfos, IMapper<Edge, InsetsD?> insets, double spacing)
		{
			if (!GraphPathHelpers.HasLayoutGrid(graph))
			{
				return new GroupInfo[0];
			}
			YList<GroupInfo> result = new YList<GroupInfo>();
			IMapper<Node, InsetsD?> paddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			foreach (Node node in LinkedItemEnumerableExtensions.ToYList(graph.Nodes))
			{
				if (graph.IsGroupNode(node))
				{
					GroupInfo group = new GroupInfo(node, graph, groupInfos, paddings);
					groupInfos[node] = group;
					result.Add(group);
					Dictionary<Direction, List<EdgeEnd>> endsBySide = GetEdgeEndsBySide(node);
					AttachGroupSide(Direction.Up, endsBySide, group, insets, spacing);
					AttachGroupSide(Direction.Right, endsBySide, group, insets, spacing);
					AttachGroupSide(Direction.Down, endsBySide, group, insets, spacing);
					AttachGroupSide(Direction.Left, endsBySide, group, insets, spacing);
					graph.Remove(node);
				}
			}
			return result.ToArray();
		}
		
		/// <summary>
		/// Builds a (columns + 1) by (rows + 1) lattice of dummy nodes at the grid-line crossings,
		/// with the last line at the end of the last row or column. Each link along a row carries
		/// top and bottom insets, and each link along a column left and right insets, taken from
		/// the adjacent paddings minus spacing.
		/// </summary>
		internal static Node[][] CreateGridNodes(LayoutGraph graph, LayoutGrid grid, IMapper<Edge, InsetsD?> insets, double spacing)
		{
			if (grid == null)
			{
				return null;
			}
			LayoutGrid.Row[] rows = grid.GetRows().ToArray();
			LayoutGrid.Column[] columns = grid.GetColumns().ToArray();
			Node[][] nodes = ArrayOps.NewJaggedArray<Node>(columns.Length + 1, rows.Length + 1);
			for (int row = 0; row <= rows.Length; row++)
			{
				double y = row < rows.Length ? rows[row].Position : rows[row - 1].Position + rows[row - 1].Height;
				for (int column = 0; column <= columns.Length; column++)
				{
					double x = column < columns.Length ? columns[column].Position : columns[column - 1].Position + columns[column - 1].Width;
					nodes[column][row] = CreateDummyNode(graph, x, y);
					if (column > 0)
					{
						// A row above with bottom padding 15, a row below with top padding 4 and
						// spacing 10 give insets of 5 above and 0 below, since CreateInsets clamps
						// negatives to zero.
						double abovePadding = row == 0 ? 0.0d : rows[row - 1].BottomPadding;
						double belowPadding = row == rows.Length ? 0.0d : rows[row].TopPadding;
						Edge edge = graph.CreateEdge(nodes[column - 1][row], nodes[column][row], null, RelativePosition.After, null, RelativePosition.After);
						insets[edge] = CreateInsets(abovePadding - spacing, 0.0d, belowPadding - spacing, 0.0d);
					}
					if (row > 0)
					{
						double leftPadding = column == 0 ? 0.0d : columns[column - 1].RightPadding;
						double rightPadding = column == columns.Length ? 0.0d : columns[column].LeftPadding;
						Edge edge = graph.CreateEdge(nodes[column][row - 1], nodes[column][row], null, RelativePosition.After, null, RelativePosition.After);
						insets[edge] = CreateInsets(0.0d, leftPadding - spacing, 0.0d, rightPadding - spacing);
					}
				}
			}
			return nodes;
		}
		
		/// <summary>
		/// Clamps each value at zero and passes them to InsetsD in left, top, right, bottom order.
		/// </summary>
		private static InsetsD CreateInsets(double top, double left, double bottom, double right)
		{
			return new InsetsD(System.Math.Max(0.0d, left), System.Math.Max(0.0d, top), System.Math.Max(0.0d, right), System.Math.Max(0.0d, bottom));
		}
		
		/// <summary>
		/// For each row whose minimum height exceeds spacing, and each such column, a thin proxy
		/// node is spliced into the grid-line link of column 0 or row 0, so the two lines cannot
		/// close below that size. The nodes are returned for later removal.
		/// </summary>
		internal static YList<Node> CreateMinimumSizeNodes(LayoutGraph graph, LayoutGrid grid, IMapper<Edge, InsetsD?> insets, Node[][] gridNodes, double spacing)
		{
			YList<Node> result = new YList<Node>();
			if (grid == null)
			{
				return result;
			}
			LayoutGrid.Row[] rows = grid.GetRows().ToArray();
			for (int row = 0; row < rows.Length; row++)
			{
				double minimumHeight = rows[row].MinimumHeight;
				if (!(minimumHeight <= spacing))
				{
					Node upper = gridNodes[0][row];
					Node lower = gridNodes[0][row + 1];
					// Lines centered at Y 0 and 100 with spacing 10 leave a free span from 5.5 to
					// 94.5. A minimum height of 40 leaves an excess of 49, so the proxy spans 30
					// to 70.
					double top = upper.Layout.Y + upper.Layout.Height + spacing * 0.5d;
					double bottom = lower.Layout.Y - spacing * 0.5d;
					// No proxy is made when the free span is empty.
					if (bottom > top)
					{
						double excess = bottom - top - minimumHeight;
						if (excess > 0.0d)
						{
							top += excess * 0.5d;
							bottom -= excess * 0.5d;
						}
						RectD bounds = new RectD(upper.Layout.X, top, DummySize, bottom - top);
						Node node = CreateProxyNode(graph, bounds);
						result.Add(node);
						SplitGridEdge(upper.GetConnectingEdge(lower), node, insets, graph);
					}
				}
			}
			LayoutGrid.Column[] columns = grid.GetColumns().ToArray();
			for (int column = 0; column < columns.Length; column++)
			{
				double minimumWidth = columns[column].MinimumWidth;
				if (!(minimumWidth <= spacing))
				{
					Node leftNode = gridNodes[column][0];
					Node rightNode = gridNodes[column + 1][0];
					double left = leftNode.Layout.X + leftNode.Layout.Width + spacing * 0.5d;
					double right = rightNode.Layout.X - spacing * 0.5d;
					if (right > left)
					{
						double excess = right - left - minimumWidth;
						if (excess > 0.0d)
						{
							left += excess * 0.5d;
							right -= excess * 0.5d;
						}
						RectD bounds = new RectD(left, leftNode.Layout.Y, right - left, DummySize);
						Node node = CreateProxyNode(graph, bounds);
						result.Add(node);
						SplitGridEdge(leftNode.GetConnectingEdge(rightNode), node, insets, graph);
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// The existing edge is retargeted to node, and a new edge from node to the old target
		/// copies its insets, so both halves remain helper edges.
		/// </summary>
		private static void SplitGridEdge(Edge edge, Node node, IMapper<Edge, InsetsD?> insets, LayoutGraph graph)
		{
			Node target = edge.Target;
			graph.ChangeEdge(edge, edge.Source, node, null, RelativePosition.After, null, RelativePosition.After);
			Edge second = graph.CreateEdge(node, target, null, RelativePosition.After, null, RelativePosition.After);
			insets[second] = insets[edge];
		}
		
		/// <summary>
		/// Writes positions and sizes back into grid: row r spans from the center Y of
		/// gridNodes[0][r] to that of gridNodes[0][r + 1], and columns likewise along row 0.
		/// gridNodes must have been built from this grid.
		/// </summary>
		internal static void UpdateGrid(Node[][] gridNodes, LayoutGrid grid, LayoutGraph graph)
		{
			if (gridNodes == null)
			{
				return;
			}
			int rowIndex = 0;
			foreach (LayoutGrid.Row row in grid.GetRows())
			{
				double position = gridNodes[0][rowIndex].Layout.CenterY;
				row.Position = position;
				double height = gridNodes[0][rowIndex + 1].Layout.CenterY - position;
				row.Height = height;
				rowIndex++;
			}
			int columnIndex = 0;
			foreach (LayoutGrid.Column column in grid.GetColumns())
			{
				double position = gridNodes[columnIndex][0].Layout.CenterX;
				column.Position = position;
				double width = gridNodes[columnIndex + 1][0].Layout.CenterX - position;
				column.Width = width;
				columnIndex++;
			}
		}
		
		internal static void RemoveGridNodes(Node[][] gridNodes, LayoutGraph graph)
		{
			if (gridNodes == null)
			{
				return;
			}
			for (int column = 0; column < gridNodes.Length; column++)
			{
				for (int row = 0; row < gridNodes[column].Length; row++)
				{
					graph.Remove(gridNodes[column][row]);
				}
			}
		}
		
		/// <summary>
		/// Builds one side of a group's outline. Starting at the side's first corner, it places a
		/// helper node on the side for each attached edge end, chains the helpers with helper edges
		/// carrying the side insets, and ends at the next corner. Each edge is reconnected to its
		/// helper with its original port location and recorded in the group for Restore.
		/// </summary>
		private static void AttachGroupSide(Direction side, Dictionary<Direction, List<EdgeEnd>> endsBySide, GroupInfo group, IMapper<Edge, InsetsD?> insets, double spacing)
		{
			LayoutGraph graph = group.GetGraph();
			double coordinate = GetSideCoordinate(group, side);
			InsetsD sideInsets = GetSideInsets(side, group, spacing);
			Node previous = GetSideStart(group, side);
			foreach (EdgeEnd end in endsBySide[side])
			{
				Edge edge = end.ConnectedEdge;
				bool isSource = end.IsSource;
				PointD location = end.Location;
				Node node = group.CreateHelperNode(KPz.YOg(side) ? coordinate : location.X, KPz.wO7(side) ? coordinate : location.Y);
				Edge sideEdge = graph.CreateEdge(previous, node, null, RelativePosition.After, null, RelativePosition.After);
				insets[sideEdge] = sideInsets;
				previous = node;
				graph.ChangeEdge(edge, isSource ? node : edge.Source, isSource ? edge.Target : node, null, RelativePosition.After, null, RelativePosition.After);
				if (isSource)
				{
					edge.SourcePortLocation = location;
				}
				else
				{
					edge.TargetPortLocation = location;
				}
				group.AddEdge(edge, isSource);
			}
			Edge lastEdge = graph.CreateEdge(previous, GetSideEnd(group, side), null, RelativePosition.After, null, RelativePosition.After);
			insets[lastEdge] = sideInsets;
		}
		
		/// <summary>
		/// The outward side of each link gets the group margin and the inward side the padding
		/// minus spacing, clamped at zero. For Up with margin 8, padding 30 and spacing 10, that is
		/// 8 above and 20 below.
		/// </summary>
		private static InsetsD GetSideInsets(Direction side, GroupInfo group, double spacing)
		{
			if (side == Direction.Up)
			{
				return CreateInsets(group.GetMargins().Top, 0.0d, group.GetPadding().Top - spacing, 0.0d);
			}
			if (side == Direction.Right)
			{
				return CreateInsets(0.0d, group.GetPadding().Right - spacing, 0.0d, group.GetMargins().Right);
			}
			if (side == Direction.Down)
			{
				return CreateInsets(group.GetPadding().Bottom - spacing, 0.0d, group.GetMargins().Bottom, 0.0d);
			}
			if (side == Direction.Left)
			{
				return CreateInsets(0.0d, group.GetMargins().Left, 0.0d, group.GetPadding().Left - spacing);
			}
			throw new InvalidOperationException();
		}
		
		private static double GetSideCoordinate(GroupInfo group, Direction side)
		{
			RectD bounds = group.GetBounds();
			if (side == Direction.Up)
			{
				return bounds.Y;
			}
			if (side == Direction.Right)
			{
				return bounds.X + bounds.Width;
			}
			if (side == Direction.Down)
			{
				return bounds.Y + bounds.Height;
			}
			if (side == Direction.Left)
			{
				return bounds.X;
			}
			throw new InvalidOperationException();
		}
		
		/// <summary>
		/// Sides run clockwise: Up from TopLeft to TopRight, Right to BottomRight, Down to
		/// BottomLeft, and Left back to TopLeft, so the four chains close the rectangle.
		/// </summary>
		private static Node GetSideStart(GroupInfo group, Direction side)
		{
			if (side == Direction.Up)
			{
				return group.TopLeft;
			}
			if (side == Direction.Right)
			{
				return group.TopRight;
			}
			if (side == Direction.Down)
			{
				return group.BottomRight;
			}
			if (side == Direction.Left)
			{
				return group.BottomLeft;
			}
			throw new InvalidOperationException();
		}
		
		private static Node GetSideEnd(GroupInfo group, Direction side)
		{
			if (side == Direction.Up)
			{
				return group.TopRight;
			}
			if (side == Direction.Right)
			{
				return group.BottomRight;
			}
			if (side == Direction.Down)
			{
				return group.BottomLeft;
			}
			if (side == Direction.Left)
			{
				return group.TopLeft;
			}
			throw new InvalidOperationException();
		}
		
		/// <summary>
		/// Classifies every edge end at node by its first path segment, then sorts the ends by side
		/// and clockwise along each side: Up by rising X, Right by rising Y, Down by falling X,
		/// Left by falling Y. This matches the chain order in AttachGroupSide, and the stable sort
		/// keeps out-edges ahead of in-edges on exact ties.
		/// </summary>
		private static Dictionary<Direction, List<EdgeEnd>> GetEdgeEndsBySide(Node node)
		{
			List<EdgeEnd> ends = new List<EdgeEnd>(node.Degree);
			foreach (Edge edge in node.OutEdges)
			{
				PointD location = edge.SourcePortLocation;
				ends.Add(new EdgeEnd(edge, GetEndDirection(edge, true), location, true));
			}
			foreach (Edge edge in node.InEdges)
			{
				PointD location = edge.TargetPortLocation;
				ends.Add(new EdgeEnd(edge, GetEndDirection(edge, false), location, false));
			}
			ListHelpers.StableSort(ends, (first, second) =>
				{
					Direction firstSide = first.Side;
					Direction secondSide = second.Side;
					int result = W3.IEnumerableExtensions.Compare((int)firstSide, (int)secondSide);
					if (result == 0)
					{
						PointD firstLocation = first.Location;
						PointD secondLocation = second.Location;
						if (firstSide == Direction.Up)
						{
							return W3.IEnumerableExtensions.Compare(firstLocation.X, secondLocation.X);
						}
						if (firstSide == Direction.Right)
						{
							return W3.IEnumerableExtensions.Compare(firstLocation.Y, secondLocation.Y);
						}
						if (firstSide == Direction.Down)
						{
							return W3.IEnumerableExtensions.Compare(-firstLocation.X, -secondLocation.X);
						}
						if (firstSide == Direction.Left)
						{
							return W3.IEnumerableExtensions.Compare(-firstLocation.Y, -secondLocation.Y);
						}
						throw new InvalidOperationException("Unknown direction: " + firstSide);
					}
					return result;
				}
			);
			var endsBySide = new Dictionary<Direction, List<EdgeEnd>>();
			// Every Direction value gets a list, so looking up a side with no ends yields an empty
			// list rather than a failed lookup.
			foreach (object value in System.Enum.GetValues(typeof(Direction)))
			{
				endsBySide[(Direction)value] = new List<EdgeEnd>();
			}
			foreach (EdgeEnd end in ends)
			{
				endsBySide[end.Side].Add(end);
			}
			return endsBySide;
		}
		
		/// <summary>
		/// Direction of the first step from the chosen end: a dominant Y difference gives Up or
		/// Down, anything else Left or Right. A port at (50, 0) with next point (50, −30) gives Up;
		/// equal X and Y differences fall to the horizontal case.
		/// </summary>
		private static Direction GetEndDirection(Edge edge, bool atSource)
		{
			YList<PointD> points = GraphPathHelpers.GetPathList(edge);
			PointD first = atSource ? points.Pop() : points.PopLast();
			PointD second = atSource ? points.Pop() : points.PopLast();
			if (System.Math.Abs(first.Y - second.Y) > System.Math.Abs(first.X - second.X))
			{
				if (!(first.Y < second.Y))
				{
					return Direction.Up;
				}
				return Direction.Down;
			}
			if (!(first.X < second.X))
			{
				return Direction.Left;
			}
			return Direction.Right;
		}
		
		/// <summary>
		/// A square of side DummySize centered on (x, y).
		/// </summary>
		internal static Node CreateDummyNode(LayoutGraph graph, double x, double y)
		{
			Node node = graph.CreateNode(DummySize, DummySize);
			node.Layout.SetCenter(x, y);
			return node;
		}
		
		private static Node CreateProxyNode(LayoutGraph graph, RectD bounds)
		{
			return graph.CreateNode(bounds);
		}
		
		/// <summary>
		/// Merges the Components of two nodes. Nothing happens when they share one, and a new
		/// Component is made when neither has one. When both have one, the smaller joins the
		/// larger, and on equal size first's nodes move into second's. Otherwise the node lacking a
		/// Component joins the other's.
		/// </summary>
		internal static void MergeComponents(Node first, Node second, IMapper<Node, Component> components)
		{
			Component firstComponent = components[first];
			Component secondComponent = components[second];
			if (firstComponent != null && ReferenceEquals(firstComponent, secondComponent))
			{
				return;
			}
			bool firstMissing = firstComponent == null;
			Component merged;
			if (firstMissing && secondComponent == null)
			{
				merged = new Component();
				merged.Add(first);
				components[first] = merged;
				merged.Add(second);
				components[second] = merged;
				return;
			}
			if (!firstMissing && secondComponent != null)
			{
				bool firstLarger = firstComponent.GetSize() > secondComponent.GetSize();
				merged = firstLarger ? firstComponent : secondComponent;
				foreach (Node node in (firstLarger ? secondComponent : firstComponent).GetNodes())
				{
					merged.Add(node);
					components[node] = merged;
				}
			}
			else
			{
				merged = firstMissing ? secondComponent : firstComponent;
				Node node = firstMissing ? first : second;
				merged.Add(node);
				components[node] = merged;
			}
		}
		
		/// <summary>
		/// Records the partition list itself for each node; SplitAndShift compares these by
		/// reference.
		/// </summary>
		private static void AddToPartition(YList<Node> partition, YList<Node> nodes, IMapper<Node, YList<Node>> nodeToSide)
		{
			foreach (Node node in nodes)
			{
				partition.Add(node);
				nodeToSide[node] = partition;
			}
		}
		
		private bool SegmentTouchesArea(LineSegment segment, double margin)
		{
			return TouchesArea(segment.Bounds, margin);
		}
		
		/// <summary>
		/// The bounds, widened by margin, touch the area unless one of the four stepped borders
		/// lies wholly beyond them over their span. Bounds ending at Y 40, above an Up border whose
		/// minimum over their X range is 50, do not touch.
		/// </summary>
		private bool TouchesArea(RectD bounds, double margin)
		{
			double left = bounds.X - margin;
			double right = bounds.X + bounds.Width + margin;
			double top = bounds.Y - margin;
			double bottom = bounds.Y + bounds.Height + margin;
			if (areaBorders[0].GetMinValue(left, right) > bottom)
			{
				return false;
			}
			if (areaBorders[1].GetMaxValue(top, bottom) < left)
			{
				return false;
			}
			if (areaBorders[2].GetMaxValue(left, right) < top)
			{
				return false;
			}
			if (areaBorders[3].GetMinValue(top, bottom) > right)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Returns how far a border must move along direction to keep spacing from the matching
		/// area border, or null when it already does. areaBorders is indexed by the Direction's
		/// integer value, which must agree with the Up, Right, Down, Left order of
		/// CreateAreaBorders. For Right with distance 4, spacing 10 and grid 5, −6 snaps to −10 and
		/// the result is (10, 0).
		/// </summary>
		private PointD? GetRequiredShift(BorderLine border, Direction direction)
		{
			bool positive = direction == Direction.Right || direction == Direction.Down;
			BorderLine areaBorder = areaBorders[(int)direction];
			double distance = SnapUp((positive ? areaBorder.GetDistanceTo(border) : border.GetDistanceTo(areaBorder)) - clearAreaLayout.Spacing, clearAreaLayout.GridSpacing);
			if (distance > 0.0d)
			{
				return null;
			}
			if (direction == Direction.Right)
			{
				return new PointD(-distance, 0.0d);
			}
			if (direction == Direction.Left)
			{
				return new PointD(distance, 0.0d);
			}
			if (direction == Direction.Down)
			{
				return new PointD(0.0d, -distance);
			}
			if (direction == Direction.Up)
			{
				return new PointD(0.0d, distance);
			}
			throw new InvalidOperationException();
		}
		
		/// <summary>
		/// Pushes start and its dependents along direction until the back border has spacing from
		/// the area. Each round clamps the needed shift to the free space ahead, snapped down to
		/// the grid. When that is not enough, nodes reached by the shifted front are added with
		/// their own dependents and the borders are extended; the loop ends once a round adds
		/// nothing. Returns every node that may have moved.
		/// </summary>
		private YList<Node> ShiftComponent(YList<Node> start, LayoutGraph graph, Direction direction)
		{
			bool positive = direction == Direction.Right || direction == Direction.Down;
			HashSet<Node> componentSet = new HashSet<Node>();
			YList<Node> component = CollectDependentNodes(start, graph, direction, componentSet, componentMap);
			W3.CollectionUtil.AddAll(componentSet, component);
			IList<BorderLineUtil.Blocker> shapes = GetComponentShapes(component, componentSet, graph);
			BorderLine frontBorder = CreateBorderLine(shapes, direction);
			BorderLine backBorder = CreateBorderLine(shapes, KPz.MO2(direction));
			double gridSpacing = clearAreaLayout.GridSpacing;
			// Seeded with the component size, so the loop body runs at least once.
			int added = component.Count;
			while (added > 0)
			{
				PointD? required = GetRequiredShift(backBorder, direction);
				if (!required.HasValue)
				{
					return component;
				}
				BorderLine obstacleBorder = CreateBorderLine(CollectObstacles(componentSet, backBorder, graph, direction), KPz.MO2(direction));
				// Free space is the gap between the front border and the nearest obstacle beyond
				// the back border, less spacing. When none remains, the step is zero and only
				// growth of the component can help.
				double freeSpace = (positive ? frontBorder.GetDistanceTo(obstacleBorder) : obstacleBorder.GetDistanceTo(frontBorder)) - clearAreaLayout.Spacing;
				PointD shift;
				if (freeSpace <= 0.0d)
				{
					shift = PointD.Origin;
				}
				else if (KPz.YOg(direction))
				{
					double dx = positive ? System.Math.Min(required.Value.X, freeSpace) : System.Math.Max(required.Value.X, -freeSpace);
					// SnapDown rounds toward zero, so the step never exceeds the free space; 17
					// with grid 5 gives 15.
					shift = new PointD(SnapDown(dx, gridSpacing), 0.0d);
				}
				else
				{
					double dy = positive ? System.Math.Min(required.Value.Y, freeSpace) : System.Math.Max(required.Value.Y, -freeSpace);
					shift = new PointD(0.0d, SnapDown(dy, gridSpacing));
				}
				bool sufficient = IsSatisfied(GetRemainingShift(shift, required.Value, direction), direction);
				// With RWCm() set, a partial step is not applied, so the component only moves in a
				// round whose step covers the whole requirement.
				if (sufficient || !clearAreaLayout.RWCm())
				{
					MoveNodes(component, graph, shift);
				}
				int previousCount = component.Count;
				if (!sufficient)
				{
					if (KPz.YOg(direction))
					{
						// Borders are shifted by the step so FindAffectedNodes sees where the
						// component would be; with RWCm() they are shifted back because the nodes
						// were not moved.
						frontBorder.AddValueOffset(shift.X);
						backBorder.AddValueOffset(shift.X);
					}
					else
					{
						frontBorder.AddValueOffset(shift.Y);
						backBorder.AddValueOffset(shift.Y);
					}
					YList<Node> affected = FindAffectedNodes(componentSet, frontBorder, backBorder, graph, direction);
					if (clearAreaLayout.RWCm())
					{
						if (KPz.YOg(direction))
						{
							frontBorder.AddValueOffset(-shift.X);
							backBorder.AddValueOffset(-shift.X);
						}
						else
						{
							frontBorder.AddValueOffset(-shift.Y);
							backBorder.AddValueOffset(-shift.Y);
						}
					}
					// Newly reached nodes bring their own dependents, whose shapes are merged into
					// both borders, so the next round pushes the larger component.
					YList<Node> dependents = CollectDependentNodes(affected, graph, direction, componentSet, componentMap);
					component.AddAll(dependents);
					W3.CollectionUtil.AddAll(componentSet, dependents);
					IList<BorderLineUtil.Blocker> dependentShapes = GetComponentShapes(dependents, componentSet, graph);
					BorderLineUtil.MergeBlockers(frontBorder, dependentShapes, direction);
					BorderLineUtil.MergeBlockers(backBorder, dependentShapes, KPz.MO2(direction));
				}
				added = component.Count - previousCount;
			}
			return component;
		}
		
		/// <summary>
		/// Rounds toward zero to a grid multiple; −17 with grid 5 gives −15. Non-positive spacing
		/// and the two double extremes pass through unchanged.
		/// </summary>
		internal static double SnapDown(double value, double gridSpacing)
		{
			if (gridSpacing <= 0.0d || value == double.MaxValue || value == double.MinValue)
			{
				return value;
			}
			if (value > 0.0d)
			{
				return System.Math.Floor(value / gridSpacing) * gridSpacing;
			}
			return System.Math.Ceiling(value / gridSpacing) * gridSpacing;
		}

		/// <summary>
		/// Rounds away from zero to a grid multiple; with grid 5, 17 gives 20 and −17 gives −20.
		/// </summary>
		internal static double SnapUp(double value, double gridSpacing)
		{
			if (gridSpacing <= 0.0d || value == double.MaxValue || value == double.MinValue)
			{
				return value;
			}
			if (value > 0.0d)
			{
				return System.Math.Ceiling(value / gridSpacing) * gridSpacing;
			}
			return System.Math.Floor(value / gridSpacing) * gridSpacing;
		}
		
		/// <summary>
		/// The part of the required shift still missing after shift, clamped so an overshoot counts
		/// as zero; for Right with required 20 and shift 15, 5 remains.
		/// </summary>
		private static PointD GetRemainingShift(PointD shift, PointD required, Direction direction)
		{
			if (direction == Direction.Right)
			{
				return new PointD(System.Math.Max(0.0d, required.X - shift.X), 0.0d);
			}
			if (direction == Direction.Left)
			{
				return new PointD(System.Math.Min(0.0d, required.X - shift.X), 0.0d);
			}
			if (direction == Direction.Down)
			{
				return new PointD(0.0d, System.Math.Max(0.0d, required.Y - shift.Y));
			}
			if (direction == Direction.Up)
			{
				return new PointD(0.0d, System.Math.Min(0.0d, required.Y - shift.Y));
			}
			throw new InvalidOperationException();
		}
		
		/// <summary>
		/// True once nothing of the requirement remains for that direction.
		/// </summary>
		private static bool IsSatisfied(PointD remaining, Direction direction)
		{
			if (direction == Direction.Right)
			{
				return remaining.X <= 0.0d;
			}
			if (direction == Direction.Left)
			{
				return remaining.X >= 0.0d;
			}
			if (direction == Direction.Down)
			{
				return remaining.Y <= 0.0d;
			}
			if (direction == Direction.Up)
			{
				return remaining.Y >= 0.0d;
			}
			throw new InvalidOperationException();
		}
		
		private static void MoveNodes(YList<Node> nodes, LayoutGraph graph, PointD shift)
		{
			MoveNodesBy(nodes, graph, shift.X, shift.Y);
		}
		
		/// <summary>
		/// A zero vector returns early without touching the graph.
		/// </summary>
		internal static void MoveNodesBy(ILinkedItemEnumerable<Node> nodes, LayoutGraph graph, double dx, double dy)
		{
			if (dx == 0.0d && dy == 0.0d)
			{
				return;
			}
			LayoutGeometry.MoveNodes(graph, nodes, dx, dy);
		}
		
		/// <summary>
		/// Adds each end of edge to nodes at most once, using nodeSet to track membership.
		/// </summary>
		internal static void AddContainedEnds(Edge edge, YList<Node> nodes, ISet<Node> nodeSet)
		{
			if (CollectionUtil.AddIfAbsent(nodeSet, edge.Source))
			{
				nodes.Add(edge.Source);
			}
			if (CollectionUtil.AddIfAbsent(nodeSet, edge.Target))
			{
				nodes.Add(edge.Target);
			}
		}

		/// <summary>
		/// Finds nodes outside the component that lie beyond its back border and less than
		/// farDistance past its front border, measured over their span widened by spacing. It also
		/// adds both ends of perpendicular edges in that band. When PWCJ() holds and any hit lies
		/// within nearDistance of the front, only those near hits are returned.
		/// </summary>
		private YList<Node> FindAffectedNodes(ISet<Node> componentSet, BorderLine frontBorder, BorderLine backBorder, LayoutGraph graph, Direction direction)
		{
			double spacing = clearAreaLayout.Spacing;
			// With spacing 10 and grid 0, nearDistance is 10.1, and farDistance is 20 with PWCJ()
			// or 50 without.
			double nearDistance = System.Math.Max(clearAreaLayout.GridSpacing, spacing) + 0.1d;
			bool preferNear = clearAreaLayout.PWCJ();
			double farDistance = System.Math.Max(5.0d, System.Math.Max(clearAreaLayout.GridSpacing, spacing)) * (preferNear ? 2 : 5);
			YList<Node> affected = new YList<Node>();
			HashSet<Node> affectedSet = new HashSet<Node>();
			YList<Node> nearAffected = new YList<Node>();
			HashSet<Node> nearSet = new HashSet<Node>();
			foreach (Node node in graph.Nodes)
			{
				if (!componentSet.Contains(node) && !affectedSet.Contains(node))
				{
					RectD bounds = GetNodeBounds(node, graph);
					double right = bounds.X + bounds.Width;
					double bottom = bounds.Y + bounds.Height;
					if (direction == Direction.Right)
					{
						double backMin = backBorder.GetMinValue(bounds.Y - spacing, bottom + spacing);
						double frontMax = frontBorder.GetMaxValue(bounds.Y - spacing, bottom + spacing);
						if (bounds.X >= backMin && bounds.X < frontMax + farDistance && affectedSet.Add(node))
						{
							affected.Add(node);
							if (preferNear && bounds.X < frontMax + nearDistance && nearSet.Add(node))
							{
								nearAffected.Add(node);
							}
						}
					}
					else if (direction == Direction.Left)
					{
						double backMax = backBorder.GetMaxValue(bounds.Y - spacing, bottom + spacing);
						double frontMin = frontBorder.GetMinValue(bounds.Y - spacing, bottom + spacing);
						if (right <= backMax && right > frontMin - farDistance && affectedSet.Add(node))
						{
							affected.Add(node);
							if (preferNear && right > frontMin - nearDistance && nearSet.Add(node))
							{
								nearAffected.Add(node);
							}
						}
					}
					else if (direction == Direction.Down)
					{
						double backMin = backBorder.GetMinValue(bounds.X - spacing, right + spacing);
						double frontMax = frontBorder.GetMaxValue(bounds.X - spacing, right + spacing);
						if (bounds.Y >= backMin && bounds.Y < frontMax + farDistance && affectedSet.Add(node))
						{
							affected.Add(node);
							if (preferNear && bounds.Y < frontMax + nearDistance && nearSet.Add(node))
							{
								nearAffected.Add(node);
							}
						}
					}
					else if (direction == Direction.Up)
					{
						double frontMin = frontBorder.GetMinValue(bounds.X - spacing, right + spacing);
						double backMax = backBorder.GetMaxValue(bounds.X - spacing, right + spacing);
						if (bottom <= backMax && bottom > frontMin - farDistance && affectedSet.Add(node))
						{
							affected.Add(node);
							if (preferNear && bottom > frontMin - nearDistance && nearSet.Add(node))
							{
								nearAffected.Add(node);
							}
						}
					}
				}
			}
			foreach (Edge edge in graph.Edges)
			{
				// Only edges with neither end in the component and lying across the shift
				// direction are tested.
				if (!componentSet.Contains(edge.Source) && !componentSet.Contains(edge.Target) && !IsNotPerpendicular(edge, direction))
				{
					RectD bounds = GetSegmentBox(edge.SourcePortLocation, edge.TargetPortLocation, GetEdgeInsets(edge), direction);
					double right = bounds.X + bounds.Width;
					double bottom = bounds.Y + bounds.Height;
					if (direction == Direction.Right)
					{
						double backMin = backBorder.GetMinValue(bounds.Y - spacing, bottom + spacing);
						double frontMax = frontBorder.GetMaxValue(bounds.Y - spacing, bottom + spacing);
						if (bounds.X >= backMin && bounds.X < frontMax + farDistance)
						{
							AddContainedEnds(edge, affected, affectedSet);
							if (preferNear && bounds.X < frontMax + nearDistance)
							{
								AddContainedEnds(edge, nearAffected, nearSet);
							}
						}
					}
					else if (direction == Direction.Left)
					{
						double backMax = backBorder.GetMaxValue(bounds.Y - spacing, bottom + spacing);
						double frontMin = frontBorder.GetMinValue(bounds.Y - spacing, bottom + spacing);
						if (right <= backMax && right > frontMin - farDistance)
						{
							AddContainedEnds(edge, affected, affectedSet);
							if (preferNear && right > frontMin - nearDistance)
							{
								AddContainedEnds(edge, nearAffected, nearSet);
							}
						}
					}
					else if (direction == Direction.Down)
					{
						double backMin = backBorder.GetMinValue(bounds.X - spacing, right + spacing);
						double frontMax = frontBorder.GetMaxValue(bounds.X - spacing, right + spacing);
						if (bounds.Y >= backMin && bounds.Y < frontMax + farDistance)
						{
							AddContainedEnds(edge, affected, affectedSet);
							if (preferNear && bounds.Y < frontMax + nearDistance)
							{
								AddContainedEnds(edge, nearAffected, nearSet);
							}
						}
					}
					else if (direction == Direction.Up)
					{
						double frontMin = frontBorder.GetMinValue(bounds.X - spacing, right + spacing);
						double backMax = backBorder.GetMaxValue(bounds.X - spacing, right + spacing);
						if (bottom <= backMax && bottom > frontMin - farDistance)
						{
							AddContainedEnds(edge, affected, affectedSet);
							if (preferNear && bottom > frontMin - nearDistance)
							{
								AddContainedEnds(edge, nearAffected, nearSet);
							}
						}
					}
				}
			}
			if (nearAffected.tRP != 0)
			{
				return nearAffected;
			}
			return affected;
		}
		
		/// <summary>
		/// For directions where KPz.YOg holds, anything but a vertical edge counts; for KPz.wO7
		/// directions, anything but a horizontal edge.
		/// </summary>
		private static bool IsNotPerpendicular(Edge edge, Direction direction)
		{
			PointD source = edge.SourcePortLocation;
			PointD target = edge.TargetPortLocation;
			return KPz.YOg(direction) && !IsVertical(source, target) || KPz.wO7(direction) && !IsHorizontal(source, target);
		}
		
		/// <summary>
		/// Reference equality of two non-null Components; an end without a Component makes this
		/// false.
		/// </summary>
		internal static bool IsInsideComponent(Edge edge, IMapper<Node, Component> components)
		{
			Component sourceComponent = components[edge.Source];
			if (sourceComponent == null)
			{
				return false;
			}
			Component targetComponent = components[edge.Target];
			return targetComponent != null && ReferenceEquals(sourceComponent, targetComponent);
		}
		
		/// <summary>
		/// Needs an X change over 0.5 and a Y change under 0.5; a zero-length edge is neither
		/// horizontal nor vertical.
		/// </summary>
		internal static bool IsHorizontal(PointD first, PointD second)
		{
			return System.Math.Abs(first.X - second.X) > 0.5d && System.Math.Abs(first.Y - second.Y) < 0.5d;
		}
		
		internal static bool IsVertical(PointD first, PointD second)
		{
			return System.Math.Abs(first.Y - second.Y) > 0.5d && System.Math.Abs(first.X - second.X) < 0.5d;
		}
		
		private static void AddRectangle(IList<BorderLineUtil.Blocker> shapes, RectD bounds)
		{
			shapes.Add(BorderLineUtil.Blocker.FromRectangle(bounds));
		}
		
		private static void AddOrientedRectangle(IList<BorderLineUtil.Blocker> shapes, IOrientedRectangle rectangle)
		{
			shapes.Add(BorderLineUtil.Blocker.FromOrientedRectangle(rectangle));
		}
		
		/// <summary>
		/// Edges with nonzero insets block as a padded rectangle, other edges as a bare segment.
		/// </summary>
		private static void AddSegment(IList<BorderLineUtil.Blocker> shapes, LineSegment segment, InsetsD? insets)
		{
			if (insets.HasValue && !ZeroInsets.Equals(insets))
			{
				RectD bounds = GetSegmentBounds(segment, insets.Value);
				shapes.Add(BorderLineUtil.Blocker.FromRectangle(bounds));
				return;
			}
			shapes.Add(BorderLineUtil.Blocker.FromSegment(segment));
		}
		
		private static void AddEdgeSegment(IList<BorderLineUtil.Blocker> shapes, PointD start, PointD end, InsetsD insets)
		{
			AddSegment(shapes, new LineSegment(start, end), insets);
		}
		
		/// <summary>
		/// Collects what the component could hit. Nodes outside it whose near side is at or beyond
		/// its back border are added as margin boxes. Edges with neither end in it are added when
		/// they are perpendicular or inside a Component, longer than 0.1, and beyond the back
		/// border.
		/// </summary>
		private IList<BorderLineUtil.Blocker> CollectObstacles(ISet<Node> componentSet, BorderLine backBorder, LayoutGraph graph, Direction direction)
		{
			List<BorderLineUtil.Blocker> shapes = new List<BorderLineUtil.Blocker>();
			foreach (Node node in graph.Nodes)
			{
				if (!componentSet.Contains(node))
				{
					RectD bounds = node.Layout.Bounds;
					RectD marginBounds = NodeMarginSupport.GetBoundsWithMargins(graph, node);
					if (direction == Direction.Right)
					{
						if (bounds.X >= backBorder.GetMinValue(marginBounds.Y, marginBounds.Y + marginBounds.Height))
						{
							AddRectangle(shapes, marginBounds);
						}
					}
					else if (direction == Direction.Left)
					{
						if (bounds.X + bounds.Width <= backBorder.GetMaxValue(marginBounds.Y, marginBounds.Y + marginBounds.Height))
						{
							AddRectangle(shapes, marginBounds);
						}
					}
					else if (direction == Direction.Down)
					{
						if (bounds.Y >= backBorder.GetMinValue(marginBounds.X, marginBounds.X + marginBounds.Width))
						{
							AddRectangle(shapes, marginBounds);
						}
					}
					else if (direction == Direction.Up)
					{
						if (bounds.Y + bounds.Height <= backBorder.GetMaxValue(marginBounds.X, marginBounds.X + marginBounds.Width))
						{
							AddRectangle(shapes, marginBounds);
						}
					}
				}
			}
			foreach (Edge edge in graph.Edges)
			{
				if (!componentSet.Contains(edge.Source) && !componentSet.Contains(edge.Target))
				{
					if (!IsNotPerpendicular(edge, direction) || IsInsideComponent(edge, componentMap))
					{
						PointD source = edge.SourcePortLocation;
						PointD target = edge.TargetPortLocation;
						if (!(PointD.Distance(source, target) < 0.1d))
						{
							InsetsD insets = GetEdgeInsets(edge);
							RectD bounds = GetSegmentBox(source, target, insets, direction);
							if (direction == Direction.Right)
							{
								if (bounds.X >= backBorder.GetMinValue(bounds.Y, bounds.Y + bounds.Height))
								{
									AddEdgeSegment(shapes, source, target, insets);
								}
							}
							else if (direction == Direction.Left)
							{
								if (bounds.X + bounds.Width <= backBorder.GetMaxValue(bounds.Y, bounds.Y + bounds.Height))
								{
									AddEdgeSegment(shapes, source, target, insets);
								}
							}
							else if (direction == Direction.Down)
							{
								if (bounds.Y >= backBorder.GetMinValue(bounds.X, bounds.X + bounds.Width))
								{
									AddEdgeSegment(shapes, source, target, insets);
								}
							}
							else if (direction == Direction.Up)
							{
								if (bounds.Y + bounds.Height <= backBorder.GetMaxValue(bounds.X, bounds.X + bounds.Width))
								{
									AddEdgeSegment(shapes, source, target, insets);
								}
							}
						}
					}
				}
			}
			return shapes;
		}
		
		private static BorderLine CreateBorderLine(IList<BorderLineUtil.Blocker> shapes, Direction side)
		{
			return BorderLineUtil.CreateSteppedBorderLine(shapes, side, true);
		}
		
		/// <summary>
		/// The set is built from nodes itself, and edge labels are included.
		/// </summary>
		private IList<BorderLineUtil.Blocker> GetComponentShapes(YList<Node> nodes, LayoutGraph graph)
		{
			return CollectShapes(nodes, new HashSet<Node>(nodes), graph, true);
		}
		
		/// <summary>
		/// Uses the caller's set, so inner edges may reach nodes outside nodes, and edge labels are
		/// left out.
		/// </summary>
		private IList<BorderLineUtil.Blocker> GetComponentShapes(YList<Node> nodes, ISet<Node> nodeSet, LayoutGraph graph)
		{
			return CollectShapes(nodes, nodeSet, graph, false);
		}
		
		/// <summary>
		/// Node margin boxes plus every segment longer than 0.1 of edges running between set
		/// members, padded by their insets.
		/// </summary>
		private IList<BorderLineUtil.Blocker> CollectShapes(YList<Node> nodes, ISet<Node> nodeSet, LayoutGraph graph, bool includeLabels)
		{
			List<BorderLineUtil.Blocker> shapes = new List<BorderLineUtil.Blocker>();
			foreach (Node node in nodes)
			{
				RectD bounds = GetNodeBounds(node, graph);
				AddRectangle(shapes, bounds);
			}
			foreach (Edge edge in GetInnerEdges(nodes, nodeSet))
			{
				InsetsD insets = GetEdgeInsets(edge);
				foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
				{
					if (segment.Length() > 0.1d)
					{
						AddSegment(shapes, segment, insets);
					}
				}
				if (includeLabels)
				{
					foreach (EdgeLabel label in edge.Labels)
					{
						AddOrientedRectangle(shapes, label.Layout);
					}
				}
			}
			return shapes;
		}
		
		private static RectD GetSegmentBounds(LineSegment segment, InsetsD insets)
		{
			return GetSegmentBox(segment.FirstEndPoint, segment.SecondEndPoint, insets, null);
		}
		
		/// <summary>
		/// Bounding box of the segment, padded by insets. With a direction for which KPz.YOg holds,
		/// only the left and right insets apply; with any other direction, only the top and bottom
		/// ones; without a direction, all four. (0, 0)–(0, 100) with left and right insets of 5 and
		/// a KPz.YOg direction spans X −5 to 5.
		/// </summary>
		internal static RectD GetSegmentBox(PointD start, PointD end, InsetsD? insets, Direction? direction)
		{
			double top = System.Math.Min(start.Y, end.Y);
			double left = System.Math.Min(start.X, end.X);
			double bottom = System.Math.Max(start.Y, end.Y);
			double right = System.Math.Max(start.X, end.X);
			InsetsD margins = insets ?? ZeroInsets;
			if (direction.HasValue)
			{
				bool horizontal = KPz.YOg(direction.Value);
				return new RectD(left - (horizontal ? margins.Left : 0.0d), top - (horizontal ? 0.0d : margins.Top), right - left + (horizontal ? margins.Left + margins.Right : 0.0d), bottom - top + (horizontal ? 0.0d : margins.Top + margins.Bottom));
			}
			return new RectD(left - margins.Left, top - margins.Top, right - left + margins.Left + margins.Right, bottom - top + margins.Top + margins.Bottom);
		}
		
		/// <summary>
		/// Returns ZeroInsets when the map does not exist yet or the edge has no entry.
		/// </summary>
		private InsetsD GetEdgeInsets(Edge edge)
		{
			InsetsD? insets;
			if (edgeInsets != null)
			{
				insets = edgeInsets[edge];
			}
			else
			{
				insets = null;
			}
			if (insets.HasValue)
			{
				return insets.Value;
			}
			return ZeroInsets;
		}
		
		/// <summary>
		/// Only out-edges are scanned, so each inner edge appears once.
		/// </summary>
		private static YList<Edge> GetInnerEdges(YList<Node> nodes, ISet<Node> nodeSet)
		{
			YList<Edge> edges = new YList<Edge>();
			foreach (Node node in nodes)
			{
				foreach (Edge edge in node.OutEdges)
				{
					if (nodeSet.Contains(edge.Target))
					{
						edges.Add(edge);
					}
				}
			}
			return edges;
		}
		
		/// <summary>
		/// Collects start and everything that must move with it in direction: every reached node
		/// brings its whole Component. For KPz.YOg directions, vertical edges pull in their other
		/// end with its Component, and for KPz.wO7 directions horizontal ones do, so both ends of
		/// such an edge shift together. Nodes in currentComponentSet are neither returned nor
		/// expanded.
		/// </summary>
		internal static YList<Node> CollectDependentNodes(YList<Node> start, LayoutGraph graph, Direction direction, ISet<Node> currentComponentSet, IMapper<Node, Component> components)
		{
			YList<Node> result = new YList<Node>();
			YList<Node> queue = new YList<Node>(start);
			HashSet<Node> visited = new HashSet<Node>();
			while (queue.tRP != 0)
			{
				Node node = queue.Pop();
				if (currentComponentSet == null || !currentComponentSet.Contains(node))
				{
					if (!visited.Contains(node))
					{
						foreach (Node member in GetComponentNodes(node, components))
						{
							if (currentComponentSet == null || !currentComponentSet.Contains(member))
							{
								if (visited.Add(member))
								{
									result.Add(member);
									foreach (Edge edge in member.Edges)
									{
										PointD source = edge.SourcePortLocation;
										PointD target = edge.TargetPortLocation;
										if ((KPz.YOg(direction) && IsVertical(source, target)) || (KPz.wO7(direction) && IsHorizontal(source, target)))
										{
											Node opposite = edge.Opposite(member);
											queue.AddAll(GetComponentNodes(opposite, components));
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Lookup key for user component ids scoped by parent group and grid cell; componentId is
		/// never null, because GetComponentKey returns null first.
		/// </summary>
		private class ComponentKey
		{
			private readonly object componentId;
			private readonly Node parent;
			private readonly LayoutGrid.CellDescriptor cell;
			
			internal ComponentKey(object componentId, Node parent, LayoutGrid.CellDescriptor cell)
			{
				this.componentId = componentId;
				this.parent = parent;
				this.cell = cell;
			}
			
			public override bool Equals(object obj)
			{
				if (this == obj)
				{
					return true;
				}
				if (obj == null || GetType() != obj.GetType())
				{
					return false;
				}
				ComponentKey other = (ComponentKey)obj;
				if (!componentId.Equals(other.componentId))
				{
					return false;
				}
				if (parent != null ? !parent.Equals(other.parent) : other.parent != null)
				{
					return false;
				}
				if (cell != null ? !cell.Equals(other.cell) : other.cell != null)
				{
					return false;
				}
				return true;
			}
			
			/// <summary>
			/// Combines the same three fields that Equals compares, so equal keys hash alike.
			/// </summary>
			public override int GetHashCode()
			{
				return System.HashCode.Combine(componentId, parent, cell);
			}
		}
		
		/// <summary>
		/// An obstacle node, optionally with the segment that made it an obstacle; the segment's
		/// orientation limits the directions in which the node may be pushed.
		/// </summary>
		private sealed class Obstacle
		{
			private const sbyte NoSegment = 0;
			private const sbyte VerticalSegment = 1;
			private const sbyte HorizontalSegment = 2;
			
			internal readonly Node ObstacleNode;
			private readonly sbyte segmentOrientation;
			
			internal Obstacle(Node node) : this(node, null)
			{
			}
			
			internal Obstacle(Node node, LineSegment segment)
			{
				ObstacleNode = node;
				if (segment == null)
				{
					segmentOrientation = NoSegment;
					return;
				}
				// Any segment that is not horizontal within 1E-08, diagonals included, is classed
				// as vertical.
				segmentOrientation = segment.IsHorizontal(1E-08d) ? HorizontalSegment : VerticalSegment;
			}
			
			internal Node GetNode()
			{
				return ObstacleNode;
			}
			
			/// <summary>
			/// Without a segment every direction is allowed; a vertical segment allows the
			/// directions where KPz.YOg holds, and a horizontal one the others.
			/// </summary>
			internal bool CanMove(Direction direction)
			{
				if (segmentOrientation == NoSegment)
				{
					return true;
				}
				bool vertical = segmentOrientation == VerticalSegment;
				return KPz.YOg(direction) == vertical;
			}
		}
		
		/// <summary>
		/// Orders obstacles by distance from center along one axis, nearest first, using plain
		/// layout bounds without margins.
		/// </summary>
		private sealed class ObstacleComparer : IComparer<Obstacle>
		{
			private readonly PointD center;
			private readonly bool horizontal;
			
			internal ObstacleComparer(PointD center, bool horizontal)
			{
				this.center = center;
				this.horizontal = horizontal;
			}
			
			public int Compare(Obstacle first, Obstacle second)
			{
				RectD firstBounds = first.ObstacleNode.Layout.Bounds;
				RectD secondBounds = second.ObstacleNode.Layout.Bounds;
				return W3.IEnumerableExtensions.Compare(GetDistance(firstBounds), GetDistance(secondBounds));
			}
			
			/// <summary>
			/// Gap between center and the nearer side of bounds on the chosen axis, zero when
			/// center lies within them; bounds from X 100 to 140 with center X 50 give 50.
			/// </summary>
			private double GetDistance(RectD bounds)
			{
				PointD topLeft = new PointD(bounds.X, bounds.Y);
				PointD bottomRight = new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height);
				if (horizontal)
				{
					double distanceX = 0.0d;
					if (bottomRight.X < center.X)
					{
						distanceX += System.Math.Abs(center.X - bottomRight.X);
					}
					else if (topLeft.X > center.X)
					{
						distanceX += System.Math.Abs(center.X - topLeft.X);
					}
					return distanceX;
				}
				double distanceY = 0.0d;
				if (bottomRight.Y < center.Y)
				{
					distanceY += System.Math.Abs(center.Y - bottomRight.Y);
				}
				else if (topLeft.Y > center.Y)
				{
					distanceY += System.Math.Abs(center.Y - topLeft.Y);
				}
				return distanceY;
			}
		}
		
		/// <summary>
		/// One end of an edge attached to a group: the side it leaves by, its port location, and
		/// whether it is the source end.
		/// </summary>
		private sealed class EdgeEnd
		{
			internal readonly Edge ConnectedEdge;
			internal readonly Direction Side;
			internal readonly PointD Location;
			internal readonly bool IsSource;
			
			internal EdgeEnd(Edge edge, Direction side, PointD location, bool isSource)
			{
				ConnectedEdge = edge;
				Side = side;
				Location = location;
				IsSource = isSource;
			}
		}
		
		/// <summary>
		/// Replaces a group node while shifting, using four corner helpers and side helpers that
		/// map back to this object. Group bounds are read from the TopLeft and BottomRight helpers,
		/// and the edges moved off the group are kept for Restore.
		/// </summary>
		internal sealed class GroupInfo
		{
			private readonly Node groupNode;
			private readonly LayoutGraph graph;
			private readonly YList<Node> helperNodes;
			private readonly YList<Edge> outEdges;
			private readonly YList<Edge> inEdges;
			private readonly IMapper<Node, GroupInfo> groupInfos;
			private readonly InsetsD margins;
			private readonly InsetsD padding;
			internal readonly Node TopLeft;
			internal readonly Node TopRight;
			internal readonly Node BottomRight;
			internal readonly Node BottomLeft;
			
			/// <summary>
			/// Corner helpers sit on the group's current corners; padding falls back to ZeroInsets
			/// when there is no padding map or no entry.
			/// </summary>
			internal GroupInfo(Node groupNode, LayoutGraph graph, IMapper<Node, GroupInfo> groupInfos, IMapper<Node, InsetsD?> paddings)
			{
				this.groupNode = groupNode;
				this.graph = graph;
				this.groupInfos = groupInfos;
				outEdges = new YList<Edge>();
				inEdges = new YList<Edge>();
				helperNodes = new YList<Node>();
				margins = NodeMarginSupport.GetMargins(graph, groupNode);
				InsetsD? groupPadding = paddings == null ? null : paddings[groupNode];
				padding = groupPadding.HasValue ? groupPadding.GetValueOrDefault() : ClearAreaAlgorithm.ZeroInsets;
				RectD bounds = groupNode.Layout.Bounds;
				TopLeft = CreateHelperNode(bounds.X, bounds.Y);
				TopRight = CreateHelperNode(bounds.X + bounds.Width, bounds.Y);
				BottomRight = CreateHelperNode(bounds.X + bounds.Width, bounds.Y + bounds.Height);
				BottomLeft = CreateHelperNode(bounds.X, bounds.Y + bounds.Height);
			}
			
			internal Node GetGroupNode()
			{
				return groupNode;
			}
			
			internal LayoutGraph GetGraph()
			{
				return graph;
			}
			
			/// <summary>
			/// Every helper is registered in groupInfos and kept in helperNodes, so Restore can
			/// remove it.
			/// </summary>
			internal Node CreateHelperNode(double x, double y)
			{
				Node node = ClearAreaAlgorithm.CreateDummyNode(graph, x, y);
				groupInfos[node] = this;
				helperNodes.Add(node);
				return node;
			}
			
			internal InsetsD GetMargins()
			{
				return margins;
			}
			
			internal InsetsD GetPadding()
			{
				return padding;
			}
			
			internal void AddEdge(Edge edge, bool outgoing)
			{
				if (outgoing)
				{
					outEdges.Add(edge);
					return;
				}
				inEdges.Add(edge);
			}
			
			/// <summary>
			/// Puts the group node back with bounds from the helpers for routing; Remove takes it
			/// out again.
			/// </summary>
			internal void Reinsert()
			{
				graph.Reinsert(groupNode);
				var bounds = GetBounds();
				groupNode.Layout.Bounds = bounds;
			}
			
			internal void Remove()
			{
				graph.Remove(groupNode);
			}
			
			/// <summary>
			/// Final teardown: reinserts the group node and sizes and places it from the helpers.
			/// Every recorded edge is moved back onto it with its port location kept, and all
			/// helpers are removed.
			/// </summary>
			internal void Restore()
			{
				graph.Reinsert(groupNode);
				var bounds = GetBounds();
				NodeLayout layout = groupNode.Layout;
				double width = bounds.GetSize().Width;
				layout.SetSize(width, bounds.GetSize().Height);
				groupNode.Layout.TopLeft = bounds.GetTopLeft();
				foreach (Edge edge in outEdges)
				{
					PointD location = edge.SourcePortLocation;
					graph.ChangeEdge(edge, groupNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					edge.SourcePortLocation = location;
				}
				foreach (Edge edge in inEdges)
				{
					PointD location = edge.TargetPortLocation;
					graph.ChangeEdge(edge, edge.Source, groupNode, null, RelativePosition.After, null, RelativePosition.After);
					edge.TargetPortLocation = location;
				}
				foreach (Node node in helperNodes)
				{
					graph.Remove(node);
				}
			}
			
			/// <summary>
			/// Bounds minus the padding on each side.
			/// </summary>
			internal RectD GetInnerBounds()
			{
				PointD topLeft = TopLeft.Layout.Center;
				PointD bottomRight = BottomRight.Layout.Center;
				return new RectD(topLeft.X + padding.Left, topLeft.Y + padding.Top, bottomRight.X - topLeft.X - padding.Left - padding.Right, bottomRight.Y - topLeft.Y - padding.Top - padding.Bottom);
			}
			
			internal RectD GetBounds()
			{
				PointD topLeft = TopLeft.Layout.Center;
				PointD bottomRight = BottomRight.Layout.Center;
				return new RectD(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
			}
		}
		
		/// <summary>
		/// Ties an edge label to the proxy node that is shifted in its place.
		/// </summary>
		internal sealed class EdgeLabelProxy
		{
			internal readonly Edge OwnerEdge;
			private readonly EdgeLabel label;
			internal readonly Node ProxyNode;
			
			internal EdgeLabelProxy(EdgeLabel label, Edge edge, Node proxyNode)
			{
				this.label = label;
				OwnerEdge = edge;
				ProxyNode = proxyNode;
			}
			
			/// <summary>
			/// Centers the label on the proxy's final bounds and removes the proxy from the graph,
			/// so the proxy must not be used after Apply.
			/// </summary>
			internal void Apply(LayoutGraph graph)
			{
				RectD bounds = ProxyNode.Layout.Bounds;
				graph.Remove(ProxyNode);
				var labelLayout = new OrientedRectangle(label.Layout);
				labelLayout.Center = ClearAreaAlgorithm.CenterOf(bounds);
				label.Layout = labelLayout;
			}
		}
		
		/// <summary>
		/// Records an edge replaced by a chain of bend dummy nodes. Port offsets relative to the
		/// end nodes' centers are taken at split time, so the path can be rebuilt from the current
		/// node positions.
		/// </summary>
		internal sealed class SplitEdge
		{
			internal readonly Edge OriginalEdge;
			private readonly LayoutGraph graph;
			private readonly PointD sourceOffset;
			private readonly PointD targetOffset;
			private readonly YList<Node> bendNodes;
			
			internal SplitEdge(Edge edge, LayoutGraph graph)
			{
				OriginalEdge = edge;
				this.graph = graph;
				sourceOffset = edge.SourcePortOffset;
				targetOffset = edge.TargetPortOffset;
				bendNodes = new YList<Node>();
			}
			
			internal void AddBendNode(Node node)
			{
				bendNodes.Add(node);
			}
			
			internal Edge GetEdge()
			{
				return OriginalEdge;
			}
			
			/// <summary>
			/// Consecutive bend dummies whose centers are not axis-parallel join one Component, so
			/// diagonal pieces move as a unit.
			/// </summary>
			internal void MergeBendComponents(IMapper<Node, Component> components)
			{
				Node previous = null;
				foreach (Node node in bendNodes)
				{
					PointD? previousCenter;
					if (previous != null)
					{
						previousCenter = previous.Layout.Center;
					}
					else
					{
						previousCenter = null;
					}
					PointD center = node.Layout.Center;
					if (previousCenter.HasValue && !PartialEdgeRerouter.IsAxisParallel(previousCenter.Value, center))
					{
						ClearAreaAlgorithm.MergeComponents(previous, node, components);
					}
					previous = node;
				}
			}
			
			/// <summary>
			/// For every bend dummy, hides the incident links that are neither axis-parallel nor
			/// inside one Component.
			/// </summary>
			internal void HideNonStraightEdges(LayoutGraph graph, LayoutGraphHider hider, IMapper<Node, Component> components)
			{
				foreach (Node node in bendNodes)
				{
					YList<Edge> edges = new YList<Edge>();
					foreach (Edge edge in node.Edges)
					{
						if (!PartialEdgeRerouter.IsAxisParallel(edge.SourcePortLocation, edge.TargetPortLocation) && !ClearAreaAlgorithm.IsInsideComponent(edge, components))
						{
							edges.Add(edge);
						}
					}
					hider.HideEdges(edges);
				}
			}
			
			/// <summary>
			/// Source, bend dummies in order, then target.
			/// </summary>
			internal YList<Node> GetPathNodes()
			{
				YList<Node> nodes = new YList<Node>(bendNodes);
				nodes.AddFirst(OriginalEdge.Source);
				nodes.AddLast(OriginalEdge.Target);
				return nodes;
			}
			
			/// <summary>
			/// Rebuilds the path from current positions: the source center plus its stored offset,
			/// bends on the chain edges, each dummy's center, then the target center plus its
			/// offset.
			/// </summary>
			internal List<PointD> GetPathPoints()
			{
				List<PointD> points = new List<PointD>();
				PointD sourceCenter = OriginalEdge.Source.Layout.Center;
				points.Add(new PointD(sourceCenter.X + sourceOffset.X, sourceCenter.Y + sourceOffset.Y));
				if (bendNodes.tRP != 0)
				{
					points.AddRange(bendNodes.First.FirstInEdge.Bends.Select(bend => bend.Location));
					foreach (Node node in bendNodes)
					{
						points.Add(node.Layout.Center);
						points.AddRange(node.FirstOutEdge.Bends.Select(bend => bend.Location));
					}
				}
				PointD targetCenter = OriginalEdge.Target.Layout.Center;
				points.Add(new PointD(targetCenter.X + targetOffset.X, targetCenter.Y + targetOffset.Y));
				return points;
			}
			
			/// <summary>
			/// Returns at once when the original edge is still in the graph, which covers edges
			/// without bends. Otherwise it reinserts the edge with a path from GetPathPoints, drops
			/// each dummy from its Component when a map is given, and deletes the dummies.
			/// </summary>
			internal void Restore(IMapper<Node, Component> element2Component)
			{
				if (graph.Contains(OriginalEdge))
				{
					return;
				}
				graph.Reinsert(OriginalEdge);
				GraphPathHelpers.SetPathPoints(OriginalEdge, GetPathPoints().ToArray());
				foreach (Node node in bendNodes)
				{
					Component component = element2Component == null ? null : element2Component[node];
					if (component != null)
					{
						component.Remove(node);
						element2Component[node] = null;
					}
					graph.Remove(node);
				}
				bendNodes.Clear();
			}
			
			/// <summary>
			/// Uses exact equality, unlike the 0.1 tolerance applied to unsplit edges.
			/// </summary>
			internal bool IsUnmoved(IMapper<Node, PointD> originalCenters)
			{
				if (!originalCenters[OriginalEdge.Source].Equals(OriginalEdge.Source.Layout.Center) || !originalCenters[OriginalEdge.Target].Equals(OriginalEdge.Target.Layout.Center))
				{
					return false;
				}
				foreach (Node node in bendNodes)
				{
					if (!originalCenters[node].Equals(node.Layout.Center))
					{
						return false;
					}
				}
				return true;
			}
		}
		
		/// <summary>
		/// Nodes that shifting moves as one group; the cell map lets Remove unlink nodes added
		/// through Add directly.
		/// </summary>
		internal sealed class Component
		{
			internal readonly YList<Node> Nodes;
			private readonly IMapper<Node, ListCell<Node>> cells;
			
			internal Component() : this(new YList<Node>())
			{
			}
			
			internal Component(YList<Node> nodes)
			{
				Nodes = nodes;
				cells = zaldaNia.Utils.Mappers.CreateMapper<Node, ListCell<Node>>();
			}
			
			internal void Add(Node node)
			{
				ListCell<Node> cell = Nodes.AddLast(node);
				cells[node] = cell;
			}
			
			/// <summary>
			/// Nodes added through Add are unlinked through their cell; others, such as those in
			/// the list given to the constructor, are searched for in the list.
			/// </summary>
			internal void Remove(Node node)
			{
				ListCell<Node> cell = cells[node];
				if (cell != null)
				{
					Nodes.RemoveCell(cell);
					cells[node] = null;
					return;
				}
				Nodes.Remove(node);
			}
			
			[SpecialName]
			internal int GetSize()
			{
				return Nodes.Count;
			}
			
			internal YList<Node> GetNodes()
			{
				return Nodes;
			}
		}
	}
}

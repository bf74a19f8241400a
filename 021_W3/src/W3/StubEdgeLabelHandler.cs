using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;
namespace W3
{
	/// <summary>
	/// Handles the labels of edges that are split into stubs during orthogonal routing.
	/// Each label is represented by a node that sits on one of the stubs. </summary>
	internal class StubEdgeLabelHandler : IEdgeChangeListener
	{
		private static bool IsAtMarkedNode(Edge edge, IMapper<Node, SymmetrySyncStep.ContourEdges> markedNodes)
		{
			if (markedNodes != null)
			{
				if (markedNodes[edge.Source] != null || markedNodes[edge.Target] != null)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A data key for the label that belongs to a label node </summary>
		public static readonly NodeDataKey<EQJ> z2VE = bXdP.gXgp;

		protected EdgeLabelOrientationSupport AlgorithmField;
		protected PlanarizationInfo OwnerField;
		protected zaldaNia.Layout.Graph.LayoutGraph graph;
		/// <summary>
		/// The labels per edge data 
		/// </summary>
		protected internal IMapper<Edge, List<EQJ>> U2Vl;
		/// <summary>
		/// The label per label node data 
		/// </summary>
		protected IMapper<Node, EQJ> LabelPerNodeDp;

		/// <summary>
		/// A map: label -> enabled/disabled information
		/// This is used to determine whether a label should be moved or ignored
		/// </summary>
		protected IMapper<EQJ, bool> EnableOptionDp;

		/// <summary>
		/// Signals whether this stage is currently splitting edges. </summary>
		protected bool SplittingEdges;

		protected int OffsetField;
		protected OrthogonalRepresentation RouterField;
		/// <summary>
		/// Labels of all split edges </summary>
		protected internal IList<EQJ> Y2VO;

		private bool Installed;
		/// <summary>
		///  a map that contains the label lists of merged edges </summary>
		private IMapper<Edge, List<EQJ>> SynthesizedEdgesMapField;

		private IDictionary<EQJ, PointD> LabelCentersField;

		public StubEdgeLabelHandler()
		{
			this.Y2VO = new List<EQJ>();
		}

		public IDictionary<EQJ, PointD> j2VX()
		{
			return this.LabelCentersField;
		}

		public void O2V5(IDictionary<EQJ, PointD> labelCenters)
		{
			this.LabelCentersField = labelCenters;
		}

		public virtual void ANSO(PlanarizationInfo owner, IMapper<Edge, EQJ[]> newEdges, int offset)
		{
			this.OwnerField = owner;
			this.OffsetField = offset;
			this.graph = owner.GetGraph();
			this.U2Vl = zaldaNia.Utils.Mappers.CreateEdgeMapper<List<EQJ>>();
			this.LabelPerNodeDp = this.graph.CreateNodeDataMap<EQJ>();
			this.EnableOptionDp = zaldaNia.Utils.Mappers.CreateMapper<EQJ, bool>();
			// The label-per-node map is published under z2VE so other stages can look it up. n2hq
			// removes it again.
			this.graph.Context.AddItemData<EQJ>(z2VE, this.LabelPerNodeDp);
			this.SynthesizedEdgesMapField = zaldaNia.Utils.Mappers.CreateMapper<Edge, List<EQJ>>();
			this.AlgorithmField = CreateLabelAlgorithm();
			this.AlgorithmField.ReplaceStrategy(this.graph);

			Installed = true;
			IMapper<Node, SymmetrySyncStep.ContourEdges> markedNodes = this.graph.Context.GetItemData<SymmetrySyncStep.ContourEdges>(LayoutDataKeys.GroupingManagerDummyNodeGroupDataKey);
			foreach (Edge edge in graph.Edges)
			{
				bool isAtMarkedNode = IsAtMarkedNode(edge, markedNodes);
				EQJ[] split = newEdges[edge];
				if (split != null)
				{
					List<EQJ> list = new List<EQJ>(split.Length);
					for (int i = 0; i < split.Length; i++)
					{
						// Labels of edges that touch a node with an f504 entry are disabled, so
						// they are never shifted.
						EnableOptionDp[split[i]] = !isAtMarkedNode;
						list.Add(split[i]);
					}
					// Every label is also collected into Y2VO, which s2VW iterates.
					CollectionUtil.AddAll<EQJ>(Y2VO, list);
					// The list is sorted so that its order matches the per-stub order used in
					// R2hB. Rank 0 labels come first, then FrJ labels, then the rest.
					ListHelpers.StableSort<EQJ>(list, new PlacementComparer());
					this.U2Vl[edge] = list;
				}
			}

			// The handler registers itself with the owner. n2hq unregisters it with RemoveListener.
			owner.AddListener(this);
		}

		/// <returns> a new label placement algorithm. </returns>
		protected EdgeLabelOrientationSupport CreateLabelAlgorithm()
		{
			return new EdgeLabelOrientationSupport();
		}

		public void Q2VN(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors)
		{
			this.CDescriptorsField = descriptors;
		}

		public void x2Vm(OrthogonalRepresentation router)
		{
			this.RouterField = router;
		}

		/// <summary>
		/// Disables the labels of the given edges. </summary>
		/// <param name="stubs"> the edges whose labels are disabled </param>
		internal void r2ht(YList<Edge> stubs)
		{
			if (stubs != null && EnableOptionDp != null)
			{
				foreach (Edge edge in stubs)
				{
					List<EQJ> labels = this.U2Vl[edge];
					if (labels != null)
					{
						foreach (EQJ label in labels)
						{
							EnableOptionDp[label] = false;
						}
					}
				}
			}
		}

		public void n2hq()
		{
			this.graph.Context.Remove<EQJ>(z2VE);
			this.graph.DisposeDataMap<List<EQJ>>(this.U2Vl);
			this.graph.DisposeDataMap<EQJ>(this.LabelPerNodeDp);
			EnableOptionDp = null;

			this.OwnerField.RemoveListener(this);
		}

		/// <summary>
		/// Lets the router split each edge that carries labels into one part per label. </summary>
		public virtual void lNSz()
		{
			SplittingEdges = true;

			// Edges for which IsTemporary holds are left unsplit.
			foreach (Edge edge in this.graph.Collect_All_Edges())
			{
				if (!this.OwnerField.IsTemporary(edge))
				{
					List<EQJ> labels = this.U2Vl[edge];
					if (labels != null)
					{
						int n = labels.Count;
						if (n != 0)
						{
							// The edge is split into one part per label. The resulting callback
							// reaches ANik while SplittingEdges is true.
							this.RouterField.SplitSimpleEdge(edge, n);
						}
					}
				}
			}

			SplittingEdges = false;
		}

		public bool x2hk(Edge edge)
		{
			if (this.U2Vl == null)
			{
				return false;
			}
			List<EQJ> list = this.U2Vl[edge];
			return list != null && list.Count > 0;
		}

		public bool s2hh(YList<Edge> edges)
		{
			foreach (Edge edge in edges)
			{
				if (x2hk(edge))
				{
					return true;
				}
			}
			return false;
		}

		private static RectD EnlargeToInclude(RectD rect, PointD point)
		{
			// The rectangle is first grown by 5 on every side, so the result always includes that
			// margin. For example, (0,0,10,10) with point (30,5) gives (-5,-5,35,20).
			RectD enlarged = new RectD(rect.X - 5d, rect.Y - 5d, rect.Width + 10d, rect.Height + 10d);
			double minX = Math.Min(enlarged.X, point.X);
			double minY = Math.Min(enlarged.Y, point.Y);
			double maxX = Math.Max(enlarged.X + enlarged.Width, point.X);
			double maxY = Math.Max(enlarged.Y + enlarged.Height, point.Y);
			return new RectD(minX, minY, maxX - minX, maxY - minY);
		}

		private void StoreLabelCenter(EQJ label, PointD center)
		{
			if (j2VX() != null)
			{
				j2VX()[label] = center;
			}
		}

		/// <summary>
		/// Moves the label nodes along their stubs towards the edge ends as far as other elements
		/// allow and assigns the resulting label centers. </summary>
		/// <param name="boundsProvider"> provides the bounds of the elements that labels must not overlap </param>
		public void m2hF(PortCoveringNodeBoxes boundsProvider)
		{
			YList<Node> verticalNodes = new YList<Node>();
			YList<Node> horizontalNodes = new YList<Node>();
			YList<IPlaneObject> obstacles = new YList<IPlaneObject>();
			IMapper<Node, ListCell<IPlaneObject>> obstacleCells = this.graph.CreateNodeDataMap<ListCell<IPlaneObject>>();
			IMapper<Node, double> coordinates = this.graph.CreateNodeDataMap<double>();
			YList<Node> labelNodes = new YList<Node>();

			foreach (Node node in this.graph.Nodes)
			{
				foreach (RectD bounds in boundsProvider.W2ap(this.graph, node))
				{
					// If the provider returns several rectangles for a node, all of them become
					// obstacles, but only the cell of the last one is remembered for that node.
					obstacleCells[node] = obstacles.AddLast(new NodeMap<RectD>(bounds, bounds));
				}
				if (B2V7(node) != null)
				{
					// Nodes of horizontal stubs are sorted by X, and all other nodes are sorted by
					// Y.
					if (this.RouterField.GetFirstDirection(node.FirstOutEdge).IsHorizontal())
					{
						horizontalNodes.Add(node);
						coordinates[node] = node.Layout.X;
					}
					else
					{
						verticalNodes.Add(node);
						coordinates[node] = node.Layout.Y;
					}
					labelNodes.Add(node);
				}
			}

			// If there are no label nodes, there is nothing to shift, and the temporary maps are
			// released before returning.
			if (labelNodes.tRP == 0)
			{
				this.graph.DisposeDataMap<double>(coordinates);
				this.graph.DisposeDataMap<ListCell<IPlaneObject>>(obstacleCells);
				return;
			}

			AddEdgeInsetAreas(obstacles);

			// The passes run in a fixed order: first ascending shifts toward lower coordinates,
			// then descending shifts toward higher ones. Within each pass, a moved label re-enters
			// the obstacle list before the next label is checked, so the sort order decides which
			// label claims space first.
			NodeCoordinateComparer ascending = new NodeCoordinateComparer(coordinates, false);
			horizontalNodes.Sort(ascending);
			foreach (Node node in horizontalNodes)
			{
				EQJ label = B2V7(node);
				if (IsLabelEnabled(label))
				{
					LabelAlongEdgePlacements placement = label.pQF.PlacementAlongEdge;
					Edge edge;
					Edge otherEdge;
					GetEdges(node, out edge, out otherEdge);
					// A label is only moved when its preferred end lies in the shift direction of
					// the stub, as given by the direction string from GetShape. All other labels stay
					// at their routed position.
					if (placement == LabelAlongEdgePlacements.AtSource && this.RouterField.GetShape(edge).Equals(">"))
					{
						ShiftTowardsLowerX(node, label, otherEdge.Target.Layout.X + otherEdge.Target.Layout.Width, edge.SourcePortLocation, obstacles, obstacleCells);
					}
					else if (placement == LabelAlongEdgePlacements.AtTarget && this.RouterField.GetShape(edge).Equals("<"))
					{
						ShiftTowardsLowerX(node, label, edge.Target.Layout.X + edge.Target.Layout.Width, edge.SourcePortLocation, obstacles, obstacleCells);
					}
				}
			}

			verticalNodes.Sort(ascending);
			foreach (Node node in verticalNodes)
			{
				EQJ label = B2V7(node);
				if (IsLabelEnabled(label))
				{
					LabelAlongEdgePlacements placement = label.pQF.PlacementAlongEdge;
					Edge edge;
					Edge otherEdge;
					GetEdges(node, out edge, out otherEdge);
					if (placement == LabelAlongEdgePlacements.AtSource && this.RouterField.GetShape(edge).Equals("_"))
					{
						ShiftTowardsLowerY(node, label, otherEdge.Target.Layout.Y + otherEdge.Target.Layout.Height, edge.SourcePortLocation, obstacles, obstacleCells);
					}
					else if (placement == LabelAlongEdgePlacements.AtTarget && this.RouterField.GetShape(edge).Equals("^"))
					{
						ShiftTowardsLowerY(node, label, edge.Target.Layout.Y + edge.Target.Layout.Height, edge.SourcePortLocation, obstacles, obstacleCells);
					}
				}
			}

			NodeCoordinateComparer descending = new NodeCoordinateComparer(coordinates, true);
			horizontalNodes.Sort(descending);
			foreach (Node node in horizontalNodes)
			{
				EQJ label = B2V7(node);
				if (IsLabelEnabled(label))
				{
					LabelAlongEdgePlacements placement = label.pQF.PlacementAlongEdge;
					Edge edge;
					Edge otherEdge;
					GetEdges(node, out edge, out otherEdge);
					if (placement == LabelAlongEdgePlacements.AtTarget && this.RouterField.GetShape(edge).Equals(">"))
					{
						ShiftTowardsHigherX(node, label, edge.Target.Layout.X, edge.SourcePortLocation, obstacles, obstacleCells);
					}
					else if (placement == LabelAlongEdgePlacements.AtSource && this.RouterField.GetShape(edge).Equals("<"))
					{
						ShiftTowardsHigherX(node, label, otherEdge.Target.Layout.X, edge.SourcePortLocation, obstacles, obstacleCells);
					}
				}
			}

			verticalNodes.Sort(descending);
			foreach (Node node in verticalNodes)
			{
				EQJ label = B2V7(node);
				if (IsLabelEnabled(label))
				{
					LabelAlongEdgePlacements placement = label.pQF.PlacementAlongEdge;
					Edge edge;
					Edge otherEdge;
					GetEdges(node, out edge, out otherEdge);
					if (placement == LabelAlongEdgePlacements.AtSource && this.RouterField.GetShape(edge).Equals("^"))
					{
						ShiftTowardsHigherY(node, label, otherEdge.Target.Layout.Y, edge.SourcePortLocation, obstacles, obstacleCells);
					}
					else if (placement == LabelAlongEdgePlacements.AtTarget && this.RouterField.GetShape(edge).Equals("_"))
					{
						ShiftTowardsHigherY(node, label, edge.Target.Layout.Y, edge.SourcePortLocation, obstacles, obstacleCells);
					}
				}
			}

			foreach (Node node in labelNodes)
			{
				EQJ label = B2V7(node);
				PointD center = GetLocation(label, node.Layout.TopLeft, GetBendStub(node));
				label.DQa.Center = center;
				this.RouterField.SetBend(node);
			}

			this.graph.DisposeDataMap<double>(coordinates);
			this.graph.DisposeDataMap<ListCell<IPlaneObject>>(obstacleCells);
		}

		private bool IsLabelEnabled(EQJ label)
		{
			return EnableOptionDp == null || EnableOptionDp[label];
		}

		private void GetEdges(Node node, out Edge edge, out Edge otherEdge)
		{
			bool firstIsStub = this.RouterField.IsInsertedEdge(node.FirstOutEdge);
			edge = firstIsStub ? node.LastOutEdge : node.FirstOutEdge;
			otherEdge = firstIsStub ? node.FirstOutEdge : node.LastOutEdge;
		}

		/// <summary>
		/// Adds the areas that the edge insets reserve next to the source ports as obstacles. </summary>
		private void AddEdgeInsetAreas(YList<IPlaneObject> obstacles)
		{
			IMapper<Edge, InsetsD?> insets = this.graph.Context.GetItemData<InsetsD?>(GroupNodeRingReplacer.U2zk);
			if (insets == null)
			{
				return;
			}
			foreach (Edge edge in this.graph.Edges)
			{
				// Stub edges are skipped, so only edges for which IsInsertedEdge is false reserve an inset
				// area.
				if (this.RouterField.IsInsertedEdge(edge))
				{
					continue;
				}
				PointD source = edge.SourcePortLocation;
				PointD target = edge.TargetPortLocation;
				OrthogonalDirection direction = this.RouterField.GetFirstDirection(edge);
				InsetsD? edgeInsets = insets[edge];
				if (!edgeInsets.HasValue)
				{
					continue;
				}
				InsetsD value = edgeInsets.Value;
				RectD? area = null;
				// The corner is taken opposite the source on the side chosen by the routing
				// direction. The area spans both ports and that corner.
				if (OrthogonalDirection.Up.IsSameAs(direction))
				{
					area = calcLabelBoundingBox(source, target, source.X - value.Left, source.Y + value.Bottom);
				}
				else if (OrthogonalDirection.Right.IsSameAs(direction))
				{
					area = calcLabelBoundingBox(source, target, source.X - value.Left, source.Y - value.Top);
				}
				else if (OrthogonalDirection.Down.IsSameAs(direction))
				{
					area = calcLabelBoundingBox(source, target, source.X + value.Right, source.Y - value.Top);
				}
				else if (OrthogonalDirection.Left.IsSameAs(direction))
				{
					area = calcLabelBoundingBox(source, target, source.X + value.Right, source.Y + value.Bottom);
				}
				// Degenerate areas, meaning zero width or zero height, are not added as obstacles.
				if (area.HasValue && area.Value.Height > 0d && area.Value.Width > 0d)
				{
					obstacles.Add(new NodeMap<RectD>(area.Value, area.Value));
				}
			}
		}

		private void ShiftTowardsLowerX(Node node, EQJ label, double limit, PointD port, YList<IPlaneObject> obstacles, IMapper<Node, ListCell<IPlaneObject>> obstacleCells)
		{
			// The node's own rectangle is taken out of the obstacles so that it does not block
			// itself. MoveLabelNode puts it back at its new place.
			RectD bounds = obstacles.RemoveCell(obstacleCells[node]).Bounds;
			RectD area = EnlargeToInclude(bounds, port);
			// The search area runs from the limit up to the far side of the label, enlarged to
			// include the port.
			RectD searchArea = new RectD(limit, area.Y, area.X + area.Width - limit, area.Height);
			double right = limit;
			foreach (RectD obstacle in CalculateIntersectingRects(searchArea, obstacles))
			{
				right = Math.Max(right, obstacle.X + obstacle.Width);
			}
			// The label keeps a 5 unit gap from the nearest blocker, but it is never moved further
			// than its current position in the opposite direction. Because of the Math.Min, the
			// label can only move toward the limit or stay where it is.
			double x = Math.Min(right + 5d, bounds.X);
			MoveLabelNode(node, label, new RectD(x, bounds.Y, bounds.Width, bounds.Height), obstacles, obstacleCells);
		}

		private void ShiftTowardsLowerY(Node node, EQJ label, double limit, PointD port, YList<IPlaneObject> obstacles, IMapper<Node, ListCell<IPlaneObject>> obstacleCells)
		{
			RectD bounds = obstacles.RemoveCell(obstacleCells[node]).Bounds;
			RectD area = EnlargeToInclude(bounds, port);
			RectD searchArea = new RectD(area.X, limit, area.Width, area.Y + area.Height - limit);
			double bottom = limit;
			foreach (RectD obstacle in CalculateIntersectingRects(searchArea, obstacles))
			{
				bottom = Math.Max(bottom, obstacle.Y + obstacle.Height);
			}
			double y = Math.Min(bottom + 5d, bounds.Y);
			MoveLabelNode(node, label, new RectD(bounds.X, y, bounds.Width, bounds.Height), obstacles, obstacleCells);
		}

		private void ShiftTowardsHigherX(Node node, EQJ label, double limit, PointD port, YList<IPlaneObject> obstacles, IMapper<Node, ListCell<IPlaneObject>> obstacleCells)
		{
			RectD bounds = obstacles.RemoveCell(obstacleCells[node]).Bounds;
			RectD area = EnlargeToInclude(bounds, port);
			RectD searchArea = new RectD(area.X, area.Y, limit - area.X, area.Height);
			double left = limit;
			foreach (RectD obstacle in CalculateIntersectingRects(searchArea, obstacles))
			{
				left = Math.Min(left, obstacle.X);
			}
			// This mirrors the lower-side shift. The label's right edge stays 5 units before the
			// first blocker, and the label never moves below its current X.
			double x = Math.Max(left - 5d - bounds.Width, bounds.X);
			MoveLabelNode(node, label, new RectD(x, bounds.Y, bounds.Width, bounds.Height), obstacles, obstacleCells);
		}

		private void ShiftTowardsHigherY(Node node, EQJ label, double limit, PointD port, YList<IPlaneObject> obstacles, IMapper<Node, ListCell<IPlaneObject>> obstacleCells)
		{
			RectD bounds = obstacles.RemoveCell(obstacleCells[node]).Bounds;
			RectD area = EnlargeToInclude(bounds, port);
			RectD searchArea = new RectD(area.X, area.Y, area.Width, limit - area.Y);
			double top = limit;
			foreach (RectD obstacle in CalculateIntersectingRects(searchArea, obstacles))
			{
				top = Math.Min(top, obstacle.Y);
			}
			double y = Math.Max(top - 5d - bounds.Height, bounds.Y);
			MoveLabelNode(node, label, new RectD(bounds.X, y, bounds.Width, bounds.Height), obstacles, obstacleCells);
		}

		private void MoveLabelNode(Node node, EQJ label, RectD newBounds, YList<IPlaneObject> obstacles, IMapper<Node, ListCell<IPlaneObject>> obstacleCells)
		{
			obstacleCells[node] = obstacles.AddLast(new NodeMap<RectD>(newBounds, newBounds));
			// The center is stored from the new top left, and MoveLabelNode moves the node
			// afterwards. The final centers are recomputed again in
			// the loop at the end of m2hF.
			StoreLabelCenter(label, GetLocation(label, newBounds.GetTopLeft(), GetBendStub(node)));
			node.Layout.TopLeft = newBounds.GetTopLeft();
		}

		internal void g2hf(Node left, Edge leftEdge, Edge rightEdge, Edge oldLeftEdge, Edge oldRightEdge)
		{
			EQJ label = B2V7(left);
			if (label != null)
			{
				List<EQJ> list = new List<EQJ>();
				list.Add(label);
				// Earlier merged label lists of the replaced edges are appended to the new list.
				// Their old entries are then cleared, so each list is held by only one edge pair.
				List<EQJ> oldLeftList = SynthesizedEdgesMapField[oldLeftEdge];
				if (oldLeftList != null)
				{
					CollectionOps.AddAll<EQJ>(list, oldLeftList);
					SynthesizedEdgesMapField[oldLeftEdge] = null;
				}
				List<EQJ> oldRightList = SynthesizedEdgesMapField[oldRightEdge];
				if (oldRightList != null)
				{
					CollectionOps.AddAll<EQJ>(list, oldRightList);
					SynthesizedEdgesMapField[oldRightEdge] = null;
				}
				// Both new edges share the same list instance, so a change through one is seen
				// through the other.
				SynthesizedEdgesMapField[leftEdge] = list;
				SynthesizedEdgesMapField[rightEdge] = list;
			}
		}

		internal List<EQJ> c2h0(Edge edge)
		{
			return SynthesizedEdgesMapField[edge];
		}


		private static RectD calcLabelBoundingBox(PointD pS, PointD pT, double x2, double y2)
		{
			double minX = Math.Min(Math.Min(pS.X, pT.X), x2);
			double maxX = Math.Max(Math.Max(pS.X, pT.X), x2);
			double minY = Math.Min(Math.Min(pS.Y, pT.Y), y2);
			double maxY = Math.Max(Math.Max(pS.Y, pT.Y), y2);
			return new RectD(minX, minY, maxX - minX, maxY - minY);
		}

		private YList<RectD> CalculateIntersectingRects(RectD labelRect, YList<IPlaneObject> placements)
		{
			YList<RectD> @fixed = new YList<RectD>();
			foreach (IPlaneObject placementObj in placements)
			{
				RectD placement = placementObj.Bounds;
				// A placement counts if it overlaps the query rectangle or either rectangle
				// contains the other.
				if (RectangleOps.Overlaps(placement, labelRect) || RectangleOps.OverlapsOrTouches(placement, labelRect) || RectangleOps.OverlapsOrTouches(labelRect, placement))
				{
					@fixed.Add(placement);
				}
			}

			return @fixed;
		}


		/// <summary>
		/// Called when an edge has been split into stubs. </summary>
		/// <param name="e"> the edge that was split </param>
		/// <param name="stubs"> the stubs that make up the edge </param>
		public void ANik(Edge e, Edge[] stubs)
		{
			// During lNSz the split comes from the label pass itself, so the label nodes must be
			// created and sized. Any other split only redistributes the label lists among the
			// stubs.
			if (this.SplittingEdges)
			{
				R2hB(e, stubs);
			}
			else
			{
				v2hs(e, stubs);
			}
		}

		public void v2hs(Edge e, Edge[] stubs)
		{
			var labels = this.U2Vl[e];
			// Edges without labels, or split into fewer than two stubs, keep their current
			// assignment.
			if (labels == null || CollectionOps.IsNullOrEmpty<EQJ>(labels) || stubs.Length < 2)
			{
				return;
			}
			List<EQJ> noLabels = new List<EQJ>();
			List<EQJ> begin = new List<EQJ>();
			List<EQJ> end = new List<EQJ>();
			var enumerator = labels.GetEnumerator();
			while (enumerator.MoveNext())
			{
				EQJ label = enumerator.Current;
				EdgeLabelPreferredPlacement model = label.pQF;
				// The labels are grouped with the same tests PlacementComparer uses for its ranks.
				// The FrJ labels go to the middle stub, the second group goes to the last stub,
				// and all others go to the first stub.
				if (model.AllowsCenter())
				{
					end.Add(label);
				}
				else if (!model.AllowsSourcePort() && !model.AllowsCenter())
				{
					begin.Add(label);
				}
				else
				{
					noLabels.Add(label);
				}
			}

			// With two stubs, the first stub keeps the labels of the third group, and the second
			// stub gets the FrJ labels followed by the rest.
			if (stubs.Length == 2)
			{
				this.U2Vl[stubs[0]] = noLabels;
				CollectionOps.AddAll<EQJ>(end, begin);
				this.U2Vl[stubs[1]] = end;
			}
			else
			{
				Edge first = stubs[0];
				Edge last = stubs[stubs.Length - 1];
				// This is the middle stub, rounded down. For example, 3 stubs give index 1 and 4
				// stubs give index 1. Because middle is computed after first and last, with 3
				// stubs it differs from both.
				Edge middle = stubs[(stubs.Length + 1) / 2 - 1];
				this.U2Vl[first] = noLabels;
				this.U2Vl[last] = begin;
				this.U2Vl[middle] = end;
			}
		}

		private static OrthogonalLayoutEdgeDescriptor CreateBendCountingDescriptor(double labelWidth)
		{
			return new OrthogonalLayoutEdgeDescriptor()
			{
				MinimumFirstSegmentLength = 0,
				MinimumLastSegmentLength = 0,
				MinimumSegmentLength = labelWidth
			};
		}

		public void R2hB(Edge e, Edge[] stubs)
		{
			var labels = this.U2Vl[e];
			Direction direction = this.GetDirection(e);
			if (this.CDescriptorsField != null && this.CDescriptorsField[e] != null)
			{
				OrthogonalLayoutEdgeDescriptor descriptor = this.CDescriptorsField[e];
				int currentLength = 0;
				for (int i = 0; i < labels.Count; i++)
				{
					EQJ label = labels[i];
					if (this.AlgorithmField != null)
					{
						this.AlgorithmField.MemorizeLabel(this.graph, label, direction);
					}
					// The label extent along the edge is used: height for directions where wO7
					// holds, width otherwise. It is floored before summing, so fractional parts
					// are dropped per label.
					currentLength += (int) System.Math.Floor(KPz.wO7(direction) ? label.Height : label.Width);
				}

				// The target length is the larger of the first plus last minimum segment lengths
				// and the minimum segment length, rounded up. Stubs get new descriptors only when
				// this exceeds the summed label extents.
				int maxLength = (int)System.Math.Ceiling(Math.Max(descriptor.MinimumFirstSegmentLength + descriptor.MinimumLastSegmentLength, descriptor.MinimumSegmentLength));
				if (maxLength > currentLength)
				{
					// Segment length is spread in whole multiples of the offset over labels.Count
					// + 1 parts. Example: maxLength 100, currentLength 20, 2 labels, offset 10
					// gives 10 * (80 / 30) = 20 per part.
					int segmentMultiple = this.OffsetField * ((maxLength - currentLength) / ((labels.Count + 1) * this.OffsetField));
					// The remainder goes to the first stub. In the example it is 100 - 20 * 3 =
					// 40, so the first stub asks for 60 and every other stub asks for 20.
					int segmentRemainder = maxLength - segmentMultiple * (labels.Count + 1);

					for (int i = 0; i < stubs.Length; i++)
					{
						int segmentLength = (i == 0) ? segmentMultiple + segmentRemainder : segmentMultiple;
						this.CDescriptorsField[stubs[i]] = CreateBendCountingDescriptor(segmentLength);
					}
				}
			}

			// Label i is bound to the target node of stub i. This requires stubs.Length to be
			// greater than labels.Count, which holds when the router split the edge with
			// SplitSimpleEdge(edge, labels.Count).
			for (int i = 0; i < labels.Count; i++)
			{
				// find end label assigned to this stub
				Node node = stubs[i].Target;
				this.OwnerField.MarkDummy(node);
				EQJ label = labels[i];
				this.LabelPerNodeDp[node] = label;
				SizeD size = GetLabelSize(label, e);
				// assign final size
				node.Layout.SetSize((double)size.Width, (double)size.Height);
			}
		}

		private Direction GetDirection(Edge e)
		{
			OrthogonalDirection direction = this.RouterField.GetFirstDirection(e);
			if (OrthogonalDirection.Up.IsSameAs(direction))
			{
				return Direction.Up;
			}
			if (OrthogonalDirection.Right.IsSameAs(direction))
			{
				return Direction.Right;
			}
			if (OrthogonalDirection.Down.IsSameAs(direction))
			{
				return Direction.Down;
			}
			if (OrthogonalDirection.Left.IsSameAs(direction))
			{
				return Direction.Left;
			}
			throw new InvalidOperationException("Invalid direction");
		}

		/// <summary>
		/// Outer and positional side labels may have a distance to edge. This means, they need some
		/// additional space. As we now add additional sub-segments for the labels, we need to
		/// increase the size of the label not, to create that distance by spacers. </summary>
		/// <param name="label"> the label item </param>
		/// <param name="e"> the edge item </param>
		/// <returns> the size with respect to side placement and distances set in the edge model </returns>
		private SizeD GetLabelSize(EQJ label, Edge e)
		{
			Direction dir = GetDirection(e);
			EdgeLabelPreferredPlacement model = label.pQF;
			double width = label.Width;
			double height = label.Height;
			if (!model.AllowsOnEdge())
			{ // side placement; (not inside on the edge)
				if (dir == Direction.Down || dir == Direction.Up)
				{
					width += Math.Max(0, model.DistanceToEdge);
				}
				else if ((dir == Direction.Left) || (dir == Direction.Right))
				{
					height += Math.Max(0, model.DistanceToEdge);
				}
			}
			return new SizeD(width, height);
		}

		/// <summary>
		/// Applies label model to those labels that are situated at stubs </summary>
		/// <param name="label"> the label item </param>
		/// <param name="startPoint"> the point from which we calculate </param>
		/// <param name="stubEdgeToAttachTo"> the edge on which layout is applied </param>
		/// <returns> the center of the label </returns>
		private PointD GetLocation(EQJ label, PointD startPoint, Edge stubEdgeToAttachTo)
		{
			double pSx = stubEdgeToAttachTo.SourcePortLocation.X;
			double pSy = stubEdgeToAttachTo.SourcePortLocation.Y;

			EdgeLabelPreferredPlacement lModel = label.pQF;
			LabelAlignment d = this.GetLabelSide(stubEdgeToAttachTo, lModel);

			double lwidth = label.Width;
			double lheight = label.Height;

			double resx = startPoint.X;
			double resy = startPoint.Y;

			// For side labels, the label is aligned at the distance from the stub's source port on
			// the side away from the edge. When the label is on the edge, the start point is kept
			// unchanged.
			double distance = Math.Max(0, lModel.DistanceToEdge);
			switch (d)
			{
				case LabelAlignment.uoE:
					resx = pSx + distance;
					break;
				case LabelAlignment.Do3:
					resx = pSx - distance - lwidth;
					break;
				case LabelAlignment.YoA:
					resy = pSy + distance;
					break;
				case LabelAlignment.Tom:
					resy = pSy - distance - lheight;
					break;
			}
			// The result is the center, so half the label size is added to the top left.
			return new PointD(resx + lwidth * 0.5, resy + lheight * 0.5);
		}
		private Edge GetBendStub(Node stubNode)
		{
			Edge found = stubNode.FirstInEdge;
			// For a node's stub edge, the routed edge that IsInsertedEdge reports is replaced by the edge
			// GetReverseEdge returns.
			if (this.RouterField.IsInsertedEdge(found))
			{
				found = this.RouterField.GetReverseEdge(found);
			}

			return found;
		}

		public void s2VW()
		{
			if (this.AlgorithmField != null)
			{
				foreach (EQJ placement in this.Y2VO)
				{
					this.AlgorithmField.RestoreLabelPlacement(this.graph, placement);
				}
			}
		}

		public void L2V2()
		{
			if (this.Installed && this.AlgorithmField != null)
			{
				this.AlgorithmField.RestoreStrategy(this.graph);
			}
		}


		private LabelAlignment GetLabelSide(Edge e, EdgeLabelPreferredPlacement model)
		{
			LabelEdgeSides side = model.EdgeSide;
			Direction direction = this.GetDirection(e);
			if (side != LabelEdgeSides.OnEdge)
			{
				if (direction == Direction.Up && side == LabelEdgeSides.LeftOfEdge || direction == Direction.Down && side == LabelEdgeSides.RightOfEdge)
				{
					return LabelAlignment.Do3;
				}
				else if (direction == Direction.Up && side == LabelEdgeSides.RightOfEdge || direction == Direction.Down && side == LabelEdgeSides.LeftOfEdge)
				{
					return LabelAlignment.uoE;
				}
				else if (direction == Direction.Left && side == LabelEdgeSides.RightOfEdge || direction == Direction.Right && side == LabelEdgeSides.LeftOfEdge)
				{
					return LabelAlignment.Tom;
				}
				else if (direction == Direction.Left && side == LabelEdgeSides.LeftOfEdge || direction == Direction.Right && side == LabelEdgeSides.RightOfEdge)
				{
					return LabelAlignment.YoA;
				}
			}
			return LabelAlignment.EoY;
		}


		/// <summary>
		/// Joins the label lists of the given edges into a single list and assigns it to
		/// the remaining edge.
		/// </summary>
		/// <param name="newStubs"> the edges whose labels are joined </param>
		/// <param name="oldestStub"> the edge that receives the joined labels </param>
		public void nNih(Edge[] newStubs, Edge oldestStub)
		{
			List<EQJ> joinedLabels = null;
			// join labels
			for (int i = 0; i < newStubs.Length; i++)
			{
				List<EQJ> labels = this.U2Vl[newStubs[i]];
				if (labels != null)
				{
					// The first non-null list is reused and extended in place rather than copied.
					// Its contents are then held by oldestStub as well. If all lists are null,
					// oldestStub gets null.
					if (joinedLabels == null)
					{
						joinedLabels = labels;
					}
					else
					{
						CollectionOps.AddAll<EQJ>(joinedLabels, labels);
					}
				}
			}
			this.U2Vl[oldestStub] = joinedLabels;
		}

		public void DNiV(Edge edge, Face[] stubs0, Face[] stubs1)
		{
		}

		public void TNip(Edge edge, Face[] stubs0, Face[] stubs1)
		{
		}

		internal EQJ B2V7(Node node)
		{
			return this.LabelPerNodeDp[node];
		}

		protected IMapper<Edge, OrthogonalLayoutEdgeDescriptor> CDescriptorsField;

		/// <summary>
		/// Orders nodes by a coordinate, ascending or descending. </summary>
		internal sealed class NodeCoordinateComparer : IComparer<Node>
		{
			private readonly IMapper<Node, double> coordinates;
			private readonly bool descending;

			internal NodeCoordinateComparer(IMapper<Node, double> coordinates, bool descending)
			{
				this.coordinates = coordinates;
				this.descending = descending;
			}

			public int Compare(Node x, Node y)
			{
				double first = coordinates[x];
				double second = coordinates[y];
				// The comparer returns 0 for equal coordinates, so the order of ties is left to
				// the sort.
				if (first < second)
				{
					return descending ? 1 : -1;
				}
				if (first > second)
				{
					return descending ? -1 : 1;
				}
				return 0;
			}
		}

		/// <summary>
		/// Orders labels by their preferred placement along the edge. </summary>
		internal sealed class PlacementComparer : IComparer<EQJ>
		{
			public int Compare(EQJ x, EQJ y)
			{
				int first = GetRank(x.pQF);
				int second = GetRank(y.pQF);
				if (first < second)
				{
					return -1;
				}
				if (first > second)
				{
					return 1;
				}
				return 0;
			}

			private int GetRank(EdgeLabelPreferredPlacement placement)
			{
				if (placement.AllowsCenter())
				{
					return 1;
				}
				if (!placement.AllowsSourcePort() && !placement.AllowsCenter())
				{
					return 2;
				}
				return 0;
			}
		}
	}
}

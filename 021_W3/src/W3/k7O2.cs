/*
 * Supplies a hierarchical layout's per-edge and per-node settings to an edge-routing base class,
 * and temporarily rewrites them so curved edges are first routed with non-curved styles and extra
 * room. The setters must run before use: Prepare calls graphModifier without a null check, and
 * zNoF and hNoc read the label handler and column grid. Prepare passes curved edges to OHn. When
 * fHb() holds, it also pads distances and segment lengths by 15, swaps curved routing styles for
 * copies, and raises NodeToEdgeDistance. P7OL restores the styles and that distance, while qNob
 * removes the per-edge padding and hands the padded edges to EKV.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    internal class k7O2 : iHw
	{
		/// <summary>
		/// Source of every edge and node descriptor the overrides read; it is set only in the
		/// constructor.
		/// </summary>
		private readonly HierarchicalLayoutContext layoutContext;

		private DrawingDistanceCalculator distanceCalculator;

		private HierarchicalSelfLoopRouter graphModifier;

		private HierarchicalEdgeLabelHandler nodeLabelData;

		private LayoutGrid columnData;

		/// <summary>
		/// Maps each edge descriptor whose style was replaced to its original
		/// RoutingStyleDescriptor; it is filled in Prepare and set to null again by P7OL.
		/// </summary>
		private DefaultingHashMap<HierarchicalLayoutEdgeDescriptor, RoutingStyleDescriptor> originalRoutingStyles;

		/// <summary>
		/// Stays null unless Prepare ran with fHb() true; o7Oy returns whatever it currently holds.
		/// </summary>
		private IMapper<Node, double> nodeValues;

		internal k7O2(LayoutGraph graph, HierarchicalLayoutContext context) : base(graph)
		{
			layoutContext = context;
		}

		/// <summary>
		/// Must be set before Prepare, which calls I7aj and P7aS on it without a null check.
		/// </summary>
		internal void H7Og(HierarchicalSelfLoopRouter modifier)
		{
			graphModifier = modifier;
		}

		/// <summary>
		/// Read by zNoF for every port distance, so it must be set before routing asks for one.
		/// </summary>
		internal void u7O7(HierarchicalEdgeLabelHandler labelData)
		{
			nodeLabelData = labelData;
		}

		internal void x7OX(LayoutGrid columns)
		{
			columnData = columns;
		}

		internal void i7O5(DrawingDistanceCalculator calculator)
		{
			distanceCalculator = calculator;
		}

		internal IMapper<Node, double> o7Oy()
		{
			return nodeValues;
		}

		/// <summary>
		/// Takes the larger of the descriptor's minimum distance and the calculator's EdgeDistance,
		/// e.g. 5 and 10 give 10; without a calculator the descriptor value stands.
		/// </summary>
		protected override double xNoQ(Edge edge)
		{
			double minimumDistance = layoutContext.GetEdgeContext(edge).EdgeDescriptor.MinimumDistance;
			if (distanceCalculator != null)
			{
                minimumDistance = Math.Max(minimumDistance, distanceCalculator.EdgeDistance);
			}
			return minimumDistance;
		}

		/// <summary>
		/// Prepare adds 15 to NodeToEdgeDistance when fHb() holds, so results here include that
		/// padding until P7OL removes it.
		/// </summary>
		protected override double UNoi(Node node)
		{
			double minimumDistance = layoutContext.GetNodeContext(node).NodeDescriptor.MinimumDistance;
			if (distanceCalculator != null)
			{
                minimumDistance = Math.Max(minimumDistance, distanceCalculator.NodeToEdgeDistance);
			}
			return minimumDistance;
		}

		protected override double UNoi(Edge edge)
		{
			return 0.0;
		}

		protected override double LNoS(Edge edge)
		{
			return layoutContext.GetEdgeContext(edge).Thickness;
		}

		protected override double tNoD(Edge edge)
		{
			return layoutContext.GetEdgeContext(edge).EdgeDescriptor.MinimumFirstSegmentLength;
		}

		protected override double JNoj(Edge edge)
		{
			return layoutContext.GetEdgeContext(edge).EdgeDescriptor.MinimumLastSegmentLength;
		}

		protected internal override void Prepare()
		{
			base.Prepare();
			graphModifier.I7aj(Tb5);
			// The loop runs after I7aj has received the graph, so it sees the edge set as that
			// call leaves it. Self-loops are marked by their self-loop style. Edges between
			// different layers are marked when any of the default, back-loop or grouped styles is
			// Curved.
			foreach (Edge edge in Tb5.Edges)
			{
				RoutingStyleDescriptor routingStyleDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor;
				if (edge.SelfLoop)
				{
					if (IsCurved(routingStyleDescriptor.SelfLoopRoutingStyle))
					{
						OHn(edge);
					}
					continue;
				}
				int layer = layoutContext.GetNodeContext(edge.Source).Layer;
				int layer2 = layoutContext.GetNodeContext(edge.Target).Layer;
				// A same-layer edge whose same-layer style is not curved falls through, but the
				// next test requires different layers, so it is not marked.
				if (layer == layer2)
				{
					if (IsCurved(routingStyleDescriptor.SameLayerEdgeRoutingStyle))
					{
						OHn(edge);
						continue;
					}
				}
				if (layer != layer2 && (IsCurved(routingStyleDescriptor.DefaultRoutingStyle) || IsCurved(routingStyleDescriptor.BackLoopRoutingStyle) || IsCurved(routingStyleDescriptor.GroupedEdgeRoutingStyle)))
				{
					OHn(edge);
				}
			}
			if (fHb())
			{
				originalRoutingStyles = new DefaultingHashMap<HierarchicalLayoutEdgeDescriptor, RoutingStyleDescriptor>();
				foreach (Edge edge2 in Tb5.Edges)
				{
					HierarchicalLayoutEdgeDescriptor edgeDescriptor = layoutContext.GetEdgeContext(edge2).EdgeDescriptor;
					// Only edges accepted by tKY get padding and a style swap; all others keep
					// their descriptors as they are.
					if (tKY(edge2))
					{
						RoutingStyleDescriptor routingStyleDescriptor2 = edgeDescriptor.RoutingStyleDescriptor;
						if (edge2.SelfLoop)
						{
							// Self-loops grow both end segments by 15 plus the node's widest
							// margin, e.g. margins 5, 10, 3 and 8 give +25; qNob subtracts the
							// same amount.
							double maxInset = GetMaxInset(edge2.Source);
							edgeDescriptor.MinimumFirstSegmentLength = edgeDescriptor.MinimumFirstSegmentLength + 15.0 + maxInset;
							edgeDescriptor.MinimumLastSegmentLength = edgeDescriptor.MinimumLastSegmentLength + 15.0 + maxInset;
						}
						else
						{
							// Organic ends get no minimum first segment, and a minimum of zero
							// stays zero instead of becoming 15.
							if (routingStyleDescriptor2.SourceCurveConnectionStyle == CurveConnectionStyle.Organic)
							{
								edgeDescriptor.MinimumFirstSegmentLength = 0.0;
							}
							else
							{
								edgeDescriptor.MinimumFirstSegmentLength = ((edgeDescriptor.MinimumFirstSegmentLength > 0.0) ? (edgeDescriptor.MinimumFirstSegmentLength + 15.0) : 0.0);
							}
							if (routingStyleDescriptor2.TargetCurveConnectionStyle == CurveConnectionStyle.Organic)
							{
								edgeDescriptor.MinimumLastSegmentLength = 0.0;
							}
							else
							{
								edgeDescriptor.MinimumLastSegmentLength = ((edgeDescriptor.MinimumLastSegmentLength > 0.0) ? (edgeDescriptor.MinimumLastSegmentLength + 15.0) : 0.0);
							}
						}
						edgeDescriptor.MinimumDistance = edgeDescriptor.MinimumDistance + 15.0;
						// The copy-and-swap runs only while VY7 is false for the descriptor.
						// Afterwards the descriptor holds the copy and the map holds the original,
						// which P7OL puts back. Curved sub-styles in the copy become orthogonal,
						// polyline or octilinear.
						if (!originalRoutingStyles.VY7(edgeDescriptor))
						{
							RoutingStyleDescriptor routingStyleDescriptor3 = routingStyleDescriptor2.Copy();
							edgeDescriptor.RoutingStyleDescriptor = routingStyleDescriptor3;
							originalRoutingStyles[edgeDescriptor] = routingStyleDescriptor2;
							if (IsCurved(routingStyleDescriptor2.SelfLoopRoutingStyle))
							{
								routingStyleDescriptor3.SelfLoopRoutingStyle = RoutingStyle.Orthogonal;
							}
							if (IsCurved(routingStyleDescriptor2.DefaultRoutingStyle))
							{
								routingStyleDescriptor3.DefaultRoutingStyle = RoutingStyle.Polyline;
							}
							if (IsCurved(routingStyleDescriptor2.SameLayerEdgeRoutingStyle))
							{
								routingStyleDescriptor3.SameLayerEdgeRoutingStyle = RoutingStyle.Orthogonal;
							}
							if (IsCurved(routingStyleDescriptor2.GroupedEdgeRoutingStyle))
							{
								routingStyleDescriptor3.GroupedEdgeRoutingStyle = RoutingStyle.Octilinear;
							}
							if (IsCurved(routingStyleDescriptor2.BackLoopRoutingStyle))
							{
								routingStyleDescriptor3.BackLoopRoutingStyle = RoutingStyle.Orthogonal;
							}
						}
					}
				}
				if (distanceCalculator != null)
				{
					distanceCalculator.NodeToEdgeDistance = distanceCalculator.NodeToEdgeDistance + 15.0;
				}
				GroupingSupport dataItem = Tb5.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
				if (dataItem != null && dataItem.HasGroups)
				{
					// Group nodes arrive bottom-up and the list may be null; only nodes whose
					// context is a RegularNodeContext are widened.
					YList<Node> yList = dataItem.GetGroupNodesBottomUp();
					if (yList != null)
					{
						foreach (Node node in yList)
						{
							RegularNodeContext nodeContext = layoutContext.GetNodeContext(node) as RegularNodeContext;
							if (nodeContext != null)
							{
								InsetsD insetsD = nodeContext.PortConstraint.Value;
								// Group nodes are widened by 15 on the left and right only,
								// leaving top and bottom insets alone; PortConstraint must already hold a
								// value or .Value throws.
								nodeContext.PortConstraint = new InsetsD?(new InsetsD(insetsD.Left + 15.0, insetsD.Top, insetsD.Right + 15.0, insetsD.Bottom));
							}
						}
					}
				}
				nodeValues = zaldaNia.Utils.Mappers.CreateMapper<Node, double>();
			}
			// P7aS runs last, after every descriptor and distance change above.
			graphModifier.P7aS(Tb5);
		}

		/// <summary>
		/// Returns the largest of the four margins NodeMarginSupport reports for the node.
		/// </summary>
		private double GetMaxInset(Node node)
		{
			InsetsD insetsD = NodeMarginSupport.GetMargins(Tb5, node);
			return Math.Max(insetsD.Bottom, Math.Max(insetsD.Top, Math.Max(insetsD.Right, insetsD.Left)));
		}

		/// <summary>
		/// Undoes the style swap and node-to-edge padding but not the per-edge padding, which qNob
		/// removes. fHb() is checked again, so if it held here but not during Prepare, the map
		/// would be null and the loop would throw.
		/// </summary>
		internal void P7OL()
		{
			if (fHb())
			{
				foreach (KeyValuePair<HierarchicalLayoutEdgeDescriptor, RoutingStyleDescriptor> entry in originalRoutingStyles)
				{
					HierarchicalLayoutEdgeDescriptor descriptor = entry.Key;
					RoutingStyleDescriptor routingStyleDescriptor = entry.Value;
					descriptor.RoutingStyleDescriptor = routingStyleDescriptor;
				}
				if (distanceCalculator != null)
				{
					distanceCalculator.NodeToEdgeDistance = distanceCalculator.NodeToEdgeDistance - 15.0;
				}
				originalRoutingStyles = null;
			}
		}

		public override void qNob()
		{
			if (fHb())
			{
				YList<Edge> yList = new YList<Edge>();
				foreach (Edge edge in Tb5.Edges)
				{
					if (tKY(edge))
					{
						HierarchicalLayoutEdgeDescriptor edgeDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor;
						edgeDescriptor.MinimumDistance = edgeDescriptor.MinimumDistance - 15.0;
						// Mirrors Prepare's padding: 15 for ordinary edges, and 15 plus the widest
						// margin for self-loops. A minimum of zero or below becomes 0 instead of
						// being reduced.
						double extra = edge.SelfLoop ? 15.0 + GetMaxInset(edge.Source) : 15.0;
						edgeDescriptor.MinimumFirstSegmentLength = ((edgeDescriptor.MinimumFirstSegmentLength > 0.0) ? (edgeDescriptor.MinimumFirstSegmentLength - extra) : 0.0);
						edgeDescriptor.MinimumLastSegmentLength = ((edgeDescriptor.MinimumLastSegmentLength > 0.0) ? (edgeDescriptor.MinimumLastSegmentLength - extra) : 0.0);
						yList.Add(edge);
					}
				}
				// Only edges whose padding was just removed reach EKV, and this happens before the
				// base step runs.
				EKV(yList, null, null);
			}
			base.qNob();
		}

		/// <summary>
		/// groupIds is not read; the group comes from the edge context for the requested end.
		/// </summary>
		protected override object nNot(Edge edge, IMapper<Edge, object> groupIds, bool atSource)
		{
			HierarchicalLayoutEdgeContext hierarchicalLayoutEdgeContext = layoutContext.GetEdgeContext(edge);
			if (atSource)
			{
				return hierarchicalLayoutEdgeContext.SourceGroup;
			}
			return hierarchicalLayoutEdgeContext.TargetGroup;
		}

		protected override object WNoh(Edge edge, IMapper<Edge, object> groupIds, bool atSource)
		{
			HierarchicalLayoutEdgeContext hierarchicalLayoutEdgeContext = layoutContext.GetEdgeContext(edge);
			if (atSource)
			{
				return hierarchicalLayoutEdgeContext.SourcePortGroup;
			}
			return hierarchicalLayoutEdgeContext.TargetPortGroup;
		}

		private static bool IsCurved(RoutingStyle routingStyle)
		{
			return routingStyle == RoutingStyle.Curved;
		}

		protected override bool uNow(Edge edge)
		{
			return layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.CreateControlPoints;
		}

		protected override CurveConnectionStyle ONoT(Edge edge, bool atSource)
		{
			RoutingStyleDescriptor routingStyleDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor;
			if (!atSource)
			{
				return routingStyleDescriptor.TargetCurveConnectionStyle;
			}
			return routingStyleDescriptor.SourceCurveConnectionStyle;
		}

		/// <summary>
		/// The same CurveShortcuts flag answers for both ends.
		/// </summary>
		protected override bool kNov(Edge edge, bool atSource)
		{
			return layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.CurveShortcuts;
		}

		protected override double tNoU(Edge edge)
		{
			return layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.CurveUTurnSymmetry;
		}

		/// <summary>
		/// Starts from the base distance and extends it so the end segment clears the labels
		/// attached at this end.
		/// </summary>
		protected override double zNoF(Edge edge, PointD portLocation, PointD nextPoint, bool atSource)
		{
			double distance = base.zNoF(edge, portLocation, nextPoint, atSource);
			Node node = (atSource ? edge.Source : edge.Target);
			List<g7U3> list = nodeLabelData.t7LK(node);
			if (list != null)
			{
				// A label counts only when its anchor offset lies within 1E-05 of this end's port
				// offset. Its bound is the node center plus the label offset, plus height for
				// Bottom or width for Right. For example, a Top label with center Y 80, offset Y
				// -30 and port Y 100 gives a bound of 50, raising the distance to at least 50.
				foreach (g7U3 item in list)
				{
					if (MatchesPort(edge, item, atSource))
					{
						PointD center = item.GetNode().Layout.Center;
						if (item.GetSide() == Side.Top)
						{
							double val = center.Y + item.GetOffsetY();
							distance = Math.Max(distance, Math.Abs(portLocation.Y - val));
							continue;
						}
						if (item.GetSide() == Side.Bottom)
						{
							double val = center.Y + item.GetOffsetY() + item.Height;
							distance = Math.Max(distance, Math.Abs(portLocation.Y - val));
							continue;
						}
						if (item.GetSide() == Side.Left)
						{
							double val = center.X + item.GetOffsetX();
							distance = Math.Max(distance, Math.Abs(portLocation.X - val));
							continue;
						}
						if (item.GetSide() == Side.Right)
						{
							double val = center.X + item.GetOffsetX() + item.Width;
							distance = Math.Max(distance, Math.Abs(portLocation.X - val));
							continue;
						}
					}
				}
			}
			List<NodeArrowLabel> list2 = nodeLabelData.GetNodeArrowLabels(node);
			if (list2 != null && !CollectionOps.IsNullOrEmpty<NodeArrowLabel>(list2))
			{
				foreach (NodeArrowLabel item2 in list2)
				{
					if (BelongsToEdge(edge, item2))
					{
						double val;
						// The bound is chosen by eyS5: with center Y 50, K7Ld 20 and height 10, it
						// is 65 when eyS5 is true and 75 when it is false.
						if (item2.C7NI().eyS5())
						{
							val = node.Layout.CenterY + item2.K7Ld() - item2.Height * 0.5;
						}
						else
						{
							val = node.Layout.CenterY + item2.K7Ld() + item2.Height * 0.5;
						}
						distance = Math.Max(distance, Math.Abs(portLocation.Y - val));
					}
				}
			}
			return distance;
		}

		/// <summary>
		/// Matches directly through M7Ns, or when x7N4 is the same reference as any entry of xbA
		/// for the edge; a missing map or array means no match.
		/// </summary>
		private bool BelongsToEdge(Edge edge, NodeArrowLabel label)
		{
			if (label.M7Ns() == edge)
			{
				return true;
			}
			if (xbA != null)
			{
				EQJ[] array = xbA[edge];
				if (array != null)
				{
					for (int i = 0; i < array.Length; i++)
					{
						if ((object)array[i] == (object)label.x7N4())
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		private bool MatchesPort(Edge edge, g7U3 label, bool atSource)
		{
			PointD sourcePortOffset;
			if (atSource)
			{
				sourcePortOffset = edge.SourcePortOffset;
			}
			else
			{
				sourcePortOffset = edge.TargetPortOffset;
			}
			// Offsets closer than 1E-05 count as equal, which absorbs rounding differences.
			return label.GetAnchorOffset().DistanceTo(sourcePortOffset) < 1E-05;
		}

		/// <summary>
		/// With column data present and obY unset, the range is the top and bottom Y of the bounds
		/// of all nodes and edges; otherwise the base range applies.
		/// </summary>
		protected override double[] UNo9()
		{
			if (obY == null && Tb5.Context.GetItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey) != null)
			{
				RectD rectD = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(Tb5, Tb5.Nodes, Tb5.Edges, true, true, true);
				return new double[2]
				{
					rectD.Y,
					RectangleOps.MaxY(rectD)
				};
			}
			return base.UNo9();
		}

		/// <summary>
		/// Returns column boundaries: each column's left position, then the last column's right
		/// edge. Columns at 0 with width 50 and at 60 with width 40 give 0, 60, 100, and with no
		/// columns the array holds a single 0. columnData must first be set through x7OX.
		/// </summary>
		protected override double[] hNoc()
		{
			int count = columnData.Columns.Count;
			double[] array = new double[count + 1];
			for (int i = 0; i < count; i++)
			{
				LayoutGrid.Column column = columnData.Columns[i];
				array[i] = column.Position;
				if (i == count - 1)
				{
					array[i + 1] = column.Position + column.Width;
				}
			}
			return array;
		}
	}
}

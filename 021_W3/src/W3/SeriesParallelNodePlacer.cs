/*
 * Places edge labels and collects label and node boxes into a SeriesParallelShape for one node of
 * a series-parallel layout. PlaceEdgeLabels is the entry point. A node found in dummyInfos gets
 * the labels of its recorded edge stacked around its center. A regular node gets its incoming
 * labels stacked from the shape's minimum Y and its outgoing labels stacked from the shape's
 * maximum Y. Both paths collect labels with x anchors and hand them to ArrangeLabels, which sorts
 * them, stacks them and writes each label's box into the shape. AddNodeLabelBounds and
 * AddNodeBounds add the node's own label boxes and its margin-enlarged bounds to the same shape.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;
namespace W3
{
	internal sealed class SeriesParallelNodePlacer
	{
		private readonly Node node;
		private readonly LayoutGraph graph;
		/// <summary>
		/// A non-null entry marks the node as a dummy; a5M2 on that entry gives the edge whose
		/// labels are placed for the dummy.
		/// </summary>
		private readonly IMapper<Node, SeriesParallelLayout.E5MW> dummyInfos;
		/// <summary>
		/// Read only for source-side labels: an entry whose m5My() is true stops center-preferring
		/// labels from being placed at this node.
		/// </summary>
		private readonly IMapper<Edge, SeriesParallelLayout.G5MX> edgeInfos;
		internal SeriesParallelNodePlacer(Node node, LayoutGraph graph, IMapper<Node, SeriesParallelLayout.E5MW> dummyInfos, IMapper<Edge, SeriesParallelLayout.G5MX> edgeInfos)
		{
			this.node = node;
			this.graph = graph;
			this.dummyInfos = dummyInfos;
			this.edgeInfos = edgeInfos;
		}
		internal void PlaceEdgeLabels(SeriesParallelShape shape, SeriesParallelLayoutContext context, IList<SeriesParallelShape.ShapeBorderCrossing> incomingInfos, IList<SeriesParallelShape.ShapeBorderCrossing> outgoingInfos)
		{
			// Without translator label data, or without any attached edge, there is nothing to
			// place, so the shape is left unchanged.
			IMapper<Edge, EQJ[]> labelData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			if (labelData == null || node.Degree == 0)
			{
				return;
			}
			// Dummy nodes take their own path and skip both port-side passes.
			if (IsDummy())
			{
				PlaceDummyLabels(shape, labelData, context);
				return;
			}
			// Incoming and outgoing labels run as two separate passes, each with its own
			// ArrangeLabels call, so the two stacks grow independently from opposite shape
			// borders.
			if (node.InDegree > 0)
			{
				PlaceLabelsAtNode(shape, labelData, incomingInfos, outgoingInfos, context, atTarget: true);
			}
			if (node.OutDegree > 0)
			{
				PlaceLabelsAtNode(shape, labelData, incomingInfos, outgoingInfos, context, atTarget: false);
			}
		}
		private bool IsDummy()
		{
			return dummyInfos[node] != null;
		}
		private void PlaceDummyLabels(SeriesParallelShape shape, IMapper<Edge, EQJ[]> labelData, SeriesParallelLayoutContext context)
		{
			Edge edge = dummyInfos[node].a5M2();
			// Every label kept here is anchored at the dummy's center, so ArrangeLabels lines up
			// their x on that point.
			IDictionary<EQJ, PointD> anchors = new Myk<EQJ, PointD>();
			IList<EQJ> labels = new List<EQJ>();
			EQJ[] edgeLabels = labelData[edge];
			if (edgeLabels != null)
			{
				for (int i = 0; i < edgeLabels.Length; i++)
				{
					EQJ label = edgeLabels[i];
					OrientedRectangle box = label.DQa;
					// MemorizeLabel runs for every label of the edge, including the ones the test
					// below skips.
					context.GetLayoutHelper().MemorizeLabel(graph, label, Direction.Down);
					// Only labels that allow center placement and have a positive width and height
					// are arranged; zero-sized labels are not moved.
					if (label.pQF.AllowsCenter() && box.Width > 0.0 && box.Height > 0.0)
					{
						labels.Add(label);
						anchors[label] = node.Layout.Center;
					}
				}
			}
			if (!CollectionUtil.IsNullOrEmpty<EQJ>(labels))
			{
				// qWXw is one of the placements that ArrangeLabels stacks from the maximum Y and
				// then recenters vertically on the node.
				ArrangeLabels(shape, labels, anchors, WWXD.qWXw, context);
			}
		}
		private void PlaceLabelsAtNode(SeriesParallelShape shape, IMapper<Edge, EQJ[]> labelData, IList<SeriesParallelShape.ShapeBorderCrossing> incomingInfos, IList<SeriesParallelShape.ShapeBorderCrossing> outgoingInfos, SeriesParallelLayoutContext context, bool atTarget)
		{
			IDictionary<EQJ, PointD> anchors = new Myk<EQJ, PointD>();
			IList<EQJ> labels = new List<EQJ>();
			IList<SeriesParallelShape.ShapeBorderCrossing> edgeInfoList = ((!atTarget) ? outgoingInfos : incomingInfos);
			double degree = ((!atTarget) ? node.OutDegree : node.InDegree);
			// Port-aware anchors are used only when the context requires port handling for this
			// node, crossing infos exist and at least two edges share this side; otherwise each
			// anchor is simply the port location.
			if (context.RequiresPortHandling(node) && edgeInfoList != null && degree > 1.0)
			{
				IMapper<Node, SeriesParallelLayout.E5MW> dummies = context.GetNodeData();
				foreach (SeriesParallelShape.ShapeBorderCrossing current in edgeInfoList)
				{
					Edge edge = current.G5Mt();
					// When the edge's other end is a dummy, the labels come from the edge recorded
					// for that dummy, not from the edge attached here.
					Node opposite = (atTarget ? edge.Source : edge.Target);
					if (dummies[opposite] != null)
					{
						edge = dummies[opposite].a5M2();
					}
					EQJ[] edgeLabels = labelData[edge];
					if (edgeLabels == null)
					{
						continue;
					}
					for (int i = 0; i < edgeLabels.Length; i++)
					{
						EQJ label = edgeLabels[i];
						OrientedRectangle box = label.DQa;
						context.GetLayoutHelper().MemorizeLabel(graph, label, Direction.Down);
						EdgeLabelPreferredPlacement preferredPlacement = label.pQF;
						if (!ShouldPlaceLabel(box, preferredPlacement, edge, atTarget))
						{
							continue;
						}
						labels.Add(label);
						// The anchor depends on where the port lies relative to the crossing point
						// n5Ms. A port right of it moves the anchor at least the minimum segment
						// length left of the node, a port left of it moves it that far right of
						// the node, and an equal x keeps the crossing point. Example: layout.X
						// 100, minimum length 10, port X 130, crossing X 120 gives anchor X =
						// min(90, 120) = 90.
						PointD portLocation = GetPortLocation(edge, atTarget);
						PointD bendLocation = current.n5Ms();
						SeriesParallelLayoutEdgeDescriptor descriptor = context.GetEdgeDescriptor(edge);
						double minSegmentLength = (atTarget ? descriptor.MinimumLastSegmentLength : descriptor.MinimumFirstSegmentLength);
						NodeLayout layout = node.Layout;
						if (portLocation.X > bendLocation.X)
						{
							anchors[label] = new PointD(Math.Min(layout.X - minSegmentLength, bendLocation.X), bendLocation.Y);
						}
						else if (portLocation.X < bendLocation.X)
						{
							anchors[label] = new PointD(Math.Max(layout.X + layout.Width + minSegmentLength, bendLocation.X), bendLocation.Y);
						}
						else
						{
							anchors[label] = bendLocation;
						}
					}
				}
			}
			else
			{
				// Fallback path: each label is anchored directly at this side's port location.
				foreach (Edge edge in GetEdges(atTarget))
				{
					EQJ[] edgeLabels = labelData[edge];
					if (edgeLabels == null)
					{
						continue;
					}
					for (int i = 0; i < edgeLabels.Length; i++)
					{
						EQJ label = edgeLabels[i];
						OrientedRectangle box = label.DQa;
						context.GetLayoutHelper().MemorizeLabel(graph, label, Direction.Down);
						EdgeLabelPreferredPlacement preferredPlacement = label.pQF;
						if (ShouldPlaceLabel(box, preferredPlacement, edge, atTarget))
						{
							labels.Add(label);
							anchors[label] = GetPortLocation(edge, atTarget);
						}
					}
				}
			}
			if (!CollectionUtil.IsNullOrEmpty<EQJ>(labels))
			{
				// Target-side labels use Above, which stacks from the shape's minimum Y;
				// source-side labels use Below, which stacks from its maximum Y.
				ArrangeLabels(shape, labels, anchors, atTarget ? WWXD.Above : WWXD.Below, context);
			}
		}
		/// <summary>
		/// Labels with zero width or height are never placed. The target side accepts only labels
		/// that allow the target port. The source side accepts labels that allow the source port,
		/// and also center labels unless edgeInfos holds an entry for the edge whose m5My() is
		/// true.
		/// </summary>
		private bool ShouldPlaceLabel(OrientedRectangle box, EdgeLabelPreferredPlacement preferredPlacement, Edge edge, bool atTarget)
		{
			if (box.Width > 0.0 && box.Height > 0.0)
			{
				if (atTarget)
				{
					return preferredPlacement.AllowsTargetPort();
				}
				SeriesParallelLayout.G5MX edgeInfo = edgeInfos[edge];
				return preferredPlacement.AllowsSourcePort() || ((edgeInfo == null || !edgeInfo.m5My()) && preferredPlacement.AllowsCenter());
			}
			return false;
		}
		private ILinkedItemEnumerable<Edge> GetEdges(bool incoming)
		{
			if (!incoming)
			{
				return node.OutEdges;
			}
			return node.InEdges;
		}
		private PointD GetPortLocation(Edge edge, bool atTarget)
		{
			if (!atTarget)
			{
				return edge.SourcePortLocation;
			}
			return edge.TargetPortLocation;
		}
		private void ArrangeLabels(SeriesParallelShape shape, IList<EQJ> labels, IDictionary<EQJ, PointD> anchors, WWXD placement, SeriesParallelLayoutContext context)
		{
			NodeLayout layout = node.Layout;
			Direction nodeOrientation = Direction.Down;
			// The sort is stable, so labels with equal keys keep their collection order. When both
			// labels share PlacementAlongEdge, the key is -1 for on-edge labels, 0 for
			// left-of-edge labels and 1 for the rest. Otherwise the key is 1 for target-port
			// labels, 0 for center labels and -1 for the others. The keys are compared with
			// IEnumerableExtensions.Compare.
			ListHelpers.StableSort<EQJ>(labels, (EQJ o1, EQJ o2) =>
			{
				EdgeLabelPreferredPlacement first = o1.pQF;
				EdgeLabelPreferredPlacement second = o2.pQF;
				int value;
				int value2;
				if (first.PlacementAlongEdge == second.PlacementAlongEdge)
				{
					value = (first.AllowsOnEdge() ? (-1) : (!first.AllowsLeftOfEdge() ? 1 : 0));
					value2 = (second.AllowsOnEdge() ? (-1) : (!second.AllowsLeftOfEdge() ? 1 : 0));
				}
				else
				{
					value = (first.AllowsTargetPort() ? 1 : (first.AllowsCenter() ? 0 : (-1)));
					value2 = (second.AllowsTargetPort() ? 1 : (second.AllowsCenter() ? 0 : (-1)));
				}
				return IEnumerableExtensions.Compare(value, value2);
			});
			// fWXj, qWXw and Below start the running border at the shape's maximum Y and merge
			// each label's bottom line into it; every other placement starts at the minimum Y and
			// merges top lines. Only one of minY and maxY is seeded here; the loop sets the other.
			bool growsTowardsMax = placement == WWXD.fWXj || placement == WWXD.qWXw || placement == WWXD.Below;
			double minY = double.MaxValue;
			double maxY = double.MinValue;
			BorderLine border;
			if (growsTowardsMax)
			{
				border = new BorderLine(double.MinValue, double.MaxValue, shape.GetMaxY());
				minY = shape.GetMaxY();
			}
			else
			{
				border = new BorderLine(double.MinValue, double.MaxValue, shape.GetMinY());
				maxY = shape.GetMinY();
			}
			double spacing = context.GetMinimumEdgeDistance();
			EdgeLabelPreferredPlacement previousPlacement = null;
			foreach (EQJ label in labels)
			{
				PointD anchor = anchors[label];
				double x = anchor.X;
				EdgeLabelPreferredPlacement preferredPlacement = label.pQF;
				// When PlacementAlongEdge changes between consecutive sorted labels, the border is
				// flattened to its current extreme across the whole x range. The next group
				// therefore starts beyond everything placed so far instead of fitting beside
				// earlier labels.
				if (previousPlacement != null && previousPlacement.PlacementAlongEdge != preferredPlacement.PlacementAlongEdge)
				{
					if (growsTowardsMax)
					{
						border.SetValue(double.MinValue, double.MaxValue, border.MaxValue);
					}
					else
					{
						border.SetValue(double.MinValue, double.MaxValue, border.MinValue);
					}
				}
				// A negative DistanceToEdge is clamped to zero.
				double distance = Math.Max(0.0, preferredPlacement.DistanceToEdge);
				LabelAlignment side = GetLabelSide(label, nodeOrientation);
				double width = label.Width;
				// Do3 sets x so the label ends distance before the anchor, uoE starts it distance
				// after the anchor, and any other side centers it on the anchor. Example: anchor
				// 50, width 20, distance 5 gives 25, 55 and 40.
				if (side == LabelAlignment.Do3)
				{
					label.mQv(x - width - distance, label.iQk());
				}
				else if (side == LabelAlignment.uoE)
				{
					label.mQv(x + distance, label.iQk());
				}
				else
				{
					label.mQv(x - width * 0.5, label.iQk());
				}
				OrientedRectangle box = label.DQa;
				// The vertical shift comes from the distance between the running border and the
				// label's facing border line, offset by the minimum edge distance.
				double shift;
				BorderLine labelBorder;
				if (growsTowardsMax)
				{
					labelBorder = OrientedRectangleBorderLines.CreateTopBorderLine(box);
					shift = -border.GetDistanceTo(labelBorder) + spacing;
				}
				else
				{
					labelBorder = OrientedRectangleBorderLines.CreateBottomBorderLine(box);
					shift = labelBorder.GetDistanceTo(border) - spacing;
				}
				label.mQv(label.VQt(), label.iQk() + shift);
				// The label's far side is merged into the border so the next label stacks beyond
				// it; minY and maxY track the extent of the stack for the recentering below.
				if (growsTowardsMax)
				{
					border.MergeWithMax(OrientedRectangleBorderLines.CreateBottomBorderLine(box));
					maxY = border.MaxValue;
				}
				else
				{
					border.MergeWithMin(OrientedRectangleBorderLines.CreateTopBorderLine(box));
					minY = border.MinValue;
				}
				previousPlacement = preferredPlacement;
			}
			// Only qWXw recenters the whole stack on the node's center Y. Example: center 50 and a
			// stack from 60 to 100 give offset 50 - 80 = -30.
			double offset = ((placement != WWXD.qWXw) ? 0.0 : (layout.CenterY - (maxY + minY) * 0.5));
			foreach (EQJ label in labels)
			{
				// Each label is shifted and its box is passed to yWXH in the same coordinates used
				// for the borders above. Only after that are its coordinates rewritten relative to
				// the node layout's X and Y.
				label.mQv(label.VQt(), label.iQk() + offset);
				shape.yWXH(label.DQa);
				label.mQv(label.VQt() - layout.X, label.iQk() - layout.Y);
			}
		}
		/// <summary>
		/// Returns EoY for on-edge labels and as the fallback. The only caller passes
		/// Direction.Down, so the horizontal tests cannot match there and the result is Do3, uoE or
		/// EoY. For example, a flow-relative label that allows right of edge yields Do3 under Down.
		/// </summary>
		private LabelAlignment GetLabelSide(EQJ label, Direction direction)
		{
			EdgeLabelPreferredPlacement placement = label.pQF;
			if (placement.AllowsOnEdge())
			{
				return LabelAlignment.EoY;
			}
			bool horizontal = direction == Direction.Left || direction == Direction.Right;
			bool vertical = direction == Direction.Up || direction == Direction.Down;
			if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Up && placement.AllowsLeftOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Down && placement.AllowsRightOfEdge()) || (((placement.IsAbsoluteWithLeftAbove() & vertical) && placement.AllowsLeftOfEdge()) || ((placement.IsAbsoluteWithRightAbove() & vertical) && placement.AllowsLeftOfEdge())))
			{
				return LabelAlignment.Do3;
			}
			if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Up && placement.AllowsRightOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Down && placement.AllowsLeftOfEdge()) || (((placement.IsAbsoluteWithLeftAbove() & vertical) && placement.AllowsRightOfEdge()) || ((placement.IsAbsoluteWithRightAbove() & vertical) && placement.AllowsRightOfEdge())))
			{
				return LabelAlignment.uoE;
			}
			if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Left && placement.AllowsRightOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Right && placement.AllowsLeftOfEdge()) || (((placement.IsAbsoluteWithLeftAbove() & horizontal) && placement.AllowsLeftOfEdge()) || ((placement.IsAbsoluteWithRightAbove() & horizontal) && placement.AllowsRightOfEdge())))
			{
				return LabelAlignment.Tom;
			}
			if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Left && placement.AllowsLeftOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Right && placement.AllowsRightOfEdge()) || (((placement.IsAbsoluteWithLeftAbove() & horizontal) && placement.AllowsRightOfEdge()) || ((placement.IsAbsoluteWithRightAbove() & horizontal) && placement.AllowsLeftOfEdge())))
			{
				return LabelAlignment.YoA;
			}
			return LabelAlignment.EoY;
		}
		/// <summary>
		/// Node label boxes are read as offsets from the node center and made absolute by adding
		/// that center before NWXn. Missing label data, or no labels for this node, leaves the
		/// shape unchanged.
		/// </summary>
		internal void AddNodeLabelBounds(SeriesParallelShape shape)
		{
			NodeLayout layout = node.Layout;
			IMapper<Node, EQJ[]> nodeLabelData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
			if (nodeLabelData == null)
			{
				return;
			}
			EQJ[] nodeLabels = nodeLabelData[node];
			if (nodeLabels == null)
			{
				return;
			}
			double centerX = layout.X + layout.Width / 2.0;
			double centerY = layout.Y + layout.Height / 2.0;
			for (int i = 0; i < nodeLabels.Length; i++)
			{
				RectD bounds = nodeLabels[i].DQa.Bounds;
				shape.NWXn(bounds.X + centerX, bounds.Y + centerY, bounds.Width, bounds.Height);
			}
		}
		internal void AddNodeBounds(SeriesParallelShape shape)
		{
			// The node bounds enlarged by the node's margins are added through hWXU.
			InsetsD insets = NodeMarginSupport.GetMargins(graph, node);
			shape.hWXU(node.Layout.Bounds.GetEnlarged(insets));
		}
	}
}

/*
 * Assigns port offsets, measured from the node center, to a node's incoming and outgoing edges.
 * The simple path spreads in-edges along the top and out-edges along the bottom. When edge groups,
 * port candidates or a side mode are present, AssignPorts instead sorts edges into four side lists
 * and, in side modes, may move top and bottom edges to the left or right by where they cross the
 * shape. It then offsets each side list and copies each group representative's offset to the rest
 * of its group. SetPortOffset does the per-edge math by Mode, using CalculateBorderGap and
 * CalculatePortSpacing.
 */
using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;
namespace zaldaNia.Layout.SeriesParallel
{
	public class SeriesParallelLayoutPortAssigner : ISeriesParallelLayoutPortAssigner
	{
		/// <summary>
		/// The ratio of the gap at each end of a side to the spacing between neighboring ports; the
		/// setter keeps it from being negative.
		/// </summary>
		private double borderToPortGapRatio;
		/// <summary>
		/// Crossing infos for the node's edges; AssignPorts reads them only in side modes and looks
		/// them up by the edge that G5Mt returns.
		/// </summary>
		private IList<SeriesParallelShape.ShapeBorderCrossing> incomingEdgeInfos;
		private IList<SeriesParallelShape.ShapeBorderCrossing> outgoingEdgeInfos;
		private PortAssignmentMode mode;
		public virtual void AssignPorts([NotNull] LayoutGraph graph, [NotNull] Node node)
		{
			IMapper<Edge, object> sourceGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
			IMapper<Edge, object> targetGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
			PortCandidateSupport portConstraints = PortCandidateSupport.nUV(graph);
			// The detailed path runs when either group id map exists, either PortCandidateSupport
			// query is true, or a side mode is active; otherwise the simple loops below run.
			if (sourceGroupIds != null || portConstraints.QUz() || targetGroupIds != null || portConstraints.fn2() || UsesSideModes)
			{
				// Marks non-representative group members, which skip side assignment and later
				// take their offset from the representative.
				IMapper<Edge, bool> groupedEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
				IMapper<object, YList<Edge>> sourceGroups = zaldaNia.Utils.Mappers.CreateMapper<object, YList<Edge>>();
				IMapper<object, YList<Edge>> targetGroups = zaldaNia.Utils.Mappers.CreateMapper<object, YList<Edge>>();
				YList<Edge> sourceGroupRepresentatives = new YList<Edge>();
				YList<Edge> targetGroupRepresentatives = new YList<Edge>();
				YList<Edge> topEdges = new YList<Edge>();
				YList<Edge> bottomEdges = new YList<Edge>();
				YList<Edge> rightEdges = new YList<Edge>();
				YList<Edge> leftEdges = new YList<Edge>();
				Edge edge;
				for (edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					object groupId = ((targetGroupIds != null) ? targetGroupIds[edge] : null);
					// The first edge with a given group id becomes the representative and gets an
					// empty list; later edges with that id go into the list. The representative is
					// not in its own list and still gets a side.
					if (groupId != null)
					{
						if (targetGroups[groupId] != null)
						{
							targetGroups[groupId].Add(edge);
							groupedEdges[edge] = true;
						}
						else
						{
							targetGroups[groupId] = new YList<Edge>();
							targetGroupRepresentatives.Add(edge);
						}
					}
					if (!groupedEdges[edge])
					{
						// Both the top and bottom lists passed here are topEdges, so an in-edge
						// can only end up in the top, right or left list.
						AssignToSide(edge, false, portConstraints, topEdges, topEdges, rightEdges, leftEdges);
					}
				}
				for (edge = node.FirstOutEdge; edge != null; edge = edge.Next)
				{
					object groupId = ((sourceGroupIds != null) ? sourceGroupIds[edge] : null);
					if (groupId != null)
					{
						if (sourceGroups[groupId] != null)
						{
							sourceGroups[groupId].Add(edge);
							groupedEdges[edge] = true;
						}
						else
						{
							sourceGroups[groupId] = new YList<Edge>();
							sourceGroupRepresentatives.Add(edge);
						}
					}
					if (!groupedEdges[edge])
					{
						AssignToSide(edge, true, portConstraints, bottomEdges, bottomEdges, rightEdges, leftEdges);
					}
				}
				// Port indices on the left and right sides grow downward, since the offset y is
				// gap + index * spacing - height / 2. List order is therefore top-to-bottom port
				// order, and this reversal and the AddFirst/Add choices below set that order.
				rightEdges.Reverse();
				if (UsesSideModes)
				{
					if (topEdges.Count > 1)
					{
						IList<SeriesParallelShape.ShapeBorderCrossing> incomingInfos = GetIncomingEdgeInfos();
						IDictionary<Edge, SeriesParallelShape.ShapeBorderCrossing> incomingInfoByEdge = new Myk<Edge, SeriesParallelShape.ShapeBorderCrossing>();
						using (IEnumerator<SeriesParallelShape.ShapeBorderCrossing> enumerator = incomingInfos.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								SeriesParallelShape.ShapeBorderCrossing edgeInfo = enumerator.Current;
								incomingInfoByEdge[edgeInfo.G5Mt()] = edgeInfo;
							}
						}
						YList<Edge> topMovedRight = new YList<Edge>();
						ListCell<Edge> cell = topEdges.FirstCell;
						while (cell != null)
						{
							ListCell<Edge> next = cell.Next;
							Edge current = cell.Info;
							SeriesParallelShape.ShapeBorderCrossing info = incomingInfoByEdge[current];
							// A top edge whose crossing x is left of the node center moves to the
							// front of leftEdges, and one right of the center goes to
							// topMovedRight; an edge exactly at the center stays on top. The
							// incoming infos must be set and must hold an entry for every top
							// edge.
							if (info.p5Mh() < node.Layout.CenterX)
							{
								topEdges.RemoveCell(cell);
								leftEdges.AddFirst(current);
							}
							else if (info.p5Mh() > node.Layout.CenterX)
							{
								topEdges.RemoveCell(cell);
								topMovedRight.Add(current);
							}
							cell = next;
						}
						// Top edges moved right are appended after the reversed right list.
						if (topMovedRight.tRP != 0)
						{
							rightEdges.AddAll(topMovedRight);
						}
					}
					if (bottomEdges.Count > 1)
					{
						IList<SeriesParallelShape.ShapeBorderCrossing> outgoingInfos = GetOutgoingEdgeInfos();
						IDictionary<Edge, SeriesParallelShape.ShapeBorderCrossing> outgoingInfoByEdge = new Myk<Edge, SeriesParallelShape.ShapeBorderCrossing>();
						using (IEnumerator<SeriesParallelShape.ShapeBorderCrossing> enumerator = outgoingInfos.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								SeriesParallelShape.ShapeBorderCrossing edgeInfo = enumerator.Current;
								outgoingInfoByEdge[edgeInfo.G5Mt()] = edgeInfo;
							}
						}
						YList<Edge> bottomMovedRight = new YList<Edge>();
						ListCell<Edge> cell = bottomEdges.FirstCell;
						while (cell != null)
						{
							ListCell<Edge> next = cell.Next;
							Edge current = cell.Info;
							// Bottom edges are handled like top ones, except that left movers are
							// appended to leftEdges and right movers are put at the front of
							// bottomMovedRight before it is appended.
							SeriesParallelShape.ShapeBorderCrossing info = outgoingInfoByEdge[current];
							if (info.p5Mh() < node.Layout.CenterX)
							{
								bottomEdges.RemoveCell(cell);
								leftEdges.Add(current);
							}
							else if (info.p5Mh() > node.Layout.CenterX)
							{
								bottomEdges.RemoveCell(cell);
								bottomMovedRight.AddFirst(current);
							}
							cell = next;
						}
						if (bottomMovedRight.tRP != 0)
						{
							rightEdges.AddAll(bottomMovedRight);
						}
					}
				}
				// Each side list is offset separately, so count and index are counted per side.
				// The group copies run last because they need the representatives' final offsets.
				AssignPortsWithSpecificSides(graph, node, topEdges, PortSides.Top);
				AssignPortsWithSpecificSides(graph, node, bottomEdges, PortSides.Bottom);
				AssignPortsWithSpecificSides(graph, node, rightEdges, PortSides.Right);
				AssignPortsWithSpecificSides(graph, node, leftEdges, PortSides.Left);
				CopyGroupPortOffsets(sourceGroupRepresentatives, sourceGroups, sourceGroupIds, node);
				CopyGroupPortOffsets(targetGroupRepresentatives, targetGroups, targetGroupIds, node);
			}
			else
			{
				// Simple case: the i-th of n in-edges gets Top offset i, and out-edges get Bottom
				// offsets, both in linked-list order.
				int index = 0;
				Edge edge;
				for (edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					SetPortOffset(node.Layout, edge, PortSides.Top, index++, node.InDegree, false);
				}
				index = 0;
				for (edge = node.FirstOutEdge; edge != null; edge = edge.Next)
				{
					SetPortOffset(node.Layout, edge, PortSides.Bottom, index++, node.OutDegree, true);
				}
			}
		}
		private void AssignToSide(Edge edge, bool isSource, PortCandidateSupport portConstraints, YList<Edge> topEdges, YList<Edge> bottomEdges, YList<Edge> rightEdges, YList<Edge> leftEdges)
		{
			// Edges with no candidate, or with one on any side, go to the default list for their
			// direction. A concrete candidate leaves the edge on no list, so it gets no offset
			// here. Otherwise the candidate's side picks the list, checking Bottom, Top and Right
			// and falling back to left.
			LayoutPortCandidate layoutPortCandidate = portConstraints.IUZ(edge, isSource);
			if (layoutPortCandidate == null || layoutPortCandidate.IsOnAnySide(default(Direction?)))
			{
				if (isSource)
				{
					bottomEdges.Add(edge);
				}
				else
				{
					topEdges.Add(edge);
				}
			}
			else
			{
				if (layoutPortCandidate.IsConcrete)
				{
					return;
				}
				if (layoutPortCandidate.IsOnSide(PortSides.Bottom))
				{
					bottomEdges.Add(edge);
				}
				else if (layoutPortCandidate.IsOnSide(PortSides.Top))
				{
					topEdges.Add(edge);
				}
				else if (layoutPortCandidate.IsOnSide(PortSides.Right))
				{
					rightEdges.Add(edge);
				}
				else
				{
					leftEdges.Add(edge);
				}
			}
		}
		/// <summary>
		/// For top and bottom lists, an existing candidate's Side overrides the list side in
		/// SetPortOffset, while index and count still come from this list. Empty lists are skipped.
		/// </summary>
		private void AssignPortsWithSpecificSides(LayoutGraph graph, Node node, YList<Edge> edges, PortSides side)
		{
            if (edges.tRP != 0)
            {
                NodeLayout layout = node.Layout;
                int index = 0;
                PortCandidateSupport portConstraints = PortCandidateSupport.nUV(graph);
                foreach (Edge item in edges)
                {
                    bool isSource = item.Source == node;
                    if (side == PortSides.Top || side == PortSides.Bottom)
                    {
                        LayoutPortCandidate layoutPortCandidate = portConstraints.IUZ(item, isSource);
                        PortSides portSides = ((layoutPortCandidate != null) ? layoutPortCandidate.Side : side);
                        SetPortOffset(layout, item, portSides, index++, edges.Count, isSource);
                    }
                    else
                    {
                        SetPortOffset(layout, item, side, index++, edges.Count, isSource);
                    }
                }
            }
        }
        /// <summary>
        /// For each representative, every other edge with its group id gets the representative's
        /// offset at the end attached to node: the source offset if node is its source, the target
        /// offset otherwise.
        /// </summary>
        private void CopyGroupPortOffsets(YList<Edge> representatives, IMapper<object, YList<Edge>> groups, IMapper<Edge, object> groupIds, Node node)
		{
            if (representatives.tRP != 0)
            {
                foreach (Edge item in representatives)
                {
                    foreach (Edge item2 in groups[groupIds[item]])
                    {
                        if (item2.Source == node)
                        {
                            item2.SourcePortOffset = item.SourcePortOffset;
                        }
                        else
                        {
                            item2.TargetPortOffset = item.TargetPortOffset;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Offsets are relative to the node center, with x in [-width/2, width/2] and y in
        /// [-height/2, height/2] on the chosen side. The distributed modes spread ports evenly
        /// along the side, and the center modes put each port at the center.
        /// </summary>
        private void SetPortOffset(NodeLayout layout, Edge edge, PortSides side, int index, int count, bool isSource)
		{
			double width = layout.Width;
			double height = layout.Height;
			switch (Mode)
			{
			case PortAssignmentMode.Distributed:
			case PortAssignmentMode.DistributedOnSide:
			{
				double gap;
				PointD offset;
				switch (side)
				{
				case PortSides.Left:
				{
					gap = CalculateBorderGap(height, count);
					double spacing = CalculatePortSpacing(height, count, gap);
					offset = new PointD(-width * 0.5, gap + index * spacing - height * 0.5);
					break;
				}
				case PortSides.Bottom:
				{
					gap = CalculateBorderGap(width, count);
					double spacing = CalculatePortSpacing(width, count, gap);
					offset = new PointD(gap + index * spacing - width * 0.5, height * 0.5);
					break;
				}
				case PortSides.Right:
				{
					gap = CalculateBorderGap(height, count);
					double spacing = CalculatePortSpacing(height, count, gap);
					offset = new PointD(width * 0.5, gap + index * spacing - height * 0.5);
					break;
				}
				case PortSides.Top:
				{
					gap = CalculateBorderGap(width, count);
					double spacing = CalculatePortSpacing(width, count, gap);
					offset = new PointD(gap + index * spacing - width * 0.5, -height * 0.5);
					break;
				}
				// Any other side value falls back to bottom for source ends and top for target
				// ends.
				default:
					if (isSource)
					{
						gap = CalculateBorderGap(width, count);
						double spacing = CalculatePortSpacing(width, count, gap);
						offset = new PointD(gap + index * spacing - width * 0.5, height * 0.5);
					}
					else
					{
						gap = CalculateBorderGap(width, count);
						double spacing = CalculatePortSpacing(width, count, gap);
						offset = new PointD(gap + index * spacing - width * 0.5, -height * 0.5);
					}
					break;
				}
				if (isSource)
				{
					edge.SourcePortOffset = offset;
				}
				else
				{
					edge.TargetPortOffset = offset;
				}
				break;
			}
			case PortAssignmentMode.Center:
			case PortAssignmentMode.CenterOnSide:
				if (isSource)
				{
					edge.SourcePortOffset = PointD.Origin;
				}
				else
				{
					edge.TargetPortOffset = PointD.Origin;
				}
				break;
			}
		}
		/// <summary>
		/// Solves 2 * gap + (count - 1) * spacing = length with gap = ratio * spacing. Example:
		/// length 100, count 3, ratio 0.5 gives gap 16.67 and spacing 33.33, so the ports sit at
		/// -33.3, 0 and 33.3 from the center. Ratio 0 puts the first and last ports on the corners.
		/// A single port gets a gap of length / 2, which is the middle.
		/// </summary>
		private double CalculateBorderGap(double length, int count)
		{
			if (count <= 1)
			{
				return length * 0.5;
			}
			double ratio = BorderToPortGapRatio;
			return ratio * (length / (count - 1 + 2.0 * ratio));
		}
		/// <summary>
		/// With one port the spacing is 0, and with the half-length gap that places the port at
		/// offset 0.
		/// </summary>
		private static double CalculatePortSpacing(double length, int count, double gap)
		{
			if (count <= 1)
			{
				return 0.0;
			}
			return (length - 2.0 * gap) / (count - 1);
		}
		public PortAssignmentMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}
		public double BorderToPortGapRatio
		{
			get
			{
				return borderToPortGapRatio;
			}
			set
			{
				// Negative ratios are rejected with ArgumentException; zero is allowed.
				if (value < 0.0)
				{
					throw new ArgumentException("Negative ratio: " + value);
				}
				borderToPortGapRatio = value;
			}
		}
		/// <summary>
		/// Defaults are Center mode and ratio 0.5. The ratio goes through the property, so a
		/// negative argument throws.
		/// </summary>
		public SeriesParallelLayoutPortAssigner(PortAssignmentMode mode = PortAssignmentMode.Center, double ratio = 0.5)
		{
			Mode = mode;
			BorderToPortGapRatio = ratio;
		}
		internal bool UsesSideModes
		{
			// True for CenterOnSide and DistributedOnSide, the modes that move top and bottom
			// edges onto the left and right sides.
			get
			{
				if (Mode != PortAssignmentMode.CenterOnSide)
				{
					return Mode == PortAssignmentMode.DistributedOnSide;
				}
				return true;
			}
		}
		internal IList<SeriesParallelShape.ShapeBorderCrossing> GetIncomingEdgeInfos()
		{
			return incomingEdgeInfos;
		}
		/// <summary>
		/// Must be set before AssignPorts when a side mode is active and more than one edge lands
		/// on top, because AssignPorts enumerates the list without a null check; the outgoing list
		/// has the same need for bottom edges.
		/// </summary>
		internal void SetIncomingEdgeInfos(IList<SeriesParallelShape.ShapeBorderCrossing> infos)
		{
			incomingEdgeInfos = infos;
		}
		internal IList<SeriesParallelShape.ShapeBorderCrossing> GetOutgoingEdgeInfos()
		{
			return outgoingEdgeInfos;
		}
		internal void SetOutgoingEdgeInfos(IList<SeriesParallelShape.ShapeBorderCrossing> infos)
		{
			outgoingEdgeInfos = infos;
		}
	}
}

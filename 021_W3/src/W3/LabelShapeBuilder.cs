/*
 * Adds to a TreeLayout.SubtreeShape the areas taken by a node's labels, by the labels on its
 * incoming edge or edges, and by the node itself with its halo. Edge labels are first passed to
 * the given EdgeLabelOrientationSupport, then filtered to those with a non-empty box and sorted by
 * placement rank. They are then placed outward beyond the side of the shape that the parent
 * connector leaves from. Each label gets its position set and its box added to the shape, and the
 * connector is extended past the labels by target points and a line segment. A builder is bound to
 * the one node and graph given at construction.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using SubtreeShape = zaldaNia.Layout.Tree.TreeLayout.SubtreeShape;

namespace W3 {
	internal sealed class LabelShapeBuilder {
		/// <summary>
		/// Pairs a label with its position in the input list and with the forward flag used for
		/// sorting; only the placement rank, not Index, decides the order.
		/// </summary>
		private sealed class LabelEntry : IComparable {
			internal readonly EQJ Label;

			internal int Index;

			private readonly bool reversed;

			internal LabelEntry(EQJ label, int index, bool reversed) {
				Label = label;
				Index = index;
				this.reversed = reversed;
			}

			/// <summary>
			/// Orders labels by placement rank, with AllowsTargetPort() as -1, AllowsCenter() as 0 and the rest as 1.
			/// When reversed, the signs flip, so the order is inverted for edges that are not
			/// forward. A null entry sorts before any label.
			/// </summary>
			public int CompareTo(object obj) {
				if (obj == null) {
					return 1;
				}
				LabelEntry other = (LabelEntry)obj;
				EdgeLabelPreferredPlacement placement = Label.pQF;
				EdgeLabelPreferredPlacement otherPlacement = other.Label.pQF;
				// Rank example: a placement that allows the target port gives -1 even if it also
				// allows center, center alone gives 0, and neither gives 1. Comparing -1 with 1
				// returns -2, so the target-port label comes first; when reversed it returns 2 and
				// comes last.
				int rank = ((!placement.AllowsTargetPort()) ? (placement.AllowsCenter() ? 0 : 1) : (-1));
				if (reversed) {
					rank *= -1;
				}
				int otherRank = ((!otherPlacement.AllowsTargetPort()) ? (otherPlacement.AllowsCenter() ? 0 : 1) : (-1));
				if (reversed) {
					otherRank *= -1;
				}
				return rank - otherRank;
			}
		}

		private readonly Node node;

		private readonly LayoutGraph graph;

		internal LabelShapeBuilder(Node node, LayoutGraph graph)
		{
			this.node = node;
			this.graph = graph;
		}
		/// <summary>
		/// Reads only FirstInEdge's labels. It returns without change when there is no in-edge, no
		/// label mapper, no labels, or a single label of zero width. Unlike AddInEdgeLabels, it
		/// adds connectorSpacing beyond each label and adds a target point for every placed label.
		/// </summary>
		internal void AddParentEdgeLabels(SubtreeShape shape, ParentConnectorDirection direction, double labelSpacing, double connectorSpacing, EdgeLabelOrientationSupport orienter, IMapper<Edge, EQJ[]> edgeLabels, IMapper<Edge, bool> isForward) {
			Edge inEdge = node.FirstInEdge;
			if (inEdge == null || edgeLabels == null) {
				return;
			}
			EQJ[] labels = edgeLabels[inEdge];
			if (labels == null || labels.Length == 0 || (labels.Length == 1 && labels[0].Width == 0.0)) {
				return;
			}
			// A negative direction is taken from the side of the edge's first source port
			// candidate, with Up when there is no candidate or it is on top. A candidate on none
			// of the four sides leaves the direction negative, and GetLabelDirection then throws.
			if ((int)direction < 0) {
				LayoutPortCandidate portCandidate = PortCandidateSupport.GetFirstSourceCandidate(inEdge);
				if (portCandidate == null || portCandidate.IsOnSide(PortSides.Top)) {
					direction = ParentConnectorDirection.Up;
				} else if (portCandidate.IsOnSide(PortSides.Right)) {
					direction = ParentConnectorDirection.Right;
				} else if (portCandidate.IsOnSide(PortSides.Bottom)) {
					direction = ParentConnectorDirection.Down;
				} else if (portCandidate.IsOnSide(PortSides.Left)) {
					direction = ParentConnectorDirection.Left;
				}
			}
			double connectorX = shape.ConnectorX;
			double connectorY = shape.ConnectorY;
			double endX = connectorX;
			double endY = connectorY;
			NodeLayout layout = node.Layout;
			// Depends also on whether the in-edge runs forward; it is computed once and used for
			// every label.
			Direction labelDirection = GetLabelDirection(inEdge, direction, isForward);
			YList<LabelEntry> entries = new YList<LabelEntry>();
			for (int i = 0; i < labels.Length; i++) {
				EQJ label = labels[i];
				// Every label is handed to the orienter, but only labels whose box has positive
				// width and height are sorted and placed.
				orienter.MemorizeLabel(graph, label, labelDirection);
				if (label.DQa.Width > 0.0 && label.DQa.Height > 0.0) {
					entries.Add(new LabelEntry(label, i, isForward[inEdge]));
				}
			}
			entries.Sort();
			IForwardIterator<LabelEntry> cursor = entries.hRY();
			while (cursor.HasNext) {
				EQJ label = cursor.Next().Label;
				// Read right after Next, so it is true for the final sorted entry only, and at
				// once when there is a single entry.
				bool isLast = !cursor.HasNext;
				double width = label.Width;
				double height = label.Height;
				double distance = Math.Max(0.0, label.pQF.DistanceToEdge);
				LabelAlignment alignment = GetAlignment(label, labelDirection);
				double x;
				double y;
				switch (direction) {
					case ParentConnectorDirection.Up:
						// Up example: MinY 100, label height 20, labelSpacing 5 and
						// connectorSpacing 10 give y = 75 and endY = 65; a centered label of width
						// 40 at connectorX 200 gets x = 180. MinY is read again for each label,
						// after the previous label's box was added.
						y = shape.MinY - height - labelSpacing;
						if (alignment == LabelAlignment.Do3) {
							x = connectorX - width - distance;
						} else if (alignment == LabelAlignment.uoE) {
							x = connectorX + distance;
						} else {
							x = connectorX - width * 0.5;
						}
						endY = shape.MinY - height - labelSpacing - connectorSpacing;
						shape.AddTargetPoint(connectorX, endY);
						break;
					case ParentConnectorDirection.Right:
						x = shape.MaxX + labelSpacing;
						// In horizontal directions, Tom puts the label at smaller y and YoA at
						// larger y, offset from the connector by the placement's distance clamped
						// at zero; any other alignment centers it on connectorY.
						if (alignment == LabelAlignment.Tom) {
							y = connectorY - height - distance;
						} else if (alignment == LabelAlignment.YoA) {
							y = connectorY + distance;
						} else {
							y = connectorY - height * 0.5;
						}
						// endY stays at connectorY in this branch, so the target point lies on the
						// connector's horizontal line.
						endX = shape.MaxX + width + labelSpacing + connectorSpacing;
						shape.AddTargetPoint(endX, endY);
						break;
					case ParentConnectorDirection.Down:
						y = shape.MaxY + labelSpacing;
						if (alignment == LabelAlignment.uoE) {
							x = connectorX + distance;
						} else if (alignment == LabelAlignment.Do3) {
							x = connectorX - width - distance;
						} else {
							x = connectorX - width * 0.5;
						}
						endY = shape.MaxY + height + labelSpacing + connectorSpacing;
						shape.AddTargetPoint(connectorX, endY);
						break;
					case ParentConnectorDirection.Left:
						x = shape.MinX - width - labelSpacing;
						if (alignment == LabelAlignment.YoA) {
							y = connectorY + distance;
						} else if (alignment == LabelAlignment.Tom) {
							y = connectorY - height - distance;
						} else {
							y = connectorY - height * 0.5;
						}
						endX = shape.MinX - width - labelSpacing - connectorSpacing;
						shape.AddTargetPoint(endX, endY);
						break;
					default:
						throw new InvalidOperationException("Should not reach");
				}
				// The label position is given relative to the node's layout X and Y. The copy of
				// its box is shifted back by the same amount, so the shape receives it in the
				// frame that x and y were computed in.
				label.mQv(x - layout.X, y - layout.Y);
				OrientedRectangle labelBox = new OrientedRectangle((IOrientedRectangle)label.DQa);
				labelBox.MoveBy(layout.X, layout.Y);
				shape.AddOrientedRectangle(labelBox);
				// The last label's box is added a second time, shifted one labelSpacing further
				// outward, and the connector end moves with it, leaving a labelSpacing gap beyond
				// the outermost label. Example: Up with endY 65 and spacing 5 ends the connector
				// at 60.
				if (isLast) {
					double dx = 0.0;
					double dy = 0.0;
					switch (direction) {
						case ParentConnectorDirection.Up:
							dy = 0.0 - labelSpacing;
							break;
						case ParentConnectorDirection.Right:
							dx = labelSpacing;
							break;
						case ParentConnectorDirection.Down:
							dy = labelSpacing;
							break;
						case ParentConnectorDirection.Left:
							dx = 0.0 - labelSpacing;
							break;
					}
					labelBox.MoveBy(dx, dy);
					shape.AddOrientedRectangle(labelBox);
					endX += dx;
					endY += dy;
				}
			}
		
			// A single segment runs from the original connector point to the final end point. If
			// no label had a positive box, it has zero length.
			shape.AddLineSegment(connectorX, connectorY, endX, endY);
		}

		/// <summary>
		/// Gathers the labels of all in-edges, but orientation, the forward flag and the port side
		/// are taken only from the edge in FirstInEdge.
		/// </summary>
		internal void AddInEdgeLabels(SubtreeShape shape, ParentConnectorDirection direction, double labelSpacing, EdgeLabelOrientationSupport orienter, bool addConnector, IMapper<Edge, EQJ[]> edgeLabels, IMapper<Edge, bool> isForward) {
			Edge inEdge = node.FirstInEdge;
			if (inEdge == null || edgeLabels == null) {
				return;
			}
			// Labels from all in-edges are concatenated in InEdges order, skipping edges whose
			// mapper entry is null.
			List<EQJ> labels = new List<EQJ>();
			foreach (Edge edge in node.InEdges) {
				EQJ[] edgeLabelArray = edgeLabels[edge];
				if (edgeLabelArray != null) {
					CollectionOps.AddAll<EQJ>(labels, ArrayOps.AsList<EQJ>(edgeLabelArray));
				}
			}
			// The single zero-width check is the same one AddParentEdgeLabels uses, but here it is
			// applied to the combined list.
			if (CollectionOps.IsNullOrEmpty<EQJ>(labels) || (labels.Count == 1 && labels[0].Width == 0.0)) {
				return;
			}
			if ((int)direction < 0) {
				LayoutPortCandidate portCandidate = PortCandidateSupport.GetFirstSourceCandidate(inEdge);
				if (portCandidate == null || portCandidate.IsOnSide(PortSides.Top)) {
					direction = ParentConnectorDirection.Up;
				} else if (portCandidate.IsOnSide(PortSides.Right)) {
					direction = ParentConnectorDirection.Right;
				} else if (portCandidate.IsOnSide(PortSides.Bottom)) {
					direction = ParentConnectorDirection.Down;
				} else if (portCandidate.IsOnSide(PortSides.Left)) {
					direction = ParentConnectorDirection.Left;
				}
			}
			double connectorX = shape.ConnectorX;
			double connectorY = shape.ConnectorY;
			double endX = connectorX;
			double endY = connectorY;
			NodeLayout layout = node.Layout;
			Direction labelDirection = GetLabelDirection(inEdge, direction, isForward);
			YList<LabelEntry> entries = new YList<LabelEntry>();
			for (int i = 0; i < labels.Count; i++) {
				EQJ label = labels[i];
				orienter.MemorizeLabel(graph, label, labelDirection);
				if (label.DQa.Width > 0.0 && label.DQa.Height > 0.0) {
					entries.Add(new LabelEntry(label, i, isForward[inEdge]));
				}
			}
		
			entries.Sort();
			IForwardIterator<LabelEntry> cursor = entries.hRY();
			while (cursor.HasNext) {
				EQJ label = cursor.Next().Label;
				bool isLast = !cursor.HasNext;
				double width = label.Width;
				double height = label.Height;
				double distance = Math.Max(0.0, label.pQF.DistanceToEdge);
				LabelAlignment alignment = GetAlignment(label, labelDirection);
				double x;
				double y;
				switch (direction) {
					case ParentConnectorDirection.Up:
						y = shape.MinY - height - labelSpacing;
						if (alignment == LabelAlignment.Do3) {
							x = connectorX - width - distance;
						} else if (alignment == LabelAlignment.uoE) {
							x = connectorX + distance;
						} else {
							x = connectorX - width * 0.5;
						}
						// No connectorSpacing and no per-label target point here; the end point is
						// used only when addConnector is set.
						endY = shape.MinY - height - labelSpacing;
						break;
					case ParentConnectorDirection.Right:
						x = shape.MaxX + labelSpacing;
						if (alignment == LabelAlignment.Tom) {
							y = connectorY - height - distance;
						} else if (alignment == LabelAlignment.YoA) {
							y = connectorY + distance;
						} else {
							y = connectorY - height * 0.5;
						}
						endX = shape.MaxX + width + labelSpacing;
						break;
					case ParentConnectorDirection.Down:
						y = shape.MaxY + labelSpacing;
						if (alignment == LabelAlignment.uoE) {
							x = connectorX + distance;
						} else if (alignment == LabelAlignment.Do3) {
							x = connectorX - width - distance;
						} else {
							x = connectorX - width * 0.5;
						}
						endY = shape.MaxY + height + labelSpacing;
						break;
					case ParentConnectorDirection.Left:
						x = shape.MinX - width - labelSpacing;
						if (alignment == LabelAlignment.YoA) {
							y = connectorY + distance;
						} else if (alignment == LabelAlignment.Tom) {
							y = connectorY - height - distance;
						} else {
							y = connectorY - height * 0.5;
						}
						endX = shape.MinX - width - labelSpacing;
						break;
					default:
						throw new InvalidOperationException("Should not reach");
				}
				label.mQv(x - layout.X, y - layout.Y);
				OrientedRectangle labelBox = new OrientedRectangle((IOrientedRectangle)label.DQa);
				labelBox.MoveBy(layout.X, layout.Y);
				shape.AddOrientedRectangle(labelBox);
				if (isLast) {
					double dx = 0.0;
					double dy = 0.0;
					switch (direction) {
						case ParentConnectorDirection.Up:
							dy = 0.0 - labelSpacing;
							break;
						case ParentConnectorDirection.Right:
							dx = labelSpacing;
							break;
						case ParentConnectorDirection.Down:
							dy = labelSpacing;
							break;
						case ParentConnectorDirection.Left:
							dx = 0.0 - labelSpacing;
							break;
					}
					labelBox.MoveBy(dx, dy);
					shape.AddOrientedRectangle(labelBox);
					endX += dx;
					endY += dy;
				}
			}
		
			// With addConnector false, the label boxes still enter the shape, but the connector
			// gains neither a target point nor a segment.
			if (addConnector) {
				shape.AddTargetPoint(endX, endY);
				shape.AddLineSegment(connectorX, connectorY, endX, endY);
			}
		}

		/// <summary>
		/// Returns the connector direction for forward edges and its opposite otherwise, so Right
		/// with a backward edge yields Left. Any value outside the four named ones throws.
		/// </summary>
		private Direction GetLabelDirection(Edge edge, ParentConnectorDirection direction, IMapper<Edge, bool> isForward) {
			bool forward = isForward[edge];
			switch (direction) {
				case ParentConnectorDirection.Up:
					if (!forward) {
						return Direction.Down;
					}
					return Direction.Up;
				case ParentConnectorDirection.Right:
					if (!forward) {
						return Direction.Left;
					}
					return Direction.Right;
				case ParentConnectorDirection.Down:
					if (!forward) {
						return Direction.Up;
					}
					return Direction.Down;
				case ParentConnectorDirection.Left:
					if (!forward) {
						return Direction.Right;
					}
					return Direction.Left;
				default:
					throw new InvalidOperationException("Unknown subtree placer direction " + direction);
			}
		}

		/// <summary>
		/// Maps the preferred placement and the label direction to a side alignment. EoY, the
		/// centered case, is returned when AllowsOnEdge() holds or when no rule matches.
		/// </summary>
		private LabelAlignment GetAlignment(EQJ label, Direction direction) {
			EdgeLabelPreferredPlacement placement = label.pQF;
			if (!placement.AllowsOnEdge()) {
				// The two flags are exclusive and both false for any other Direction value, which
				// can then only reach the EoY result.
				bool horizontal = direction == Direction.Left || direction == Direction.Right;
				bool vertical = direction == Direction.Up || direction == Direction.Down;
				// Rules are tried in the order Do3, uoE, Tom, YoA, so a placement that allows both
				// sides takes the first match. Example: relative to edge flow, direction Up, both
				// sides allowed yields Do3.
				if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Up && placement.AllowsLeftOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Down && placement.AllowsRightOfEdge()) || (placement.IsAbsoluteWithLeftAbove() && vertical && placement.AllowsLeftOfEdge()) || (placement.IsAbsoluteWithRightAbove() && vertical && placement.AllowsLeftOfEdge())) {
					return LabelAlignment.Do3;
				}
				if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Up && placement.AllowsRightOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Down && placement.AllowsLeftOfEdge()) || (placement.IsAbsoluteWithLeftAbove() && vertical && placement.AllowsRightOfEdge()) || (placement.IsAbsoluteWithRightAbove() && vertical && placement.AllowsRightOfEdge())) {
					return LabelAlignment.uoE;
				}
				if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Left && placement.AllowsRightOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Right && placement.AllowsLeftOfEdge()) || (placement.IsAbsoluteWithLeftAbove() && horizontal && placement.AllowsLeftOfEdge()) || (placement.IsAbsoluteWithRightAbove() && horizontal && placement.AllowsRightOfEdge())) {
					return LabelAlignment.Tom;
				}
				if ((placement.IsRelativeToEdgeFlow() && direction == Direction.Left && placement.AllowsLeftOfEdge()) || (placement.IsRelativeToEdgeFlow() && direction == Direction.Right && placement.AllowsRightOfEdge()) || (placement.IsAbsoluteWithLeftAbove() && horizontal && placement.AllowsRightOfEdge()) || (placement.IsAbsoluteWithRightAbove() && horizontal && placement.AllowsLeftOfEdge())) {
					return LabelAlignment.YoA;
				}
			}
			return LabelAlignment.EoY;
		}

		/// <summary>
		/// Label bounds are treated as relative to the node's center. Example: a label box at (-10,
		/// 30) on a 100x40 node at (0, 0) lands at (40, 50). Zero-sized labels and a null label
		/// array add nothing.
		/// </summary>
		internal void AddNodeLabels(SubtreeShape shape, IMapper<Node, EQJ[]> nodeLabels) {
			NodeLayout layout = node.Layout;
			if (nodeLabels == null) {
				return;
			}
			EQJ[] labels = nodeLabels[node];
			if (labels != null) {
				PointD center = new PointD(layout.X + layout.Width / 2.0, layout.Y + layout.Height / 2.0);
				for (int i = 0; i < labels.Length; i++) {
					EQJ label = labels[i];
					if (label.DQa.Width > 0.0 && label.DQa.Height > 0.0) {
						RectD bounds = label.DQa.Bounds;
						shape.AddBoundsToShape(bounds.GetTranslated(center));
					}
				}
			}
		}

		/// <summary>
		/// Adds the node's layout bounds grown on each side by its halo insets; without a halo, the
		/// plain bounds are added.
		/// </summary>
		internal void AddNodeBounds(SubtreeShape shape, IMapper<Node, InsetsD?> halos) {
			InsetsD halo = GetHalo(halos);
			shape.AddBoundsToShape(node.Layout.Bounds.GetEnlarged(halo));
		}

		/// <summary>
		/// A null mapper and a node mapped to null both fall back to InsetsD.Empty.
		/// </summary>
		private InsetsD GetHalo(IMapper<Node, InsetsD?> halos) {
			if (halos != null) {
				InsetsD? halo = halos[node];
				if (halo.HasValue) {
					return halo.Value;
				}
			}
			return InsetsD.Empty;
		}
	}
}

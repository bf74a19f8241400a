/*
 * Lays out edges whose two end nodes sit in the same layer of a hierarchical layout. P7Kz and p7bd
 * take such edges out of the graph into a shared list, and G7b2 puts them back. c7bx marks which
 * edges run straight between neighbouring nodes (DirectSameLayerEdge), and V7bN sets a fallback
 * above/below flag for the rest. W7bL hands the routed edges to a SelfLoopSegmentPlacer with y
 * limits, and k7b8 turns the segment data from that placer into bends. i7bX and Q7b7 fold edge
 * geometry into BorderLine profiles used for layer spacing, and X7bY routes and measures a set of
 * edges between two given nodes.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3 {
	/// <summary>
	/// Shared state: the list of edges detached by p7bd, a minimum edge distance (10 until changed)
	/// and a default thickness. The layout context and helpers are fixed at construction.
	/// </summary>
	internal class SameLayerEdgeSupport {
		private readonly GridPortSupport coordinateHelper;
		private readonly HierarchicalEdgeLabelHandler labelHelper;
		private readonly HierarchicalLayoutContext context;
		private readonly RecursiveEdgeSupport componentHelper;
		/// <summary>
		/// Returned by GetThickness only when there is no layout context or edge context; it is 0
		/// unless m7K4 sets it.
		/// </summary>
		private double defaultThickness;
		/// <summary>
		/// Filled by p7bd and emptied by G7b2. E7br hands out this same list, so callers share it.
		/// </summary>
		private readonly YList<Edge> sameLayerEdges;
		/// <summary>
		/// Used by r7b3 as the spacing for edges whose context has no edge descriptor.
		/// </summary>
		private double minimumEdgeDistance = 10;

		public SameLayerEdgeSupport(HierarchicalLayoutContext layoutContext, GridPortSupport helper, HierarchicalEdgeLabelHandler labels, RecursiveEdgeSupport components) {
			coordinateHelper = helper;
			labelHelper = labels;
			sameLayerEdges = new YList<Edge>();
			context = layoutContext;
			componentHelper = components;
		}

		/// <summary>
		/// Reads optional overrides from the property map. A value that is not IConvertible leaves
		/// the current setting as it is, and the distance goes through W7bQ.
		/// </summary>
		internal void m7K4(Myk<object, object> properties) {
			if (properties["SameLayerEdgeSupport.minimumEdgeDistance"] is IConvertible distance) {
				W7bQ((double) distance);
			}
			if (properties["SameLayerEdgeSupport.defaultThickness"] is IConvertible thickness) {
				defaultThickness = (double) thickness;
			}
		}
		/// <summary>
		/// Finds edges whose source and target node contexts report the same Layer and detaches
		/// each one through p7bd. Every end node must already have a node context.
		/// </summary>
		public void P7Kz(LayoutGraph graph) {
			foreach (Edge edge in graph.Edges) {
				int sourceLayer = context.GetNodeContext(edge.Source).Layer;
				int targetLayer = context.GetNodeContext(edge.Target).Layer;
				if (sourceLayer == targetLayer) {
					p7bd(graph, edge);
				}
			}
		}
		/// <summary>
		/// The Contains check means a second call for the same edge does not remove it again. That
		/// call still registers the edge with the item factory and appends it to the shared list
		/// once more.
		/// </summary>
		public void p7bd(LayoutGraph graph, Edge edge) {
			if (graph.Contains(edge)) {
				graph.Remove(edge);
			}
			context.ItemFactory.RegisterSameLayerEdge(edge);
			E7br().Add(edge);
		}
		/// <summary>
		/// Reinserts only when the edge is absent, so calling it on an edge already in the graph
		/// does nothing.
		/// </summary>
		public void z7bW(LayoutGraph graph, Edge edge) {
			if (!graph.Contains(edge)) {
				graph.Reinsert(edge);
			}
		}
		/// <summary>
		/// Walks the shared list from its first cell, unlinking each cell and reinserting its edge
		/// into the graph through z7bW.
		/// </summary>
		public void G7b2(LayoutGraph graph) {
			for (ListCell<Edge> cell = E7br().FirstCell; cell != null; cell = cell.Next) {
				E7br().RemoveCell(cell);
				z7bW(graph, cell.Info);
			}
		}
		/// <summary>
		/// Gives same-layer edges that carry a port alignment id a free port candidate when none is
		/// selected yet: bottom side at the source, top side at the target. Candidates that are
		/// already selected are kept. It returns at once if neither alignment mapper exists in the
		/// graph context.
		/// </summary>
		public static void P7bg(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
			IMapper<Edge, object> sourceAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
			IMapper<Edge, object> targetAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey);
			if (sourceAlignmentIds == null && targetAlignmentIds == null) {
				return;
			}
			ItemFactory itemFactory = layoutContext.ItemFactory;
			foreach (Edge edge in graph.Edges) {
				if (IsSameLayerEdge(edge, layoutContext)) {
					// Each end is checked on its own, so an edge with only a target alignment id
					// gets only a target candidate.
					if (sourceAlignmentIds != null && sourceAlignmentIds[edge] != null && layoutContext.GetEdgeContext(edge).SelectedSourcePortCandidate == null) {
						itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom, 0, 1, null));
					}
					if (targetAlignmentIds != null && targetAlignmentIds[edge] != null && layoutContext.GetEdgeContext(edge).SelectedTargetPortCandidate == null) {
						itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top, 0, 1, null));
					}
				}
			}
		}
		/// <summary>
		/// Raises the border line over the x range between an edge's two ports to the smaller port
		/// y plus valueToAppend. This happens only when aboveLayer is set and the edge is not
		/// flagged upper.
		/// </summary>
		public void Q7b7(LayoutGraph graph, HierarchicalLayoutContext layoutContext, BorderLine borderLine, Node node, HierarchicalLayoutNodeContext nodeContext,
			double valueToAppend,
			bool aboveLayer) {
			if (nodeContext.SameLayerEdgeCount > 0) {
				for (ListCell<Edge> cell = nodeContext.FirstSameLayerEdgeCell; cell != null; cell = cell.Next) {
					Edge edge = cell.Info;
					PointD sourcePortLocation = edge.SourcePortLocation;
					PointD targetPortLocation = edge.TargetPortLocation;
					// The last test holds exactly when node is the left end. For example, with the
					// source at x 50 and the target at x 120, it is true when node is the source,
					// and for the target it reads false == false, also true. When both x values
					// are equal, only the target end qualifies. So each edge is handled from one
					// end only.
					if (aboveLayer && !i7bP(layoutContext, edge) && (sourcePortLocation.X < targetPortLocation.X) == (edge.Source == node)) {
						borderLine.SetMinValue(Math.Min(sourcePortLocation.X, targetPortLocation.X), Math.Max(sourcePortLocation.X, targetPortLocation.X), Math.Min(sourcePortLocation.Y, targetPortLocation.Y) + valueToAppend);
					}
				}
			}
		}

		/// <summary>
		/// Merges into borderLine a profile of every same-layer edge in the layer, with each y
		/// shifted by offset. Direct edges use their ports and bends. Routed edges use only their
		/// bends, with label offsets added.
		/// </summary>
		internal void i7bX(LayoutGraph graph,
			BorderLine borderLine,
			HierarchicalLayoutLayer layer,
			double offset,
			DefaultingHashMap<Edge, Node> edgeToRoutingGroup
			) {
			ListCell<Edge> cell = layer.SameLayerEdges.FirstCell;
			while (cell != null) {
				Edge edge = cell.Info;
				HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
				Bend[] bends = LinkedItemEnumerableExtensions.ToArray<Bend>(edge.Bends);
				if (edgeContext.Type == HierarchicalLayoutEdgeType.DirectSameLayerEdge) {
					double dx = 0;
					double dy = 0;
					// For an edge mapped to a routing group, every bend is moved by the difference
					// between the group node's current layout and the r7ZK/n7ZH values kept in its
					// DistanceNodeContext. The two port points are not moved.
					if (edgeToRoutingGroup.VY7(edge)) {
						Node groupNode = edgeToRoutingGroup[edge];
						DistanceNodeContext groupContext = (DistanceNodeContext) context.GetNodeContext(groupNode);
						NodeLayout groupLayout = groupNode.Layout;
						dx = groupLayout.X - groupContext.r7ZK;
						dy = groupLayout.Y - groupContext.n7ZH;
					}
					// Holds source port, bends and target port, ordered so the path runs from the
					// endpoint with the smaller x. For example, with the source at x 200 and the
					// target at x 80, the array starts at the target and reads the bends
					// backwards.
					PointD[] points = new PointD[bends.Length + 2];
					PointD sourcePortLocation = edge.SourcePortLocation;
					PointD targetPortLocation = edge.TargetPortLocation;
					if (sourcePortLocation.X < targetPortLocation.X) {
						points[0] = new PointD(sourcePortLocation.X, sourcePortLocation.Y + offset);
						for (int i = 0; i < bends.Length; i++) {
							points[i + 1] = bends[i].Location + new PointD(dx, dy + offset);
						}
						points[points.Length - 1] = new PointD(targetPortLocation.X, targetPortLocation.Y + offset);
					} else {
						points[0] = new PointD(targetPortLocation.X, targetPortLocation.Y + offset);
						for (int j = 1; j <= bends.Length; j++) {
							points[j] = bends[bends.Length - j].Location + new PointD(dx, dy + offset);
						}
						points[points.Length - 1] = new PointD(sourcePortLocation.X, sourcePortLocation.Y + offset);
					}
					borderLine.MergeWithMax(CreateBorderLine(points));
				} else if (bends.Length >= 2) {
					// Reached only for routed edges with at least two bends. Edges with fewer
					// bends add nothing to the border line.
					PointD[] bendPoints = new PointD[bends.Length];
					double firstX = bends[0].Location.X;
					double lastX = bends[bends.Length - 1].Location.X;
					double[] labelOffsets = GetLabelOffsets(graph, edge, firstX, lastX);
					// Bends are read so x grows from first to last bend. The label offsets are
					// reversed together with them, so each offset stays with its own bend.
					if (firstX < lastX) {
						for (int k = 0; k < bends.Length; k++) {
							bendPoints[k] = bends[k].Location + new PointD(0d, labelOffsets[k]);
						}
					} else {
						for (int l = 1; l <= bends.Length; l++) {
							bendPoints[l - 1] = bends[bends.Length - l].Location + new PointD(0, labelOffsets[labelOffsets.Length - l]);
						}
					}
					borderLine.MergeWithMax(CreateBorderLine(bendPoints));
				}
				cell = cell.Next;
			}
		}
		/// <summary>
		/// Builds a border line from a polyline by merging each segment that spans some x range;
		/// vertical segments are skipped because minX equals maxX. Both lines start at
		/// double.MinValue, so any merged segment wins over untouched ranges.
		/// </summary>
		private static BorderLine CreateBorderLine(PointD[] points) {
			BorderLine result = new BorderLine(double.MinValue);
			BorderLine segment = new BorderLine(double.MinValue);
			for (int i = 1; i < points.Length; i++) {
				PointD current = points[i];
				PointD previous = points[i - 1];
				double minX = Math.Min(previous.X, current.X);
				double maxX = Math.Max(previous.X, current.X);
				if (minX != maxX) {
					double leftY = (previous.X < current.X) ? previous.Y : current.Y;
					double rightY = (previous.X < current.X) ? current.Y : previous.Y;
					// A level segment gets slope 0 without dividing. For example, from (0, 10) to
					// (20, 30) the call is SetSloped(0, 20, 10, 1).
					double slope = (rightY == leftY) ? 0 : ((rightY - leftY) / (maxX - minX));
					segment.SetSloped(minX, maxX, leftY, slope);
					result.MergeWithMax(segment);
					// Resets the scratch line across the whole x range so the next segment starts
					// from a blank profile.
					segment.SetValue(double.MinValue, double.MaxValue, double.MinValue);
				}
			}
			return result;
		}
		/// <summary>
		/// Returns one offset per bend, all zero unless the edge has labels and extents[1] comes
		/// back positive. In that case only the first pair of neighbouring bends whose y differ by
		/// less than 0.99 gets that value. For example, bend y values 40, 40, 80 with extents[1] =
		/// 12 give [12, 12, 0].
		/// </summary>
		private double[] GetLabelOffsets(LayoutGraph graph, Edge edge, double firstX, double lastX) {
			double[] offsets = new double[edge.Bends.Count];
			EQJ[] labels = (labelHelper != null) ? labelHelper.Y7LZ(graph, edge) : null;
			if (labels != null && labels.Length > 0) {
				double[] extents = new double[2];
				labelHelper.B7mA(graph, edge, AxisOrientation.Horizontal, extents, true, (firstX < lastX), context);
				double labelOffset = extents[1];
				if (labelOffset > 0) {
					int index = 0;
					Bend bend = edge.Bends.First;
					// Callers pass only edges with at least two bends, so First is not null here.
					while (bend.NextItem != null) {
						if (Math.Abs(bend.Y - ((Bend) bend.NextItem).Y) < 0.99) {
							offsets[index] = labelOffset;
							offsets[index + 1] = labelOffset;
							break;
						}
						bend = (Bend) bend.NextItem;
						index++;
					}
				}
			}
			return offsets;
		}
		/// <summary>
		/// For each non-label layer, walks nodes left to right and examines routed same-layer edges
		/// whose other end was already visited. It sums degrees and crossing same-layer edges over
		/// the nodes between the two ends and sets FallbackUpperSameLayerEdge toward the side with
		/// fewer crossings. It returns how many edges were examined.
		/// </summary>
		public int V7bN(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
			IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
			int count = 0;
			// Entry k is the cell of the k-th node visited in the current layer, and node Position
			// is used as an index into it. So Position < Count means the opposite node lies to the
			// left and its cell is known.
			IList<ListCell<Node>> precedingCells = new List<ListCell<Node>>(120);
			for (int i = 0; i < layers.Count; i++) {
				HierarchicalLayoutLayer layer = layers[i];
				if (layer.Type != HierarchicalLayoutLayerType.Label) {
					precedingCells.Clear();
					ListCell<Node> cell = layer.Nodes.FirstCell;
					while (cell != null) {
						Node node = cell.Info;
						HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
						if (nodeContext.SameLayerEdgeCount > 0) {
							for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next) {
								Edge edge = edgeCell.Info;
								HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
								// Direct edges are skipped, as are edges where t7LK returns a
								// value for either end.
								if (edgeContext.Type != HierarchicalLayoutEdgeType.DirectSameLayerEdge && labelHelper.t7LK(edge.Source) == null && labelHelper.t7LK(edge.Target) == null) {
									Node opposite = edge.Opposite(node);
									HierarchicalLayoutNodeContext oppositeContext = layoutContext.GetNodeContext(opposite);
									if (oppositeContext.Type == HierarchicalLayoutNodeType.Regular
										|| oppositeContext.Type == HierarchicalLayoutNodeType.GroupBegin
										|| oppositeContext.Type == HierarchicalLayoutNodeType.GroupEnd
										|| oppositeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) {
										int oppositePosition = layoutContext.GetNodeContext(opposite).Position;
										// Because the current node's cell is added only after its
										// edges are handled, each edge is examined once, from its
										// right end.
										if (oppositePosition < precedingCells.Count) {
											if (edgeContext.SelectedSourcePortCandidate == null || edgeContext.SelectedSourcePortCandidate.IsOnAllSides
												|| edgeContext.SelectedSourcePortCandidate.IsOnRightSide
												|| edgeContext.SelectedSourcePortCandidate.IsOnLeftSide) {
												if (edgeContext.SelectedTargetPortCandidate == null || edgeContext.SelectedTargetPortCandidate.IsOnAllSides || edgeContext.SelectedTargetPortCandidate.IsOnRightSide || edgeContext.SelectedTargetPortCandidate.IsOnLeftSide) 
												{
													count++;
													ListCell<Node> oppositeCell = precedingCells[oppositePosition];
													ListCell<Node> current = oppositeCell;
													ListCell<Node> end = cell;
													// The walk covers the nodes strictly between the
													// ends. It also includes the left node when its port
													// is on its left side, and the current node when its
													// port is on its right side. For example, with the
													// opposite node at position 1, the current node at 4
													// and no candidates, positions 2 and 3 are walked.
													if (edge.Source == opposite) {
														if (edgeContext.SelectedSourcePortCandidate == null || !edgeContext.SelectedSourcePortCandidate.IsOnLeftSide) {
															current = oppositeCell.Next;
														}
														if (edgeContext.SelectedTargetPortCandidate != null && edgeContext.SelectedTargetPortCandidate.IsOnRightSide) {
															end = end.Next;
														}
													} else {
														if (edgeContext.SelectedTargetPortCandidate == null || !edgeContext.SelectedTargetPortCandidate.IsOnLeftSide) {
															current = oppositeCell.Next;
														}
														if (edgeContext.SelectedSourcePortCandidate != null && edgeContext.SelectedSourcePortCandidate.IsOnRightSide) {
															end = end.Next;
														}
													}
													int upperCount = 0;
													int lowerCount = 0;
													while (current != end) {
														Node between = current.Info;
														// Each node in the span adds its in-degree to
														// upperCount and its out-degree to lowerCount.
														upperCount += between.InDegree;
														lowerCount += between.OutDegree;
														HierarchicalLayoutNodeContext betweenContext = layoutContext.GetNodeContext(between);
														if (betweenContext.SameLayerEdgeCount > 0) {
															for (ListCell<Edge> innerCell = betweenContext.FirstSameLayerEdgeCell; innerCell != null; innerCell = innerCell.Next) {
																Edge innerEdge = innerCell.Info;
																Node innerOpposite = innerEdge.Opposite(between);
																int position = layoutContext.GetNodeContext(innerOpposite).Position;
																// Same-layer edges of a node in the span count only
																// if their other end lies left of the opposite node
																// or beyond the current node's index. Their
																// UpperSameLayerEdge flag decides which count grows.
																if (position < oppositePosition || position > precedingCells.Count) {
																	if (layoutContext.GetEdgeContext(innerEdge).UpperSameLayerEdge) {
																		upperCount++;
																	} else {
																		lowerCount++;
																	}
																}
															}
														}
														current = current.Next;
													}
													// Equal counts leave the flag unchanged. Upper 1 and
													// lower 3 set the fallback to true. The flag is also
													// left alone when componentHelper.E7Ht reports the
													// representative edge.
													if (upperCount != lowerCount) {
														Edge representative = edgeContext.AssociatedEdge ?? edge;
														if (!componentHelper.E7Ht(representative)) {
															edgeContext.FallbackUpperSameLayerEdge = upperCount < lowerCount;
														}
													}
												}
											}
										}
									}
								}
							}
						}
						precedingCells.Add(cell);
						cell = cell.Next;
					}
				}
			}
			return count;
		}
		/// <summary>
		/// For each routed same-layer edge whose source is in the layer and whose upper flag
		/// matches the pass, derives a y limit and registers a segment with the router. The limit
		/// goes to Dynp for the upper pass and to fynV for the lower pass.
		/// </summary>
		public void W7bL(LayoutGraph graph, SelfLoopSegmentPlacer router, HierarchicalLayoutLayer layer, bool upper, double offset, i7fV labelPolicy) {
			for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next) {
				Node node = cell.Info;
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.SameLayerEdgeCount > 0) {
					for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next) {
						Edge edge = edgeCell.Info;
						if (edge.Source == node && upper == this.i7bP(this.context, edge)) {
							double minY = double.MaxValue;
							double maxY = double.MinValue;
							HierarchicalLayoutEdgeContext edgeContext = this.context.GetEdgeContext(edge);
							if (edgeContext.Type != HierarchicalLayoutEdgeType.DirectSameLayerEdge) {
								PointD sourcePoint;
								LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
								// A left or right source port uses the y of the edge's first bend.
								// Otherwise the port y is used, padded by the minimum segment
								// length and the port constraint's Top or Bottom, but only for
								// Regular nodes.
								if (selectedSourcePortCandidate != null && (selectedSourcePortCandidate.Side == PortSides.Right || selectedSourcePortCandidate.Side == PortSides.Left)) {
									sourcePoint = edge.Bends.First.Location;
									if (upper) {
										minY = sourcePoint.Y + offset;
									} else {
										maxY = sourcePoint.Y + offset;
									}
								} else {
									sourcePoint = edge.SourcePortLocation;
									HierarchicalLayoutNodeContext sourceContext = this.context.GetNodeContext(edge.Source);
									// If neither end is side-ported or Regular, minY or maxY keeps
									// its double extreme, and that value is what gets stored on
									// the segment.
									if (upper && IsRegular(sourceContext)) {
										minY = sourcePoint.Y + offset - this.GetMinimumSegmentLength(this.context, edge, true) - sourceContext.PortConstraint.Value.Top;
									} else if (!upper && IsRegular(sourceContext)) {
										maxY = sourcePoint.Y + this.GetMinimumSegmentLength(this.context, edge, true) + sourceContext.PortConstraint.Value.Bottom;
									}
								}
								PointD targetPoint;
								LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
								if (selectedTargetPortCandidate != null && (selectedTargetPortCandidate.Side == PortSides.Right || selectedTargetPortCandidate.Side == PortSides.Left)) {
									targetPoint = edge.Bends.Last.Location;
									if (upper) {
										minY = Math.Min(minY, targetPoint.Y + offset);
									} else {
										maxY = Math.Max(maxY, targetPoint.Y + offset);
									}
								} else {
									targetPoint = edge.TargetPortLocation;
									HierarchicalLayoutNodeContext targetContext = this.context.GetNodeContext(edge.Target);
									if (upper && IsRegular(targetContext)) {
										minY = Math.Min(minY, targetPoint.Y + offset - this.GetMinimumSegmentLength(this.context, edge, false) - targetContext.PortConstraint.Value.Top);
									} else if (!upper && IsRegular(targetContext)) {
										maxY = Math.Max(maxY, targetPoint.Y + this.GetMinimumSegmentLength(this.context, edge, false) + targetContext.PortConstraint.Value.Bottom);
									}
								}
								double distance = this.r7b3(graph, this.context, edge);
								double[] labelExtents = new double[2];
								bool leftToRight = sourcePoint.X < targetPoint.X;
								SizeD labelSize = this.labelHelper.B7mA(graph, edge, AxisOrientation.Horizontal, labelExtents, true, leftToRight, this.context);
								double thickness = this.GetThickness(edge, this.context);
								// Half of how much the label is wider than the ports' x gap. For
								// example, a label 100 wide over ports 60 apart gives 20.
								double overhang = (labelSize.Width - Math.Abs(sourcePoint.X - targetPoint.X)) * 0.5;
								SelfLoopSegmentPlacer.SegmentData segment;
								// Only inner tabular edges with a positive overhang use i7QK with
								// widened x bounds. All other edges go through l7QH with the port
								// x values.
								if (overhang > 0.0 && labelPolicy != null && labelPolicy.IsInnerTabularEdge(edge, this.context)) {
									double xLeft;
									double xRight;
									// xLeft and xRight follow source and target, not screen left
									// and right. Right to left, each port's x is moved inward by
									// the overhang instead of outward.
									if (leftToRight) {
										xLeft = sourcePoint.X - overhang;
										xRight = targetPoint.X + overhang;
									} else {
										xLeft = sourcePoint.X + overhang;
										xRight = targetPoint.X - overhang;
									}
									segment = router.i7QK(edge, thickness, distance, distance, labelExtents[0], labelExtents[1], xLeft, sourcePoint.X, !upper, xRight, targetPoint.X, !upper, !this.IsOrthogonal(this.context, edge), HierarchicalLayoutCore.GetEdgeConnectionOffset(this.context.GetEdgeContext(edge)));
								} else {
									segment = router.l7QH(edge, thickness, distance, distance, labelExtents[0], labelExtents[1], sourcePoint.X, !upper, targetPoint.X, !upper, !this.IsOrthogonal(this.context, edge), HierarchicalLayoutCore.GetEdgeConnectionOffset(this.context.GetEdgeContext(edge)));
								}
								if (upper) {
									segment.Dynp = minY;
								} else {
									segment.fynV = maxY;
								}
							}
						}
					}
				}
			}
		}
		private static bool IsRegular(HierarchicalLayoutNodeContext nodeContext) {
			return nodeContext.Type == HierarchicalLayoutNodeType.Regular;
		}
		/// <summary>
		/// atSource means the edge's current Source end, so a reversed edge swaps the descriptor's
		/// first and last lengths. Without a descriptor the defaults are 10 at the first end and 15
		/// at the last. For example, reversed and atSource gives 15.
		/// </summary>
		private double GetMinimumSegmentLength(HierarchicalLayoutContext layoutContext, Edge edge, bool atSource) {
			HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
			HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
			if (edgeDescriptor != null) {
				if (atSource) {
					return edgeContext.Reversed ? edgeDescriptor.MinimumLastSegmentLength : edgeDescriptor.MinimumFirstSegmentLength;
				}
				return edgeContext.Reversed ? edgeDescriptor.MinimumFirstSegmentLength : edgeDescriptor.MinimumLastSegmentLength;
			} else {
				if (atSource) {
					return edgeContext.Reversed ? 15 : 10;
				}
				return edgeContext.Reversed ? 10 : 15;
			}
		}
		/// <summary>
		/// Null when the graph context holds no group size data.
		/// </summary>
		private SizeD? GetProxySize(LayoutGraph graph) {
			return graph.Context.GetNullableData<SizeD>(HierarchicalLayoutCore.GroupSizeDataKey);
		}
		/// <summary>
		/// Spacing for an edge: the descriptor's MinimumDistance, or minimumEdgeDistance when there
		/// is no descriptor. Half the group size height is added when group size data exists and
		/// either end is a ProxyForEdgeAtGroup node. For example, height 30 with the default 10
		/// gives 25.
		/// </summary>
		protected double r7b3(LayoutGraph graph, HierarchicalLayoutContext layoutContext, Edge edge) {
			double extra = 0.0;
			SizeD? proxySize = this.GetProxySize(graph);
			if (proxySize != null) {
				HierarchicalLayoutNodeType sourceType = layoutContext.GetNodeContext(edge.Source).Type;
				HierarchicalLayoutNodeType targetType = layoutContext.GetNodeContext(edge.Target).Type;
				if (sourceType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || targetType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) {
					extra = proxySize.Value.Height * 0.5;
				}
			}
			HierarchicalLayoutEdgeDescriptor edgeDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor;
			return extra + ((edgeDescriptor != null) ? edgeDescriptor.MinimumDistance : this.minimumEdgeDistance);
		}
		/// <summary>
		/// Routes the given edges between first and second, each with its run at the x value Rynv
		/// that the placer chose, and returns the area they take up. Returns null when the list is
		/// empty. Port y values are the node centre y plus the port offset y.
		/// </summary>
		public RectD? X7bY(LayoutGraph graph, HierarchicalLayoutContext layoutContext, Node first, Node second, IList<Edge> edges, double minimumLength) {
			if (edges.Count <= 0) {
				return null;
			}
			NodeLayout firstLayout = first.Layout;
			NodeLayout secondLayout = second.Layout;
			SelfLoopSegmentPlacer router = new SelfLoopSegmentPlacer(this.coordinateHelper, graph.Context.LayoutAbortController);
			double width = 0.0;
			router.w7in(0.0);
			router.C7Sy(true);
			router.V7ib(double.NaN);
			double minY = double.MaxValue;
			double maxY = double.MinValue;
			for (int i = 0; i < edges.Count; i++) {
				Edge edge = edges[i];
				// Bends are cleared up front, so an edge that is skipped later ends with no bends.
				edge.ClearBends();
				double distance = this.r7b3(graph, layoutContext, edge);
				double firstSegmentLength = (edge.Source == first) ? this.GetMinimumSegmentLength(layoutContext, edge, true) : this.GetMinimumSegmentLength(layoutContext, edge, false);
				double lastSegmentLength = (edge.Source == first) ? this.GetMinimumSegmentLength(layoutContext, edge, false) : this.GetMinimumSegmentLength(layoutContext, edge, true);
				double thickness = this.GetThickness(edge, layoutContext);
				double[] firstExtents = new double[2];
				SizeD firstLabelSize = new SizeD(0.0, 0.0);
				double[] secondExtents = new double[2];
				SizeD secondLabelSize = new SizeD(0.0, 0.0);
				if (edge.Source == first) {
					if (this.labelHelper != null) {
						firstLabelSize = this.labelHelper.E7mE(graph, edge, AxisOrientation.Horizontal, firstExtents, true, true, EdgeLabelPart.I7mk, layoutContext);
						secondLabelSize = this.labelHelper.E7mE(graph, edge, AxisOrientation.Horizontal, secondExtents, true, true, EdgeLabelPart.K7mq, layoutContext);
					}
					double sourceY = firstLayout.Y + firstLayout.Height * 0.5 + edge.SourcePortOffset.Y;
					double targetY = secondLayout.Y + secondLayout.Height * 0.5 + edge.TargetPortOffset.Y;
					double sourceShift;
					double targetShift;
					// Shifts both ends apart by label extents. For example, sourceY 100, targetY
					// 60, firstExtents [5, 8] and secondExtents [4, 50] give sourceShift max(8, 50
					// - 40) = 10 and targetShift -max(4, 5 - 40) = -4.
					if (sourceY >= targetY) {
						sourceShift = Math.Max(firstExtents[1], secondExtents[1] - sourceY + targetY);
						targetShift = -Math.Max(secondExtents[0], firstExtents[0] - sourceY + targetY);
					} else {
						sourceShift = -Math.Max(firstExtents[0], secondExtents[0] - targetY + sourceY);
						targetShift = Math.Max(secondExtents[1], firstExtents[1] - targetY + sourceY);
					}
					minY = Math.Min(minY, Math.Min(sourceY + sourceShift, targetY + targetShift));
					maxY = Math.Max(maxY, Math.Max(sourceY + sourceShift, targetY + targetShift));
					HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
					HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
					double slopedOffset = GetSlopedOffset(edgeContext);
					// Non-orthogonal edges need extra clearance for their diagonal corners: the
					// sloped offset rounded by GetSmallestMultipleGreaterOrEqual.
					double extraDistance = this.IsOrthogonal(layoutContext, edge) ? 0.0 : this.coordinateHelper.GetSmallestMultipleGreaterOrEqual(slopedOffset);
					// Each side's clearance is the larger of the edge distance and that side's
					// label width.
					SelfLoopSegmentPlacer.SegmentData segment = router.E7Qn(edge, thickness, Math.Max(distance, firstLabelSize.Width) + extraDistance, Math.Max(distance, secondLabelSize.Width) + extraDistance, sourceY + sourceShift, true, targetY + targetShift, false, false, 0.0);
					segment.fynV = firstSegmentLength;
					segment.hynk = 0.0;
					if (edgeDescriptor != null) {
						// Width grows to at least the descriptor's MinimumLength minus the height
						// difference, and never below either minimum segment length. Edges without
						// a descriptor leave it as it is.
						width = Math.Max(width, Math.Max(Math.Max(edgeDescriptor.MinimumLength - Math.Abs(sourceY - targetY), firstSegmentLength), lastSegmentLength));
					}
				} else {
					if (this.labelHelper != null) {
						firstLabelSize = this.labelHelper.E7mE(graph, edge, AxisOrientation.Horizontal, firstExtents, true, false, EdgeLabelPart.I7mk, layoutContext);
						secondLabelSize = this.labelHelper.E7mE(graph, edge, AxisOrientation.Horizontal, secondExtents, true, false, EdgeLabelPart.K7mq, layoutContext);
					}
					double targetY = firstLayout.Y + firstLayout.Height * 0.5 + edge.TargetPortOffset.Y;
					double sourceY = secondLayout.Y + secondLayout.Height * 0.5 + edge.SourcePortOffset.Y;
					double sourceShift;
					double targetShift;
					if (sourceY < targetY) {
						sourceShift = -Math.Max(firstExtents[0], secondExtents[0] - targetY + sourceY);
						targetShift = Math.Max(secondExtents[1], firstExtents[1] - targetY + sourceY);
					} else {
						sourceShift = Math.Max(firstExtents[1], secondExtents[1] - sourceY + targetY);
						targetShift = -Math.Max(secondExtents[0], firstExtents[0] - sourceY + targetY);
					}
					minY = Math.Min(minY, Math.Min(sourceY + sourceShift, targetY + targetShift));
					maxY = Math.Max(maxY, Math.Max(sourceY + sourceShift, targetY + targetShift));
					HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
					HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
					double slopedOffset = GetSlopedOffset(edgeContext);
					double extraDistance = this.IsOrthogonal(layoutContext, edge) ? 0.0 : this.coordinateHelper.GetSmallestMultipleGreaterOrEqual(slopedOffset);
					// Arguments are swapped relative to the other branch, so the end at the first
					// node is always passed first, with true.
					SelfLoopSegmentPlacer.SegmentData segment = router.E7Qn(edge, thickness, Math.Max(distance, secondLabelSize.Width) + extraDistance, Math.Max(distance, firstLabelSize.Width) + extraDistance, targetY + targetShift, true, sourceY + sourceShift, false, false, 0.0);
					segment.fynV = firstSegmentLength;
					segment.hynk = 0.0;
					if (edgeDescriptor != null) {
						width = Math.Max(width, Math.Max(Math.Max(edgeDescriptor.MinimumLength - Math.Abs(sourceY - targetY), firstSegmentLength), lastSegmentLength));
					}
				}
			}
			// Segment data is read only after i7i5 runs on all registered edges.
			router.i7i5();
			double minX = double.MaxValue;
			double maxX = double.MinValue;
			for (int j = 0; j < edges.Count; j++) {
				Edge edge = edges[j];
				SelfLoopSegmentPlacer.SegmentData segment = router.GetSegmentData(edge);
				// Edges with no segment or a NaN Rynv get no bends and leave the x range
				// unchanged.
				if (segment != null && !double.IsNaN(segment.Rynv)) {
					PointD sourcePortOffset = edge.SourcePortOffset;
					PointD targetPortOffset = edge.TargetPortOffset;
					double sourceY;
					double targetY;
					if (edge.Source == first) {
						sourceY = firstLayout.Y + firstLayout.Height * 0.5 + sourcePortOffset.Y;
						targetY = secondLayout.Y + secondLayout.Height * 0.5 + targetPortOffset.Y;
					} else {
						sourceY = secondLayout.Y + secondLayout.Height * 0.5 + sourcePortOffset.Y;
						targetY = firstLayout.Y + firstLayout.Height * 0.5 + targetPortOffset.Y;
					}
					// If an edge has equal end heights and no labels, only this edge is skipped
					// and gets no bends. Later edges in the list are still handled.
					if (sourceY == targetY && !this.HasLabels(edge, graph)) {
						continue;
					}
					double firstSegmentLength = (edge.Source == first) ? this.GetMinimumSegmentLength(layoutContext, edge, true) : this.GetMinimumSegmentLength(layoutContext, edge, false);
					double lastSegmentLength = (edge.Source == first) ? this.GetMinimumSegmentLength(layoutContext, edge, false) : this.GetMinimumSegmentLength(layoutContext, edge, true);
					// The x range extends from Rynv by the larger of the segment's side clearance,
					// the segment length and minimumLength. For example, Rynv 200, vynb 12, first
					// length 10 and minimumLength 20 give minX ≤ 180.
					minX = Math.Min(minX, segment.Rynv - Math.Max(segment.vynb, Math.Max(firstSegmentLength, minimumLength)));
					maxX = Math.Max(maxX, segment.Rynv + Math.Max(segment.Uyna, Math.Max(lastSegmentLength, minimumLength)));
					double x = segment.Rynv;
					// Orthogonal edges get one vertical run at x, with two bends. The others get
					// 45° corners cut by the sloped offset.
					if (this.IsOrthogonal(layoutContext, edge)) {
						edge.AddBend(x, sourceY, null, RelativePosition.After);
						edge.AddBend(x, targetY, null, RelativePosition.After);
					} else {
						if (edge.Source == first) {
							HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
							double slopedOffset = coordinateHelper.GetSmallestMultipleGreaterOrEqual(GetSlopedOffset(edgeContext));
							// TynQ decides which way the vertical run steps. When the y gap is at
							// most twice the sloped offset, a single diagonal replaces the run.
							// For example, sourceY 100, targetY 110 and offset 8 give bends (x -
							// 5, 100) and (x + 5, 110). Larger gaps get four bends with corners of
							// size slopedOffset.
							if (G7QE.g7QY == segment.TynQ()) {
								if (targetY - sourceY <= 2 * slopedOffset) {
									edge.AddBend(segment.Rynv - (targetY - sourceY) * 0.5, sourceY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv + (targetY - sourceY) * 0.5, targetY, null, RelativePosition.After);
								} else {
									edge.AddBend(segment.Rynv - slopedOffset, sourceY, null, RelativePosition.After);
									double nearSourceY = sourceY + slopedOffset;
									edge.AddBend(segment.Rynv, nearSourceY, null, RelativePosition.After);
									double nearTargetY = targetY - slopedOffset;
									edge.AddBend(segment.Rynv, nearTargetY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv + slopedOffset, targetY, null, RelativePosition.After);
								}
							} else {
								if (sourceY - targetY <= 2 * slopedOffset) {
									edge.AddBend(segment.Rynv - (sourceY - targetY) * 0.5, sourceY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv + (sourceY - targetY) * 0.5, targetY, null, RelativePosition.After);
								} else {
									edge.AddBend(segment.Rynv - slopedOffset, sourceY, null, RelativePosition.After);
									double nearSourceY = sourceY - slopedOffset;
									edge.AddBend(segment.Rynv, nearSourceY, null, RelativePosition.After);
									double nearTargetY = targetY + slopedOffset;
									edge.AddBend(segment.Rynv, nearTargetY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv + slopedOffset, targetY, null, RelativePosition.After);
								}
							}
						} else {
							// With second as source, the x steps mirror the branch above and the
							// TynQ test is inverted.
							HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
							double slopedOffset = coordinateHelper.GetSmallestMultipleGreaterOrEqual(GetSlopedOffset(edgeContext));
							if (G7QE.g7QY != segment.TynQ()) {
								if (targetY - sourceY <= 2 * slopedOffset) {
									edge.AddBend(segment.Rynv + (targetY - sourceY) * 0.5, sourceY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv - (targetY - sourceY) * 0.5, targetY, null, RelativePosition.After);
								} else {
									edge.AddBend(segment.Rynv + slopedOffset, sourceY, null, RelativePosition.After);
									double nearSourceY = sourceY + slopedOffset;
									edge.AddBend(segment.Rynv, nearSourceY, null, RelativePosition.After);
									double nearTargetY = targetY - slopedOffset;
									edge.AddBend(segment.Rynv, nearTargetY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv - slopedOffset, targetY, null, RelativePosition.After);
								}
							} else {
								if (sourceY - targetY <= 2 * slopedOffset) {
									edge.AddBend(segment.Rynv + (sourceY - targetY) * 0.5, sourceY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv - (sourceY - targetY) * 0.5, targetY, null, RelativePosition.After);
								} else {
									edge.AddBend(segment.Rynv + slopedOffset, sourceY, null, RelativePosition.After);
									double nearSourceY = sourceY - slopedOffset;
									edge.AddBend(segment.Rynv, nearSourceY, null, RelativePosition.After);
									double nearTargetY = targetY + slopedOffset;
									edge.AddBend(segment.Rynv, nearTargetY, null, RelativePosition.After);
									edge.AddBend(segment.Rynv - slopedOffset, targetY, null, RelativePosition.After);
								}
							}
						}
					}
				}
			}
			// On an active grid the range is snapped outward, and its width is made an even
			// multiple of the spacing. For example, spacing 10, minX 183 → 180 and maxX 227 → 230
			// give width 50, which is not a multiple of 20, so minX becomes 170.
			if (this.coordinateHelper.IsActive()) {
				double gridSpacing = this.coordinateHelper.GetUnifiedDistance();
				minX = this.coordinateHelper.GetLargestMultipleLessOrEqual(minX);
				maxX = this.coordinateHelper.GetSmallestMultipleGreaterOrEqual(maxX);
				if ((maxX - minX) % (2 * gridSpacing) != 0.0) {
					minX -= gridSpacing;
				}
			}
			// minX stays above maxX when no edge updated the x range. The rectangle then starts at
			// x 0 with the descriptor-derived width.
			if (minX > maxX)
				return new RectD(0, minY, width, (maxY - minY));
			return new RectD(minX, minY, Math.Max(width, (maxX - minX)), (maxY - minY));
		}
		private bool HasLabels(Edge edge, LayoutGraph graph) {
			if (this.labelHelper == null) {
				return false;
			}
			EQJ[] labels = this.labelHelper.Y7LZ(graph, edge);
			return labels != null && labels.Length != 0;
		}
		/// <summary>
		/// Falls back to defaultThickness when there is no layout context or no context for the
		/// edge.
		/// </summary>
		private double GetThickness(Edge edge, HierarchicalLayoutContext layoutContext) {
			if (layoutContext == null || layoutContext.GetEdgeContext(edge) == null) {
				return defaultThickness;
			}
			return layoutContext.GetEdgeContext(edge).Thickness;
		}
		/// <summary>
		/// Orthogonal is assumed when no descriptor exists. The back-loop test comes first, so an
		/// edge that is both a back loop and a same-layer edge uses BackLoopRoutingStyle.
		/// </summary>
		private bool IsOrthogonal(HierarchicalLayoutContext layoutContext, Edge edge) {
			if (layoutContext == null || layoutContext.GetEdgeContext(edge) == null || layoutContext.GetEdgeContext(edge).EdgeDescriptor == null) {
				return true;
			}
			RoutingStyleDescriptor routingStyleDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor;
			if (IsBackLoopEdge(edge, layoutContext)) {
				return routingStyleDescriptor.BackLoopRoutingStyle == RoutingStyle.Orthogonal;
			}
			if (IsSameLayerEdge(edge, layoutContext)) {
				return routingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Orthogonal;
			}
			return routingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Orthogonal;
		}
		/// <summary>
		/// Without an associated edge, the answer compares the edge's own end layers. With one, the
		/// associated edge's layers decide, and a group proxy at any of the four end nodes makes
		/// the answer false.
		/// </summary>
		private static bool IsSameLayerEdge(Edge edge, HierarchicalLayoutContext layoutContext) {
			Edge associatedEdge = layoutContext.GetEdgeContext(edge).AssociatedEdge;
			HierarchicalLayoutNodeContext sourceContext = layoutContext.GetNodeContext(edge.Source);
			HierarchicalLayoutNodeContext targetContext = layoutContext.GetNodeContext(edge.Target);
			if (associatedEdge == null) {
				return sourceContext.Layer == targetContext.Layer;
			}
			HierarchicalLayoutNodeContext associatedSourceContext = layoutContext.GetNodeContext(associatedEdge.Source);
			HierarchicalLayoutNodeContext associatedTargetContext = layoutContext.GetNodeContext(associatedEdge.Target);
			return !IsGroupProxy(sourceContext) && !IsGroupProxy(targetContext) && !IsGroupProxy(associatedSourceContext) && !IsGroupProxy(associatedTargetContext) && associatedSourceContext.Layer == associatedTargetContext.Layer;
		}
		private static bool IsGroupProxy(HierarchicalLayoutNodeContext nodeContext) {
			return nodeContext != null && nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup;
		}
		/// <summary>
		/// True when either end is a source or target back-loop proxy, or when any own or
		/// associated end is a group proxy. Without an associated edge its contexts are null, which
		/// IsGroupProxy treats as no proxy.
		/// </summary>
		private static bool IsBackLoopEdge(Edge edge, HierarchicalLayoutContext layoutContext) {
			HierarchicalLayoutNodeContext sourceContext = layoutContext.GetNodeContext(edge.Source);
			HierarchicalLayoutNodeContext targetContext = layoutContext.GetNodeContext(edge.Target);
			Edge associatedEdge = layoutContext.GetEdgeContext(edge).AssociatedEdge;
			HierarchicalLayoutNodeContext associatedSourceContext = (associatedEdge == null) ? null : layoutContext.GetNodeContext(associatedEdge.Source);
			HierarchicalLayoutNodeContext associatedTargetContext = (associatedEdge == null) ? null : layoutContext.GetNodeContext(associatedEdge.Target);
			return sourceContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy || sourceContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy ||
				   targetContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy || targetContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy ||
				   IsGroupProxy(sourceContext) || IsGroupProxy(targetContext) || IsGroupProxy(associatedSourceContext) ||
				   IsGroupProxy(associatedTargetContext);
		}
		/// <summary>
		/// In each non-label layer, turns a same-layer edge into a DirectSameLayerEdge when its
		/// left end lies between the last anchor and the current node. Its ports must also allow
		/// the current node's left side and the opposite node's right side. Such edges get free
		/// left and right candidates, and each keeps its concreteness from the old candidate.
		/// </summary>
		public void c7bx(HierarchicalLayoutContext layoutContext) {
			IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
			ItemFactory itemFactory = layoutContext.ItemFactory;
			for (int i = 0; i < layers.Count; i++) {
				HierarchicalLayoutLayer layer = layers[i];
				if (layer.Type != HierarchicalLayoutLayerType.Label) {
					int position = 0;

					YList<Node> nodes = layer.Nodes;
					int lastAnchorPosition = -1;

					ListCell<Node> nodeCell = nodes.FirstCell;
					while (nodeCell != null) {
						Node node = nodeCell.Info;

						HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
						HierarchicalLayoutNodeType type = nodeContext.Type;
						bool converted = false;
						if (type == HierarchicalLayoutNodeType.Regular || type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd || type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || type == HierarchicalLayoutNodeType.RecursiveEdgeBend) {
							for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next) {
								Edge edge = edgeCell.Info;
								HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
								Edge representative = edgeContext.AssociatedEdge ?? edge;
								if (!componentHelper.E7Ht(representative)) {
									Node opposite = edge.Opposite(node);
									HierarchicalLayoutNodeContext oppositeContext = layoutContext.GetNodeContext(opposite);
									// lastAnchorPosition blocks jumps over anchors. With regular
									// A, dummy B and regular C at positions 0 to 2, edge A–C
									// becomes direct. If B were regular, the anchor at C would be
									// 1 and A at 0 would fail the test.
									if (oppositeContext.Position < position && lastAnchorPosition <= oppositeContext.Position) {
										bool isSource = edge.Source == node;
										LayoutPortCandidate ownCandidate;
										LayoutPortCandidate oppositeCandidate;
										if (isSource) {
											ownCandidate = edgeContext.SelectedSourcePortCandidate;
											oppositeCandidate = edgeContext.SelectedTargetPortCandidate;
										} else {
											ownCandidate = edgeContext.SelectedTargetPortCandidate;
											oppositeCandidate = edgeContext.SelectedSourcePortCandidate;
										}
										if (ownCandidate == null || ownCandidate.IsOnAllSides || ownCandidate.IsOnLeftSide) {
											if (oppositeCandidate == null || oppositeCandidate.IsOnAllSides || oppositeCandidate.IsOnRightSide) {
												edgeContext.Type = HierarchicalLayoutEdgeType.DirectSameLayerEdge;
												if (isSource) {
													itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Left, ownCandidate != null && ownCandidate.IsConcrete, edge, true));
													itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Right, oppositeCandidate != null && oppositeCandidate.IsConcrete, edge, false));
												} else {
													itemFactory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Left, ownCandidate != null && ownCandidate.IsConcrete, edge, false));
													itemFactory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Right, oppositeCandidate != null && oppositeCandidate.IsConcrete, edge, true));
												}
												converted = true;
											}
										}
									}
								}
							}
						}
						// A node becomes the anchor if it is Regular or just received a direct
						// edge.
						if (type == HierarchicalLayoutNodeType.Regular | converted) {
							lastAnchorPosition = position;
						}
						nodeCell = nodeCell.Next;
						position++;
					}
				}
			}
		}
		/// <summary>
		/// Builds final bends for routed edges of this pass from the router's segment data. Direct
		/// edges get no new bends.
		/// </summary>
		public void k7b8(LayoutGraph graph, SelfLoopSegmentPlacer router, HierarchicalLayoutLayer layer, bool upper, double offset) {
			for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next) {
				Node node = cell.Info;
				HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
				if (nodeContext.SameLayerEdgeCount > 0) {
					for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next) {
						Edge edge = edgeCell.Info;
						// Each edge is handled once, from its source node, and only when its upper
						// flag matches the pass.
						if (edge.Source == node && upper == i7bP(context, edge)) {
							// Every path below removes the edge again, so the graph holds the same
							// edges after the call.
							graph.Reinsert(edge);
							HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
							if (edgeContext.Type == HierarchicalLayoutEdgeType.DirectSameLayerEdge) {
								graph.Remove(edge);
							} else {
								LayoutPortCandidate selectedSourcePortCandidate = edgeContext.SelectedSourcePortCandidate;
								bool sourceAtSide = selectedSourcePortCandidate != null && (selectedSourcePortCandidate.IsOnRightSide || selectedSourcePortCandidate.IsOnLeftSide);
								LayoutPortCandidate selectedTargetPortCandidate = edgeContext.SelectedTargetPortCandidate;
								bool targetAtSide = selectedTargetPortCandidate != null && (selectedTargetPortCandidate.IsOnRightSide || selectedTargetPortCandidate.IsOnLeftSide);
								if (this.IsOrthogonal(context, edge)) {
									// Orthogonal edges run along the y from router.C7ie. A right
									// or left target port moves the last bend to the source x at
									// that y and then drops at the old last x to the port y plus
									// offset.
									double sourceX;
									if (sourceAtSide) {
										sourceX = edge.Bends.First.Location.X;
										edge.Bends.First.Y = edge.SourcePortLocation.Y + offset;
									} else {
										sourceX = edge.SourcePortLocation.X;
									}
									if (targetAtSide) {
										double lastX = edge.Bends.Last.Location.X;
										edge.Bends.Last.Location = new PointD(sourceX, router.C7ie(edge));
										double channelY = router.C7ie(edge);
										edge.AddBend(lastX, channelY, null, RelativePosition.After);
										double targetY = edge.TargetPortLocation.Y + offset;
										edge.AddBend(lastX, targetY, null, RelativePosition.After);
									} else {
										double targetX = edge.TargetPortLocation.X;
										double channelY = router.C7ie(edge);
										edge.AddBend(sourceX, channelY, null, RelativePosition.After);
										double secondChannelY = router.C7ie(edge);
										edge.AddBend(targetX, secondChannelY, null, RelativePosition.After);
									}
								} else {
									double sourceX = sourceAtSide ? edge.Bends.First.X : edge.SourcePortLocation.X;
									double targetX = targetAtSide ? edge.Bends.Last.X : edge.TargetPortLocation.X;
									double slopedOffset = GetSlopedOffset(context.GetEdgeContext(edge));
									SelfLoopSegmentPlacer.SegmentData segment = router.GetSegmentData(edge);
									bool downward = segment.TynQ() == G7QE.M7Q3;
									// Converts the segment's x extents into end heights around
									// Rynv, below it for M7Q3 and above otherwise. For example,
									// downward with Rynv 100, mynZ 40 and Jynw 30 gives startY 90.
									double startY = downward ? (segment.Rynv - (segment.mynZ - segment.Jynw)) : (segment.Rynv + (segment.mynZ - segment.Jynw));
									double endY = downward ? (segment.Rynv - (segment.fynJ - segment.Cyns)) : (segment.Rynv + (segment.fynJ - segment.Cyns));
									edge.ClearBends();
									bool leftToRight = sourceX < targetX;
									double sourceSideY = leftToRight ? startY : endY;
									double targetSideY = leftToRight ? endY : startY;
									if (sourceAtSide) {
										double portY = edge.SourcePortLocation.Y + offset;
										bool sourceOnRight = selectedSourcePortCandidate.IsOnRightSide;
										// A side port further than slopedOffset from the run gets
										// a horizontal step, a 45° diagonal and a vertical leg. A
										// closer one gets a single diagonal of size gap, plus a
										// vertical bend only when the direction and port side
										// disagree.
										double gap = Math.Abs(portY - sourceSideY);
										if (gap > slopedOffset) {
											edge.AddBend(sourceOnRight ? (sourceX - slopedOffset) : (sourceX + slopedOffset), portY, null, RelativePosition.After);
											double bendY = downward ? (portY + slopedOffset) : (portY - slopedOffset);
											edge.AddBend(sourceX, bendY, null, RelativePosition.After);
											edge.AddBend(sourceX, sourceSideY, null, RelativePosition.After);
										} else {
											edge.AddBend(sourceOnRight ? (sourceX - gap) : (sourceX + gap), portY, null, RelativePosition.After);
											if (leftToRight != sourceOnRight) {
												edge.AddBend(sourceX, sourceSideY, null, RelativePosition.After);
											}
										}
									} else {
										edge.AddBend(sourceX, sourceSideY, null, RelativePosition.After);
									}
									// The horizontal run at y Rynv, its ends taken from mynZ and
									// Cyns in travel order.
									edge.AddBend(leftToRight ? segment.mynZ : segment.Cyns, segment.Rynv, null, RelativePosition.After);
									edge.AddBend(leftToRight ? segment.Cyns : segment.mynZ, segment.Rynv, null, RelativePosition.After);
									if (targetAtSide) {
										double portY = edge.TargetPortLocation.Y + offset;
										bool targetOnLeft = selectedTargetPortCandidate.IsOnLeftSide;
										double gap = Math.Abs(portY - targetSideY);
										if (gap > slopedOffset) {
											edge.AddBend(targetX, targetSideY, null, RelativePosition.After);
											double bendY = downward ? (portY + slopedOffset) : (portY - slopedOffset);
											edge.AddBend(targetX, bendY, null, RelativePosition.After);
											edge.AddBend(targetOnLeft ? (targetX + slopedOffset) : (targetX - slopedOffset), portY, null, RelativePosition.After);
										} else {
											if (leftToRight != targetOnLeft) {
												edge.AddBend(targetX, targetSideY, null, RelativePosition.After);
											}
											edge.AddBend(targetOnLeft ? (targetX + gap) : (targetX - gap), portY, null, RelativePosition.After);
										}
									} else {
										edge.AddBend(targetX, targetSideY, null, RelativePosition.After);
									}
								}
								graph.Remove(edge);
							}
						}
					}
				}
			}
		}
		public bool i7bP(HierarchicalLayoutContext layoutContext, Edge edge) {
			return layoutContext.GetEdgeContext(edge).UpperSameLayerEdge;
		}
		/// <summary>
		/// Returns the shared list itself, not a copy, so changes made by callers affect what G7b2
		/// reinserts.
		/// </summary>
		public YList<Edge> E7br() {
			return this.sameLayerEdges;
		}
		public double Q7bG() {
			return this.minimumEdgeDistance;
		}
		/// <summary>
		/// Stores the value as given, with no range check; r7b3 uses it for edges without a
		/// descriptor.
		/// </summary>
		public void W7bQ(double distance) {
			this.minimumEdgeDistance = distance;
		}
		/// <summary>
		/// The leg length of a 45° diagonal whose length equals the edge connection offset. For
		/// example, an offset of 10 gives about 7.07.
		/// </summary>
		private static double GetSlopedOffset(HierarchicalLayoutEdgeContext edgeContext) {
			return HierarchicalLayoutCore.GetEdgeConnectionOffset(edgeContext) / SquareRootOfTwo;
		}
		private static readonly double SquareRootOfTwo = Math.Sqrt(2d);
	}
}

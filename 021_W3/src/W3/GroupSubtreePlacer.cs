/*
 * Computes bounds for group nodes laid out inside a tree, and supplies subtree placement
 * strategies. GroupSubtreePlacer wraps another placer: PlaceSubtree lets the wrapped placer lay
 * out the subtree first. It then measures the group's ranked nodes, their labels, edge bends and
 * child subtree shapes in coordinates relative to the local root's shape. The result is padded by
 * insets, a minimum size and margins, and written to the group node. Positions are found by
 * walking in-edges up to the local root and summing shape offsets. ArrangementFactory maps
 * SubtreePlacement values to strategy objects.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
	//Delegating subtree placer for group nodes
	internal sealed class GroupSubtreePlacer : ISubtreePlacer
	{
		/// <summary>
		/// Placer that does the actual subtree layout; every ISubtreePlacer call except
		/// PlaceSubtree's bounds work is forwarded to it unchanged.
		/// </summary>
		readonly ISubtreePlacer delegatePlacer;
		readonly InsetsD insets;
		readonly Node groupNode;
		/// <summary>
		/// Nodes whose area the group must cover; CollectContentNodes appends edge targets to this
		/// list, so it grows as bounds are computed.
		/// </summary>
		readonly YList<Node> rankedNodes;
		readonly IMapper<Node, TreeLayout.SubtreeShape> rootShapes;
		/// <summary>
		/// Written in PlaceSubtree with the group node as key, and read for detached nodes to find
		/// the root their offset is measured from.
		/// </summary>
		readonly IMapper<Node, Node> treeChildLayerRoots;
		readonly IMapper<Node, bool> isRootProvider;
		readonly cVb edgeHandler;
		/// <summary>
		/// Edge targets listed here are never pulled into the content set by CollectContentNodes.
		/// </summary>
		readonly HashSet<Node> excludedTargetEdgeNodes;
		/// <summary>
		/// First placer in a chain of nested GroupSubtreePlacers that is not itself a
		/// GroupSubtreePlacer.
		/// </summary>
		readonly ISubtreePlacer corePlacer;
		bool portAlignmentEnabled;
		bool layerPlacingRespected;

		public GroupSubtreePlacer(ISubtreePlacer delegatingSubtreePlacer,Node groupNode,YList<Node> rankedNodes,IMapper<Node, TreeLayout.SubtreeShape> rootShapes,IMapper<Node, Node> treeChildLayerRoots,IMapper<Node, bool> isRootProvider,InsetsD? insets,bool isPortAlignmentEnabled,bool isLayerPlacingRespected,cVb edgeHandler,HashSet<Node> excludedTargetEdgeNodes)
		{
			delegatePlacer = delegatingSubtreePlacer;
			this.groupNode = groupNode;
			this.rootShapes = rootShapes;
			this.rankedNodes = rankedNodes;
			this.treeChildLayerRoots = treeChildLayerRoots;
			this.isRootProvider = isRootProvider;
			this.edgeHandler = edgeHandler;
			this.excludedTargetEdgeNodes = excludedTargetEdgeNodes;

			// A wrapped GroupSubtreePlacer already stores its own unwrapped core, so taking that
			// core keeps the lookup to one step however deep the nesting is.
			if (delegatingSubtreePlacer is GroupSubtreePlacer)
			{
				corePlacer = ((GroupSubtreePlacer)delegatingSubtreePlacer).GetCorePlacer();
			} else {
				corePlacer = delegatingSubtreePlacer;
			}

			// A null insets argument means no padding; the bounds then fit the content exactly
			// before the minimum size and margins are applied.
			if (insets == null)
			{
				this.insets = new InsetsD(0, 0, 0, 0);
			} else {
				this.insets = (InsetsD)insets;
			}
			SetPortAlignmentEnabled(isPortAlignmentEnabled);
			SetLayerPlacingRespected(isLayerPlacingRespected);
		}

		public ISubtreePlacer GetCorePlacer()
		{
			return corePlacer;
		}

		public void DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap)
		{
			delegatePlacer.DetermineChildConnectors(localRoot, connectorMap);
		}

		/// <summary>
		/// The delegate must place the subtree first, because the bounds read node layouts and
		/// shape origins that only exist after that placement.
		/// </summary>
		public TreeLayout.SubtreeShape PlaceSubtree(IMapper<Node,TreeLayout.SubtreeShape> nodeShapeProvider,IMapper<Node,TreeLayout.SubtreeShape> subtreeShapeProvider,LayoutGraph graph,Node localRoot,ParentConnectorDirection parentConnectorDirection) {
			TreeLayout.SubtreeShape shape = delegatePlacer.PlaceSubtree(nodeShapeProvider,subtreeShapeProvider,graph,localRoot,parentConnectorDirection);
			RectD bounds = CalculateGroupBounds(graph,localRoot,shape);
			shape.AddBoundsToShape(bounds);
			treeChildLayerRoots[groupNode] = localRoot;
			groupNode.Layout.SetSize(bounds.Width,bounds.Height);
			// The group node's location is stored relative to the shape origin. For example,
			// bounds.X = 50 with shape.OriginX = 20 gives X = 30.
			double offsetY = bounds.Y-shape.OriginY;
			groupNode.Layout.SetLocation(bounds.X-shape.OriginX,offsetY);
			return shape;
		}

		/// <summary>
		/// Grows a min/max box over every contributing item, all converted to coordinates relative
		/// to the local root's shape. With includeChildSubtrees, whole child subtree shapes are
		/// merged, shifted by the difference between each child's absolute and stored position.
		/// </summary>
		RectD CalculateContentBounds(LayoutGraph graph,Node localRoot,TreeLayout.SubtreeShape shape,bool includeChildSubtrees) {
			IMapper<Node, EQJ[]> nodeLabels = graph.Context.GetItemData<EQJ[]>(W3.LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
			IMapper<Edge, EQJ[]> edgeLabels = graph.Context.GetItemData<EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			double minX = double.MaxValue;
			double maxX = double.MinValue;
			double minY = double.MaxValue;
			double maxY = double.MinValue;
			ISet<Node> contentNodes;
			if (includeChildSubtrees) {
				foreach (Node child in localRoot.Successors) {
					PointD childPosition = GetAbsolutePosition(child,localRoot,graph,shape,rootShapes);
					double shiftX = childPosition.X-child.Layout.X;
					double shiftY = childPosition.Y-child.Layout.Y;
					TreeLayout.SubtreeShape childShape = GetShape(child,rootShapes);
					minX = Math.Min(minX,childShape.MinX+shiftX);
					maxX = Math.Max(maxX,childShape.MaxX+shiftX);
					minY = Math.Min(minY,childShape.MinY+shiftY);
					maxY = Math.Max(maxY,childShape.MaxY+shiftY);
				}
			}
			// Must run before the loop below, because it can append nodes to rankedNodes that the
			// loop then also measures.
			contentNodes = CollectContentNodes();
			foreach (Node node in rankedNodes) {
				// The group node itself is skipped; its bounds are the result of this method.
				if (node!=groupNode) {
					bool isDetached = node.Graph==null;
					PointD position;
					// A node with no graph has no in-edge path to walk. Its TopLeft is taken as an
					// offset from the layer root recorded for it, and its margins are ignored.
					if (isDetached) {
						Node layerRoot = treeChildLayerRoots[node];
						PointD rootPosition = GetAbsolutePosition(layerRoot,localRoot,graph,shape,rootShapes);
						PointD offset = node.Layout.TopLeft;
						position = rootPosition+offset;
					} else {
						position = GetAbsolutePosition(node,localRoot,graph,shape,rootShapes);
					}
					// Nodes the handler claims via xVZ are measured by its uVV call below; every
					// other node is measured here and then skips that block.
					if (edgeHandler==null || !edgeHandler.xVZ(node)) {
						InsetsD nodeInsets = isDetached?InsetsD.Empty:NodeMarginSupport.GetMargins(graph,node);
						minX = Math.Min(minX,position.X-nodeInsets.Left);
						maxX = Math.Max(maxX,position.X+node.Layout.Width+nodeInsets.Right);
						minY = Math.Min(minY,position.Y-nodeInsets.Top);
						maxY = Math.Max(maxY,position.Y+node.Layout.Height+nodeInsets.Bottom);
						double offsetX;
						double offsetY;
						bool considerEdgeLabels;
						// Node label bounds are offsets from the node's center. For example, a
						// 40×20 node at (100, 50) has its center at (120, 60), so a label at X =
						// -10 starts at X = 110.
						if (IsPortAlignmentEnabled() && nodeLabels!=null) {
							EQJ[] labels = nodeLabels[node];
							if (labels!=null) {
								for (int index = 0;index<labels.Length;index++) {
									EQJ label = labels[index];
									if (label.DQa.Width>0 && label.DQa.Height>0) {
										RectD labelBounds = label.DQa.Bounds;
										NodeLayout nodeLayout = node.Layout;
										double centerX = position.X+nodeLayout.Width*0.5d;
										double centerY = position.Y+nodeLayout.Height*0.5;
										minX = Math.Min(minX,labelBounds.X+centerX);
										maxX = Math.Max(maxX,labelBounds.X+centerX+labelBounds.Width);
										minY = Math.Min(minY,labelBounds.Y+centerY);
										maxY = Math.Max(maxY,labelBounds.Y+centerY+labelBounds.Height);
									}
								}
							}
						}
						// Shift from stored to absolute coordinates, used to move this node's bend
						// points.
						offsetX = position.X-node.Layout.X;
						offsetY = position.Y-node.Layout.Y;
						considerEdgeLabels = IsLayerPlacingRespected() && edgeLabels!=null;
						foreach (Edge edge in node.OutEdges) {
							Node target = edge.Target;
							// Only edges that stay inside the content set add bends or labels.
							if (contentNodes.Contains(target)) {
								EQJ[] labelsOfEdge;
								// Bends are only added when child subtree shapes were not merged
								// above.
								if (!includeChildSubtrees) {
									foreach (Bend bend in edge.Bends) {
										minX = Math.Min(minX,bend.X+offsetX);
										maxX = Math.Max(maxX,bend.X+offsetX);
										minY = Math.Min(minY,bend.Y+offsetY);
										maxY = Math.Max(maxY,bend.Y+offsetY);
									}
								}
								labelsOfEdge = considerEdgeLabels?edgeLabels[edge]:null;
								if (labelsOfEdge!=null) {
									for (int labelIndex = 0;labelIndex<labelsOfEdge.Length;labelIndex++) {
										EQJ edgeLabel = labelsOfEdge[labelIndex];
										if (edgeLabel.DQa.Width>0 && edgeLabel.DQa.Height>0) {
											RectD edgeLabelBounds = edgeLabel.DQa.Bounds;
											// Edge label bounds are offsets from the target's
											// absolute position, plus the handler's oVh offset
											// when a handler exists.
											PointD targetPosition = GetAbsolutePosition(target,localRoot,graph,shape,rootShapes);
											PointD targetOffset = edgeHandler==null?PointD.Origin:edgeHandler.oVh(target);
											double baseX = targetPosition.X+targetOffset.X;
											double baseY = targetPosition.Y+targetOffset.Y;
											minX = Math.Min(minX,edgeLabelBounds.X+baseX);
											maxX = Math.Max(maxX,edgeLabelBounds.X+baseX+edgeLabelBounds.Width);
											minY = Math.Min(minY,edgeLabelBounds.Y+baseY);
											maxY = Math.Max(maxY,edgeLabelBounds.Y+baseY+edgeLabelBounds.Height);
										}
									}
								}
							}
						}
						continue;
					}
					{
						RectD handledBounds = edgeHandler.uVV(graph,node,localRoot,shape,IsPortAlignmentEnabled(),IsLayerPlacingRespected(),contentNodes,rootShapes);
						minX = Math.Min(minX,handledBounds.X);
						maxX = Math.Max(maxX,handledBounds.X+handledBounds.Width);
						minY = Math.Min(minY,handledBounds.Y);
						maxY = Math.Max(maxY,handledBounds.Y+handledBounds.Height);
					}
				}
			}
			return new RectD(minX,minY,maxX-minX,maxY-minY);
		}

		/// <summary>
		/// Content bounds are padded by this placer's insets first. The minimum group size then
		/// applies to that padded box, and the group node's own margins are added outside it last.
		/// </summary>
		RectD CalculateGroupBounds(LayoutGraph graph,Node localRoot,TreeLayout.SubtreeShape shape) {
			// Whole child subtrees count as content only when isRootProvider marks the local root
			// as a root.
			RectD contentBounds = CalculateContentBounds(graph,localRoot,shape,isRootProvider!=null&&isRootProvider[localRoot]);
			InsetsD groupInsets = NodeMarginSupport.GetMargins(graph,groupNode);
			double x = contentBounds.X-insets.Left;
			double y = contentBounds.Y-insets.Top;
			double width = contentBounds.Width+insets.Left+insets.Right;
			double height = contentBounds.Height+insets.Top+insets.Bottom;
			IMapper<Node,SizeD?> minimumSizes = graph.Context.GetItemData<SizeD?>(zaldaNia.Layout.LayoutKeys.MinimumGroupNodeSizeDataKey);
			if (minimumSizes!=null) {
				SizeD? minimumSize = minimumSizes[groupNode];
				if (minimumSize!=null) {
					double minWidth = minimumSize.Value.Width;
					double minHeight = minimumSize.Value.Height;
					double newX = x;
					double newY = y;
					double newWidth = width;
					double newHeight = height;
					// A too-small side grows equally in both directions, keeping the box centered.
					// For example, width 40 with minimum 100 gives delta 30, so x moves 30 left
					// and the width becomes 100.
					if (newWidth<minWidth) {
						double delta = 0.5*(minWidth-newWidth);
						newX-=delta;
						newWidth = minWidth;
					}
					if (newHeight<minHeight) {
						double delta = 0.5*(minHeight-newHeight);
						newY-=delta;
						newHeight = minHeight;
					}
					if (newWidth!=width || newHeight!=height) {
						x = newX;
						y = newY;
						width = newWidth;
						height = newHeight;
					}
				}
			}
			x-=groupInsets.Left;
			y-=groupInsets.Top;
			width+=groupInsets.Left+groupInsets.Right;
			height+=groupInsets.Top+groupInsets.Bottom;
			return new RectD(x,y,width,height);
		}

		internal PointD GetAbsolutePosition(Node node,Node localRoot,LayoutGraph graph,TreeLayout.SubtreeShape shape,IMapper<Node,TreeLayout.SubtreeShape> shapes) {
			return CalculateAbsolutePosition(node,localRoot,graph,shape,shapes,edgeHandler);
		}

		static Edge GetInEdge(Node node,cVb handler) {
			if (handler!=null) {
				return handler.XVs(node);
			} else {
				return node.FirstInEdge;
			}
		}

		/// <summary>
		/// Starting at the node's parent, it follows in-edges up to localRoot and sums shape
		/// offsets. Every node on that path must have an in-edge. The shape directly under
		/// localRoot adds OriginX - y5Rw and OriginY - C5RJ, and deeper shapes add y5Rw and C5RJ.
		/// The total is added to the node's stored layout position.
		/// </summary>
		internal static PointD CalculateAbsolutePosition(Node node,Node localRoot,LayoutGraph graph,TreeLayout.SubtreeShape shape,IMapper<Node,TreeLayout.SubtreeShape> shapes,cVb handler) {
			PointD position;
			// The local root itself sits at its shape's origin.
			if (node==localRoot) {
				position = new PointD(shape.OriginX,shape.OriginY);
			} else {
				double offsetX = 0;
				double offsetY = 0;
				// With a handler, XVs chooses the in-edge; otherwise the first in-edge is used.
				Node current = GetInEdge(node,handler).Source;
				while (current!=localRoot) {
					Node parent = GetInEdge(current,handler).Source;
					TreeLayout.SubtreeShape currentShape = GetShape(current,shapes);
					if (parent==localRoot) {
						offsetX+=currentShape.OriginX-currentShape.y5Rw;
						offsetY+=currentShape.OriginY-currentShape.C5RJ;
					} else {
						offsetX+=currentShape.y5Rw;
						offsetY+=currentShape.C5RJ;
					}
					current = parent;
				}
				NodeLayout layout = node.Layout;
				position = new PointD(layout.X+offsetX,layout.Y+offsetY);
			}
			return position;
		}

		static TreeLayout.SubtreeShape GetShape(Node node,IMapper<Node,TreeLayout.SubtreeShape> shapes) {
			return shapes[node];
		}

		/// <summary>
		/// Starts from the ranked nodes and adds direct out-edge targets that are not excluded. The
		/// loop runs over a snapshot array, so targets added here are not expanded further. Each
		/// added target is also appended to rankedNodes. Nothing is added when tRP is 0.
		/// </summary>
		HashSet<Node> CollectContentNodes() {
			HashSet<Node> result = new HashSet<Node>(rankedNodes);
			if (rankedNodes.tRP!=0) {
				foreach (Node node in rankedNodes.ToArray()) {
					foreach (Edge edge in node.OutEdges) {
						Node target = edge.Target;
						if (IsIncluded(target) && !result.Contains(target)) {
							rankedNodes.Add(target);
							result.Add(target);
						}
					}
				}
			}
			return result;
		}

		bool IsIncluded(Node node) {
			return !excludedTargetEdgeNodes.Contains(node);
		}

		public ISubtreePlacerProcessor CreateProcessor(TreeLayout treeLayout,LayoutGraph graph,Node currentRoot) {
			return delegatePlacer.CreateProcessor(treeLayout,graph,currentRoot);
		}

		public bool IsPortAlignmentEnabled() {
			return portAlignmentEnabled;
		}

		public void SetPortAlignmentEnabled(bool enabled) {
			portAlignmentEnabled = enabled;
		}

		public bool IsLayerPlacingRespected() {
			return layerPlacingRespected;
		}

		public void SetLayerPlacingRespected(bool respected) {
			layerPlacingRespected = respected;
		}
	}
	/// <summary>
	/// The private constructor leaves only the static members for use.
	/// </summary>
	internal sealed class ArrangementFactory {
		ArrangementFactory() {
		}

		internal static bool IsApplicable(Node node,SubtreePlacement arrangement) {
			if (arrangement==SubtreePlacement.VerticalLeafs) {
				// VerticalLeafs applies only when the leaf count from qqn equals the node's
				// out-degree.
				return qqn.LeafNodesCount(node)==node.OutDegree;
			} else {
				// Every other arrangement applies when its numeric value lies in the range 0 to 6.
				return (int)arrangement>=0 && !((int)arrangement>6);
			}
		}

		internal static SubtreePlacerStrategy Create(SubtreePlacement arrangement) {
			if (arrangement==SubtreePlacement.Horizontal) {
				return new HorizontalArrangement();
			}
			if (arrangement==SubtreePlacement.Vertical) {
				return new G49();
			}
			if (arrangement==SubtreePlacement.VerticalLeafs) {
				return new Q4a();
			}
			if (arrangement==SubtreePlacement.Stacked) {
				return new JZB();
			}
			if (arrangement==SubtreePlacement.Assistant) {
				return new AssistantPlacerStrategy();
			}
			if (arrangement==SubtreePlacement.Chain) {
				return new ChainPlacingLogic();
			}
			if (arrangement==SubtreePlacement.Custom) {
				return new Ttr();
			}
			// Any value without a mapped strategy is rejected.
			throw new ArgumentException();
		}
	}
	internal class HorizontalArrangement : SubtreePlacerStrategy
	{
		/// <summary>
		/// Tries each total height from rootHeight + 1 up to the model's maximum. For each height,
		/// the children share the height left below the root. For example, rootHeight 2 and height
		/// 5 give each child 3. A candidate is recorded through nNo0 only if its summed widths and
		/// resulting height stay under the model's limits and fit the tried height.
		/// </summary>
		public override void oNof(Node root,ExtentTable widthDomain,ExtentTable heightDomain,ExtentTable[] arrangementDomains,Utc model) {
			EdgeTargetComparer comparer = new EdgeTargetComparer();
			comparer.Model = model;
			// Passes the comparer to G9D as the edge ordering.
			G9D(comparer.Model,root,comparer.Compare);
			SizeD rootSize = comparer.Model.GetMultiINode(root);
			int rootWidth = (int)rootSize.Width;
			int rootHeight = (int)rootSize.Height;
			Node[] children = root.Successors.ToArray();
			ExtentTable[] widthLookups = new ExtentTable[children.Length];
			ExtentTable[] heightLookups = new ExtentTable[children.Length];
			comparer.Model.GetALOnNodes(children,heightLookups,widthLookups);
			for (int height = rootHeight+1;height<comparer.Model.GetMaxHNG();height++) {
				int totalWidth = 0;
				int maxHeight = rootHeight;
				for (int index = 0;index<children.Length;index++) {
					Node child = children[index];
					int childWidth = comparer.Model.LH(child,height-rootHeight,widthLookups[index]);
					totalWidth+=childWidth;
					// Child heights only count while the running width is still under the width
					// limit.
					if (totalWidth<comparer.Model.GetMaxWNG()) {
						maxHeight = Math.Max(heightLookups[index].Get(childWidth)+rootHeight,maxHeight);
					}
				}
				// The row is never narrower than the root itself.
				totalWidth = Math.Max(totalWidth,rootWidth);
				if (totalWidth<comparer.Model.GetMaxWNG() && maxHeight<comparer.Model.GetMaxHNG() && maxHeight<=height) {
					nNo0(maxHeight,totalWidth,heightDomain,widthDomain,arrangementDomains);
				}
			}
		}

		/// <summary>
		/// Applies the recorded choice. The height left after subtracting the first predecessor's
		/// height selects a width, that width selects a height, and the height selects an
		/// arrangement code from lookup o9v.
		/// </summary>
		public override void YNoI(Node node,SizeD size,Utc model) {
			ExtentTable widthLookup = model.Leftwards(node);
			ExtentTable heightLookup = model.GetA(node);
			ExtentTable[] arrangementLookups = model.GetAL(node);
			SizeD ownerSize = model.GetMultiINode(node.FirstPredecessor);
			int availableHeight = (int)(size.Height-ownerSize.Height);
			int width = widthLookup.Get(availableHeight);
			int height = heightLookup.Get(width);
			int arrangement = arrangementLookups[o9v].Get(height);
			// Only arrangement code 3 also writes a distance for each child, taken from the
			// model's subtree mapping at the chosen width.
			if (arrangement==3) {
				IMapper<Node,int> childValues = model.GetSubtreeMapping(width,node);
				foreach (Node child in node.Successors) {
					model.SetDistance(child,childValues[child]);
				}
			}
			model.SetUp(node,(SubtreePlacement)arrangement);
			model.SetAlternativeNodeSize(node,new SizeD(width,height));
		}

		public override SubtreePlacement yNoZ() {
			return SubtreePlacement.Horizontal;
		}
		sealed class EdgeTargetComparer
		{
			internal Utc Model;

			/// <summary>
			/// The arguments are swapped, so the second edge's target height is passed first.
			/// </summary>
			internal int Compare(Edge first,Edge second) {
				Node firstTarget = first.Target;
				Node secondTarget = second.Target;
				return IEnumerableExtensions.Compare(Model.GetNormalizedHeight(secondTarget),Model.GetNormalizedHeight(firstTarget));
			}
		}
	}

	internal class SingleNodeSubtreePlacer : ISubtreePlacer
	{
		[CanBeNull]
		public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
		{
			// No processor is created for a single node.
			return null;
		}

		public virtual void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
		{
		}

		[NotNull]
		public virtual TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection)
		{
			// The result is built only from the local root's own node shape; subtreeShapeProvider
			// and graph are not read.
			TreeLayout.SubtreeShape shape = nodeShapeProvider[localRoot];
			D0e shapeBuilder = new D0e(FramedSubtreePlacerBase.PlacerMatrix.Identity, shape);
			OrthogonalBoundedRoute.TwoShapeRoute transformer = new OrthogonalBoundedRoute.TwoShapeRoute(shapeBuilder, shapeBuilder);
			shapeBuilder.n0n();
			Edge inEdge = localRoot.FirstInEdge;
			// The source port candidate of the first in-edge picks the extra transformer calls
			// below; without an in-edge there is none, and only the final call of each case runs.
			LayoutPortCandidate portCandidate = inEdge != null ? PortCandidateSupport.GetFirstSourceCandidate(inEdge) : null;
			// In each case, the index-0 calls run only when the candidate lies on a side other
			// than the one matching the connector direction. The closing index-1 call always runs.
			switch (parentConnectorDirection)
			{
				case ParentConnectorDirection.Up:
					if (portCandidate != null && !portCandidate.IsOnSide(PortSides.Top))
					{
						if (portCandidate.IsOnSide(PortSides.Right))
						{
							transformer.a9h(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Left))
						{
							transformer.E9F(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Bottom))
						{
							transformer.h96(0, true);
							transformer.a9h(0, true);
						}
					}
					transformer.N90(1);
					break;
				case ParentConnectorDirection.Right:
					if (portCandidate != null && !portCandidate.IsOnSide(PortSides.Right))
					{
						if (portCandidate.IsOnSide(PortSides.Top))
						{
							transformer.s9I(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Left))
						{
							transformer.E9F(0, true);
							transformer.s9I(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Bottom))
						{
							transformer.h96(0, true);
						}
					}
					transformer.N9k(1);
					break;
				case ParentConnectorDirection.Down:
					if (portCandidate != null && !portCandidate.IsOnSide(PortSides.Bottom))
					{
						if (portCandidate.IsOnSide(PortSides.Top))
						{
							transformer.s9I(0, true);
							transformer.E9F(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Left))
						{
							transformer.E9F(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Right))
						{
							transformer.a9h(0, true);
						}
					}
					transformer.l9s(1);
					break;
				case ParentConnectorDirection.Left:
					if (portCandidate != null && !portCandidate.IsOnSide(PortSides.Left))
					{
						if (portCandidate.IsOnSide(PortSides.Top))
						{
							transformer.s9I(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Bottom))
						{
							transformer.E9F(0, true);
						}
						else if (portCandidate.IsOnSide(PortSides.Right))
						{
							transformer.a9h(0, true);
							transformer.s9I(0, true);
						}
					}
					transformer.A9p(1);
					break;
			}
			// n0n is called both before and after the transformer calls, and then w0f; the shape
			// is read through B0F only after these.
			shapeBuilder.n0n();
			shapeBuilder.w0f();
			return shapeBuilder.B0F();
		}
	}
}

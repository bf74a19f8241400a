using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Analysis;

namespace zaldaNia.Layout.Tree
{
	/// <summary>
	/// A simple <see cref="ILayoutAlgorithm"/> implementation that generates a tree map drawing.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This implementation supports two modes:
	/// <list type="bullet">
	/// <item>
	/// In case the underlying input graph is a tree or has no edges at all
	/// each node of the graph will be drawn as a rectangle.
	/// </item>
	/// <item>
	/// Otherwise a node corresponding to the root of the tree will be drawn at its
	/// position from the input graph (possibly overlapping the tree map drawing)
	/// and the actual tree map will be drawn inside this node.
	/// </item>
	/// </list>
	/// </para>
	/// </remarks>
	///
	/// <seealso cref="TreeMapLayout.NodeWeightDataKey"/>
	/// <seealso cref="LayoutKeys.GroupNodePaddingDataKey"/>
	public class TreeMapLayout : ILayoutAlgorithm
    {
		/// <summary>
		/// Creates a tree map layout algorithm instance.
		/// This instance can compute tree maps for directed graphs that are actually trees without back-edges.
		/// </summary>
		public TreeMapLayout()
		{
			minimumNodeSize = new SizeD(10.0d, 10.0d);
			preferredSize = new SizeD(600.0d, 600.0d);
		}

		SizeD minimumNodeSize;
		SizeD preferredSize;

		/// <summary>
		/// Minimum node size.
		/// </summary>
		/// <remarks>
		/// The layout will not generate a node with a width or height smaller than this width and this height,
		/// respectively. If the preferred size is larger than the actually generated drawing, this value will
		/// be used to generate a computational drawing of the graph on which the actual drawing is based. Thus,
		/// the minimum node size will have an impact on the quality of the generated drawing.
		/// The default value is 10.0d, 10.0d.
		/// </remarks>
		/// <exception cref="ArgumentException">Width or height are less than 5.0d.</exception>
		public SizeD MinimumNodeSize 
		{
			get => minimumNodeSize;
			set {
				if (value.Width < 5)
				{
					throw new ArgumentException("Minimum node width must be greater than or equal to 5");
				}
				if (value.Height < 5)
				{
					throw new ArgumentException("Minimum node height must be greater than or equal to 5");
				}
				minimumNodeSize = value;
			}
		}

		/// <summary>
		/// Preferred node size.
		/// </summary>
		/// <remarks>
		/// The layout will try to achieve a drawing using all available space in the dimension specified in this
		/// preferred size. For instance, if both the width and the height are 500.0d, the generated drawing will use the
		/// quadratic space of 500.0d*500.0d. The actual size of the generated drawing will be greater than or equal to the
		/// minimum node size. The default value is <code>SizeD(600.0d, 600.0d)</code>. 
		/// </remarks>
		/// <exception cref="ArgumentException">Width and height are less than or equal to zero.</exception>
		public SizeD PreferredSize 
		{
			get => preferredSize;
			set {
				if (value.Height <= 0 || value.Width <= 0)
				{
					throw new ArgumentException("Preferred size width and height values must be greater than zero.");
				}
				preferredSize = value;
			}
		}

		double aspectRatio = 1.0d;

		/// <summary>
		/// The optimal width/height ratio of the nodes in the treemap.
		/// </summary>
		/// <remarks>
		/// Only values greater than or equal to 1.0 are valid. This value will be
		/// ignored for tiling strategies other than <see cref="Tree.TilingStrategy.Squarified"/>. The default value is 1.
		/// Note, however, that the layout may choose not to follow this value with certain
		/// traversal directions.
		/// </remarks>
		/// <exception cref="ArgumentException">Value is less than 1.</exception>
		public double AspectRatio 
		{
			get => aspectRatio;
			set {
				if (value < 1.0d)
				{
					throw new ArgumentException("Desired 'squarify' aspect ratio must not be smaller than 1");
				}
				aspectRatio = value;
			}
		}

		double spacing = 5;

		/// <summary>
		/// The spacing between adjacent nodes in the treemap.
		/// </summary>
		/// <remarks>
		/// The layout will not leave any space between adjacent nodes if the spacing value is explicitly set to 0.
		/// For positive values the layout will try to leave exactly that horizontal and vertical space between the nodes.
		/// However, like the layout's <see cref="PreferredSize"/> properties, this is only a preferred value and the
		/// actually rendered spacing might deviate from the given value. The default value of this property is 5.
		/// </remarks>
		/// <exception cref="ArgumentException">Value is negative.</exception>
		public double Spacing
		{
			get => spacing;
			set {
				if (value < 0)
				{
					throw new ArgumentException("Spacing must not be negative");
				}
				spacing = value;
			}
		}

		TilingStrategy tilingStrategy = TilingStrategy.Squarified;

		/// <summary>
		/// The tiling strategy to use.
		/// </summary>
		/// <remarks>
		/// The default value is <see cref="Tree.TilingStrategy.Squarified"/>.
		/// </remarks>
		public TilingStrategy TilingStrategy
		{
			get => tilingStrategy;
			set => tilingStrategy = value;
		}

		/// <inheritdoc />
		public virtual void ApplyLayout([NotNull] LayoutGraph graph)
		{
			if (graph.Nodes.Count == 0)
			{
				return;
			}

			bool isTree = W3.TreeAlgorithms.IsTree(graph, true);
			// A non-tree graph is turned into a tree: its edges are hidden, and temporary edges
			// from groups to their children and from an artificial root to each top-level node are
			// added. Cleanup undoes every one of these steps.
			Node root = AddSuperRootIfNecessary(graph, !isTree);

			InitializeNodeWeights(graph);
			groupInsetsMapper = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);

			YList<Node> nodes = GraphTopologyUtils.GetPreorderNodeSequence(root);
			subtreeWeightMapper = graph.CreateNodeDataMap<double>();
			// The preorder sequence has to be walked in reverse to get subtree weights bottom-up;
			// summing in preorder reads children before they have been written.
			CalculateSubtreeWeights(nodes);
			locationMapper = Mappers.CreateMapper<Node, PointD>();
			IComparer<Node> comparator;
			Comparison<Node> comp = graph.Context.GetData(ChildNodeComparisonDataKey);
			if (comp == null)
			{
				comparator = new SubtreeWeightComparer();
			}
			else
			{
				comparator = Comparer<Node>.Create(comp);
			}
			childNodeComparator = comparator;

			// The default comparer reads subtree weights through a field, so it has to receive the
			// map before any sorting happens. The map is detached again during cleanup.
			SubtreeWeightComparer comp2 = childNodeComparator as SubtreeWeightComparer;
			if (comp2 != null)
			{
				comp2._subtreeWeightMapper = subtreeWeightMapper;
			}

			DoLayoutInternal(graph, root, isTree);
			SizeD preferredSize = PreferredSize;
			double spacing = HaloRequired(graph, Spacing);
			double width = preferredSize.Width;
			double height = preferredSize.Height;
			LayoutAbortController lac = graph.Context.LayoutAbortController;
			try
			{
				// Repeats the layout with a larger root until no step had to shrink a spacing, an
				// inset or a node below its minimum, and the mean size penalty is at most 1. The
				// factor is the mean penalty but at least 1.1, so the size always grows; a preferred
				// size of 600 with a mean penalty of 1.05 becomes 660. Cancellation is checked on
				// every pass because the loop has no fixed bound.
				while (haloRequired || spacing > 1)
				{
					lac.checkAbortTime();
					double extractedThisIsntHereName = (spacing > 1.1) ? spacing : 1.1;
					width *= extractedThisIsntHereName;
					height *= extractedThisIsntHereName;
					PreferredSize = new SizeD(width, height);
					root.Layout.SetSize(width, height);
					DoLayoutInternal(graph, root, isTree);
					if (spacing > 1)
					{
						// Later passes measure against the bare minimum node size, without spacing, so
						// the loop can end once every node reaches that minimum.
						spacing = HaloRequired(graph, 0);
					}
				}

				AdjustParentNodes(root);
			}
			finally
			{
				// The property is rewritten on each pass, so it is restored here to keep the
				// enlargement from leaking into the next run.
				PreferredSize = preferredSize;

				PerformCleanup(graph);
			}
		}

		void DoLayoutInternal(LayoutGraph graph, Node root, bool isTree)
		{
			this.haloRequired = false;
			TilingStrategy strategy = TilingStrategy;
			if (strategy == TilingStrategy.Squarified)
			{
				SquarifiedLayout(graph, root, isTree);
			}
			else if (strategy == TilingStrategy.SliceAndDice)
			{
				SliceAndDiceLayout(graph, root, isTree);
			}
			else
			{
				throw new InvalidOperationException("Unknown tree map tiling strategy specified");
			}
		}

		void AdjustParentNodes(Node root)
		{
			// Tiling stores each child's position relative to its parent. This top-down walk turns
			// those positions into absolute ones, so a parent is always placed before its
			// children.
			YList<Node> stack = new YList<Node>(root);
			while (stack.Count != 0)
			{
				Node parent = stack.Pop();
				if (parent.OutDegree > 0)
				{
					PointD location = parent.Layout.TopLeft;
					foreach (Node child in parent.Successors)
					{
						PointD childLocation = locationMapper[child];
						child.Layout.SetLocation(location.X + childLocation.X, location.Y + childLocation.Y);
						stack.Push(child);
					}
				}
			}
		}

		Node AddSuperRootIfNecessary(LayoutGraph graph, bool hasNonTreeEdges)
		{
			Node root = null;

			if (hasNonTreeEdges)
			{
				if (graph.Edges.Count > 0)
				{
					graphHider = new LayoutGraphHider(graph);
					graphHider.HideEdges(graph.Edges);
				}

				YList<Node> possibleRoots = new YList<Node>();
				tempEdges = new YList<Edge>();

				// Ensure that the tree is rooted at one node
				foreach (Node node in graph.Nodes)
				{
					if (graph.GetParent(node) == null)
					{
						possibleRoots.Add(node);
					}
					if (graph.IsGroupNode(node))
					{
						foreach (Node child in graph.GetChildren(node))
						{
							tempEdges.Add(graph.CreateEdge(node, child));
						}
					}
				}

				// With several top-level nodes an artificial root joins them. Exactly one root is
				// used directly.
				if (possibleRoots.Count > 1)
				{
					// Do we have several roots?
					root = graph.CreateNode();
					// Create an artificial root and edges
					foreach (Node possibleRoot in possibleRoots)
					{
						tempEdges.Add(graph.CreateEdge(root, possibleRoot));
					}
					superRoot = root;
					superRoot.Layout.SetLocation(0, 0);
				}
				else
				{
					// Let's take the only root node
					root = W3.TreeAlgorithms.GetRoot(graph);
				}
			}
			else
			{
				root = W3.TreeAlgorithms.GetRoot(graph);
			}
			// The root defines the whole drawing area, so the tiling starts from the preferred
			// size.
			root.Layout.SetSize(preferredSize.Width, preferredSize.Height);
			return root;
		}

		void InitializeNodeWeights(LayoutGraph graph)
		{
			IMapper<Node, double> weights = graph.Context.GetItemData<double>(NodeWeightDataKey);
			weightMapper = graph.CreateNodeDataMap<double>();
			if (weights == null)
			{
				foreach (Node node in graph.Nodes)
				{
					// Without supplied weights, every leaf weighs 1 and inner nodes add nothing,
					// so a node's area grows with its number of leaves.
					if (node.OutDegree == 0)
					{
						weightMapper[node] = 1;
					}
					else
					{
						weightMapper[node] = 0;
					}
				}
			}
			else
			{
				foreach (Node node in graph.Nodes)
				{
					double weight = weights[node];
					if (weight < 0)
					{
						throw new ArgumentException("Node weights must not be negative.");
					}
					// A zero-weight leaf would get no area at all, and a zero total would leave
					// ratios that divide by it undefined.
					if (node.OutDegree == 0 && weight == 0)
					{
						throw new ArgumentException("Leaf node must not have a weight value of zero.");
					}
					weightMapper[node] = weight;
				}
			}
		}

		void PerformCleanup(LayoutGraph graph)
		{
			if (tempEdges != null)
			{
				foreach (Edge edge in tempEdges)
				{
					graph.Remove(edge);
				}
				tempEdges = null;
			}
			if (superRoot != null)
			{
				graph.Remove(superRoot);
				superRoot = null;
			}
			if (weightMapper != null)
			{
				graph.DisposeDataMap(weightMapper);
			}
			SubtreeWeightComparer comp = childNodeComparator as SubtreeWeightComparer;
			if (comp != null)
			{
				comp._subtreeWeightMapper = null;
			}
			graph.DisposeDataMap(subtreeWeightMapper);
			graph.DisposeDataMap(locationMapper);

			if (graphHider != null)
			{
				graphHider.UnhideAll();
				graphHider = null;
			}

			foreach (Edge edge in graph.Edges)
			{
				edge.ResetPath(true);
			}
		}

		void CalculateSubtreeWeights(YList<Node> nodes)
		{
			List<Node> reversed = new List<Node>(nodes);
			reversed.Reverse();
			foreach (Node node in reversed)
			{
				double subtreeWeight = weightMapper[node];
				foreach (Edge outEdge in node.OutEdges)
				{
					Node target = outEdge.Target;
					subtreeWeight += subtreeWeightMapper[target];
				}
				subtreeWeightMapper[node] = subtreeWeight;
			}
		}

		/// <summary>
		/// Returns the gap to leave after a child. When the child is smaller than the minimum size
		/// plus the spacing, the gap shrinks to whatever is left, never below 0, and another pass
		/// is requested. With spacing 5, a minimum of 10 and a child width of 12, the gap becomes
		/// 2.
		/// </summary>
		double GetSpacing(double outerWidth, double outerHeight)
		{
			double haloWidthHeight = this.spacing;
			if (outerWidth < this.spacing + minimumNodeSize.Width)
			{
				haloWidthHeight = Math.Max(0, outerWidth - minimumNodeSize.Width);
				this.haloRequired = true;
			}
			if (outerHeight < this.spacing + minimumNodeSize.Height)
			{
				haloWidthHeight = Math.Max(0, Math.Min(haloWidthHeight, outerHeight - minimumNodeSize.Height));
				this.haloRequired = true;
			}
			return haloWidthHeight;
		}

		double GetSubtreeWeight(Node node)
		{
			if (subtreeWeightMapper != null)
			{
				return subtreeWeightMapper[node];
			}
			return 0;
		}

		InsetsD GetGroupInsets(Node node)
		{
			object tmp = groupInsetsMapper != null ? groupInsetsMapper[node] : null;
			if (!(tmp is InsetsD))
			{
				return ZERO_INSETS;
			}
			return (InsetsD)tmp;
		}

		double GetWeightSum(YList<Node> siblings)
		{
			double siblingSubtreeWeightSum = 0;
			foreach (Node sibling in siblings)
			{
				siblingSubtreeWeightSum += GetSubtreeWeight(sibling);
			}
			return siblingSubtreeWeightSum;
		}

		/// <summary>
		/// Mean over all nodes of how far each falls short of the minimum size plus the spacing. A
		/// node that is large enough counts as 1. Sides under 1 are treated as 1, which keeps the
		/// division away from zero.
		/// </summary>
		double HaloRequired(LayoutGraph graph, double desiredSpacingBetweenNodes)
		{
			double locParentMinimumNodeHeightDistance = 1;
			double penaltySum = 0;
			foreach (Node node in graph.Nodes)
			{
				double preferredMinimumHeight = minimumNodeSize.Height + desiredSpacingBetweenNodes;
				double preferredMinimumWidth = minimumNodeSize.Width + desiredSpacingBetweenNodes;
				double nodePenalty = 1;
				if (node.Layout.Height < preferredMinimumHeight)
				{
					nodePenalty = Math.Max(nodePenalty, preferredMinimumHeight / Math.Max(locParentMinimumNodeHeightDistance, node.Layout.Height));
				}
				if (node.Layout.Width < preferredMinimumWidth)
				{
					nodePenalty = Math.Max(nodePenalty, preferredMinimumWidth / Math.Max(locParentMinimumNodeHeightDistance, node.Layout.Width));
				}
				penaltySum += nodePenalty;
			}
			return penaltySum / graph.Nodes.Count;
		}

		void SortNodesOrDoNothing(YList<Node> nodes)
		{
			IComparer<Node> comparator = childNodeComparator;
			if (comparator != null)
			{
				nodes.Sort(comparator);
			}
		}

		void SliceAndDiceLayout(LayoutGraph graph, Node root, bool isTree)
		{
			IMapper<Node, int> nodeDepths = graph.CreateNodeDataMap<int>();
			foreach (YList<Node> traversalPath in W3.BfsLayerer.OXn1(graph, new YList<Node>(root), nodeDepths,
			                                                                  TraversalDirection.Undirected, 0))
			{
				foreach (Node parent in traversalPath)
				{
					if (parent.OutDegree > 0)
					{
						YList<Node> children = new YList<Node>(parent.Successors);
						SortNodesOrDoNothing(children);

						RectD rectangle = GetInnerRectangle(parent, isTree);
						// Even depths stack children vertically and odd depths place them side by
						// side, so the cut direction alternates at each level.
						if (nodeDepths[parent] % 2 == 0)
						{
							SliceAndDice(children, rectangle, GetSubtreeWeight(parent));
						}
						else
						{
							DiceAndSlice(children, rectangle, GetSubtreeWeight(parent));
						}
					}
				}
			}
			graph.DisposeDataMap(nodeDepths);
		}

		RectD GetInnerRectangle(Node node, bool isTree)
		{
			NodeLayout nodeLayout = node.Layout;
			// Group padding only matters in the non-tree mode, where group nodes contain the tiled
			// children.
			InsetsD insets = isTree ? ZERO_INSETS : GetGroupInsets(node);
			double insetLeft = insets.Left;
			double insetRight = insets.Right;
			double insetTop = insets.Top;
			double insetBottom = insets.Bottom;

			double nettoWidth = nodeLayout.Width - minimumNodeSize.Width;
			double nettoHeight = nodeLayout.Height - minimumNodeSize.Height;
			// If the padding would leave less than the minimum node size, both sides give up equal
			// amounts, neither going below 0, and another pass is requested. With width 30, a
			// minimum of 10 and insets of 15 and 15, each side drops to 10.
			if (insetLeft + insetRight > nettoWidth)
			{
				double diff = (insetLeft + insetRight - nettoWidth)/2;
				insetLeft = Math.Max(0, insetLeft - diff);
				insetRight = Math.Max(0, insetRight - diff);
				this.haloRequired = true;
			}
			if (insetTop + insetBottom > nettoHeight)
			{
				double diff = (insetTop + insetBottom - nettoHeight)/2;
				insetTop = Math.Max(0, insetTop - diff);
				insetBottom = Math.Max(0, insetBottom - diff);
				this.haloRequired = true;
			}
			return new RectD(
				nodeLayout.X + insetLeft,
				nodeLayout.Y + insetTop,
				nodeLayout.Width - (insetLeft + insetRight),
				nodeLayout.Height - (insetTop + insetBottom));
		}

		void LayoutChild(Node child, double childAbsoluteX, double childAbsoluteY, double childWidth, double childHeight)
		{
			child.Layout.SetSize(childWidth, childHeight);
			// Positions are stored relative to the parent, the source of the single in-edge,
			// because the parent may still be moved by a later pass.
			PointD delta = child.FirstInEdge.Source.Layout.TopLeft;
			locationMapper[child] = new PointD(childAbsoluteX - delta.X, childAbsoluteY - delta.Y);
		}

		void SliceAndDice(YList<Node> children, RectD parentBounds, double nodeWeight)
		{
			// The gaps between children are taken off before the height is shared out. Four
			// children with spacing 5 in a height of 100 leave 85 for weights.
			double nettoHeight = parentBounds.Height - (children.Count - 1) * spacing;
			// A zero total weight yields zero-sized children rather than a division by zero.
			double heightRatio = nodeWeight == 0 ? 0 : nettoHeight / nodeWeight;

			double childWidth = parentBounds.Width;
			double childAbsoluteY = parentBounds.Y;
			foreach (Node child in children)
			{
				double childHeight = GetSubtreeWeight(child) * heightRatio;
				double vDistanceDeltah = GetSpacing(childWidth, childHeight);
				LayoutChild(child, parentBounds.X, childAbsoluteY, childWidth, childHeight);
				childAbsoluteY += childHeight + vDistanceDeltah;
			}
		}

		void DiceAndSlice(YList<Node> children, RectD parentBounds, double nodeWeight)
		{
			double nettoWidth = parentBounds.Width - (children.Count - 1) * spacing;
			double widthRatio = nodeWeight == 0 ? 0 : nettoWidth / nodeWeight;

			double childHeight = parentBounds.Height;
			double childAbsoluteX = parentBounds.X;

			foreach (Node child in children)
			{
				double childWidth = GetSubtreeWeight(child) * widthRatio;
				double hDistanceDeltaw = GetSpacing(childWidth, childHeight);
				LayoutChild(child, childAbsoluteX, parentBounds.Y, childWidth, childHeight);
				childAbsoluteX += childWidth + hDistanceDeltaw;
			}
		}

		void SquarifiedLayout(LayoutGraph graph, Node root, bool isTree)
		{
			foreach (YList<Node> traversalPath in W3.BfsLayerer.OXn1(graph, new YList<Node>(root), null,
			                                                                  TraversalDirection.Undirected, 0))
			{
				foreach (Node parent in traversalPath)
				{
					if (parent.OutDegree > 0)
					{
						YList<Node> children = new YList<Node>(parent.Successors);
						RectD rectangle = GetInnerRectangle(parent, isTree);
						Squarify(parent, children, rectangle, AspectRatio);
					}
				}
			}
		}

		void Squarify(Node parent, YList<Node> children, RectD parentBounds, double aspectRatio)
		{
			SortNodesOrDoNothing(children);
			int nodeCount = children.Count;
			Node[] childArray = children.ToArray();
			int from = 0;
			int to = 0;
			double rectX = parentBounds.X;
			double rectY = parentBounds.Y;
			// Holds the weight of the children not yet placed, so every row takes its share of the
			// rectangle that is still free.
			double totalWeightMinusSuffixSum = GetSubtreeWeight(parent);
			while (from < childArray.Length)
			{
				YList<Node> row = new YList<Node>();

				double rectW = parentBounds.X + parentBounds.Width - rectX; // 'big' target rect width
				double rectH = parentBounds.Y + parentBounds.Height - rectY; // 'big' target rect height

				Node child = childArray[to];
				row.Add(child);
				double rowWeightSum = GetSubtreeWeight(child);
				to++;

				// Squarified heuristic: the worst aspect ratio of a row can be estimated from
				// weights alone, scaled by the shape of the free rectangle and by the desired
				// ratio.
				double ratioFromBigToTargetArea = Math.Max(rectH / rectW, rectW / rectH) / (totalWeightMinusSuffixSum * aspectRatio);

				double maxSubsequentChildWeight = rowWeightSum;
				double minSubsequentChildWeight = rowWeightSum;
				double minFirstChildWeight = rowWeightSum * rowWeightSum * ratioFromBigToTargetArea; 
				double maxAspectRatioObtainable = Math.Max(maxSubsequentChildWeight/minFirstChildWeight, minFirstChildWeight / minSubsequentChildWeight);

				while (to < nodeCount)
				{
					Node candidateChildWithLowerAspectRatioPlease = childArray[to];
					double candidateChildWeight = GetSubtreeWeight(candidateChildWithLowerAspectRatioPlease);
					minSubsequentChildWeight = Math.Min(candidateChildWeight, minSubsequentChildWeight);
					maxSubsequentChildWeight = Math.Max(candidateChildWeight, maxSubsequentChildWeight);
					double candidateRowWeightSum = rowWeightSum + candidateChildWeight;
					double newMinFirstChildWeight = candidateRowWeightSum * candidateRowWeightSum * ratioFromBigToTargetArea;
					double newAspectRatioIfItsReallySuperBetter = Math.Max(maxSubsequentChildWeight / newMinFirstChildWeight, newMinFirstChildWeight / minSubsequentChildWeight);
					// The row stops growing as soon as adding the next child would make its worst
					// aspect ratio worse. Every row holds at least one child.
					if (newAspectRatioIfItsReallySuperBetter > maxAspectRatioObtainable)
					{
						break;
					}
					to++;
					maxAspectRatioObtainable = newAspectRatioIfItsReallySuperBetter;
					rowWeightSum = candidateRowWeightSum;
					row.Add(candidateChildWithLowerAspectRatioPlease);
				}
				// A row is laid along the shorter side of the free rectangle: across the top when
				// the rectangle is tall, down the left when it is wide.
				if (rectW < rectH)
				{
					// add "row" to height
					double recalculateThisH = rectH * rowWeightSum / totalWeightMinusSuffixSum;
					RectD upperRect = new RectD(rectX, rectY, parentBounds.Width - (rectX - parentBounds.X), recalculateThisH);
					DiceAndSlice(row, upperRect, GetWeightSum(row));
					rectY += recalculateThisH + spacing;
				}
				else
				{
					// add "row" to width
					double forgotVariableNameHere = rectW * rowWeightSum / totalWeightMinusSuffixSum;
					RectD upperRect = new RectD(rectX, rectY,
					                            forgotVariableNameHere,
					                            parentBounds.Height - (rectY - parentBounds.Y));
					SliceAndDice(row, upperRect, GetWeightSum(row));
					rectX += forgotVariableNameHere + spacing;
				}
				totalWeightMinusSuffixSum = totalWeightMinusSuffixSum - rowWeightSum;
				from = to;
			}
		}

		static readonly InsetsD ZERO_INSETS = new InsetsD(0, 0, 0, 0);

		private IMapper<Node, double> subtreeWeightMapper;
		private IMapper<Node, double> weightMapper;
		private YList<Edge> tempEdges;
		private Node superRoot;
		private bool haloRequired;
		private IComparer<Node> childNodeComparator;

		private IMapper<Node, PointD> locationMapper;
		private IMapper<Node, InsetsD?> groupInsetsMapper;

		private LayoutGraphHider graphHider;

		/// <summary>
		/// Data key for storing node weights.
		/// </summary>
		/// <remarks>
		/// This value is undefined for group nodes. Leaf node weights determine the size of the (leaf) node's rectangle.
		/// </remarks>
		///
		[NotNull]
		public static readonly NodeDataKey<double> NodeWeightDataKey = W3.LayoutDataKeys.TreeMapNodeWeightDataKey;

		/// <summary>
		/// Data key for the comparison that orders the children of a node.
		/// </summary>
		[NotNull]
		internal static readonly ValueDataKey<Comparison<Node>> ChildNodeComparisonDataKey = W3.LayoutDataKeys.TreeMapChildNodeComparisonDataKey;


		internal sealed class SubtreeWeightComparer : IComparer<Node>
		{
			public int Compare(Node a, Node b)
			{
				if (_subtreeWeightMapper != null)
				{
					// The result is negated so that heavier subtrees sort first, as squarified
					// tiling needs.
					return -_subtreeWeightMapper[a].CompareTo(_subtreeWeightMapper[b]);
				}
				return 0;
			}

			internal IMapper<Node, double> _subtreeWeightMapper;
		}

	}
}

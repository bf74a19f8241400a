/*
 * Lays out a tree radially, with the root at the origin and each subtree placed in an angular
 * sector around its parent. ApplyLayout sets up labeling and runs the stage stack, which calls
 * ApplyLayoutCore. That method checks that the graph is a tree, picks a root and visits the nodes
 * bottom-up. For each node it builds a convex hull of the node's subtree in a local frame where
 * the parent lies on the negative x axis, fits the children's sectors into the preferred angle by
 * scaling their distances, and rotates the child hulls into that frame. A top-down pass then turns
 * relative child centers into absolute coordinates, after which labels are placed, reversed edges
 * are turned back and the temporary maps are disposed; all passes share the per-node NodeInfo
 * array indexed by node index.
 */
namespace zaldaNia.Layout.Tree
{
	public class RadialTreeLayout : zaldaNia.Layout.ILayoutAlgorithm
	{
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> InterleavedNodesDataKey = W3.bXdP.TXXu;
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> SelectedRootDataKey = W3.bXdP.zXXM;
		[zaldaNia.Annotations.NotNull]
		internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<bool> ReversedEdgesDataKey = W3.bXdP.aXXe;
		[zaldaNia.Annotations.NotNull]
		public static readonly zaldaNia.Layout.Graph.NodeDataKey<System.Comparison<zaldaNia.Layout.Graph.Edge>> OutEdgeComparisonDataKey = W3.bXdP.KXXR;
		/// <summary>
		/// Holds the summed area of each node and all its descendants. It is created per run, read
		/// by AreaComparer and disposed at the end of ApplyLayoutCore.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> subtreeAreas;
		private zaldaNia.Layout.Graph.LayoutAbortController abortController;
		/// <summary>
		/// Indexed by node.Index and sized to the node count, so every node needs an index below
		/// graph.Nodes.Count. It is rebuilt on every ApplyLayoutCore call.
		/// </summary>
		private RadialTreeLayout.NodeInfo[] nodeInfos;
		/// <summary>
		/// Non-null only while a node type map is registered in the graph context. It is set back
		/// to null after coordinates and labels are done.
		/// </summary>
		private W3.TargetNodeTypeEdgeComparer nodeTypeHandler;
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Comparison<zaldaNia.Layout.Graph.Edge>> outEdgeComparisons;
		/// <summary>
		/// Sizes of the nodes before EnlargeNodesByLabels grew them. RestoreNodeSizes puts these
		/// sizes back around the new centers.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.SizeD> originalNodeSizes;
		/// <summary>
		/// Only created when edge labels are integrated. AddEdgeLabelHull reads it to swap the left
		/// and right sides for edges in the reversed list.
		/// </summary>
		private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> reversedEdges;
		private zaldaNia.Layout.Tree.ChildOrderingPolicy childOrderingPolicy;
		private zaldaNia.Layout.Tree.RootSelectionPolicy rootSelectionPolicy;
		private bool allowOverlaps;
		private bool chainStraighteningMode;
		private double preferredChildSectorAngle;
		private double preferredRootSectorAngle;
		private double minimumEdgeLength;
		private double compactnessFactor;
		private double minimumNodeDistance;
		private double edgeLabelSpacing;
		private double nodeLabelSpacing;
		private readonly zaldaNia.Layout.LayoutStageStack layoutStages;
		private zaldaNia.Layout.Tree.ChildAlignmentPolicy childAlignmentPolicy;
		private zaldaNia.Layout.RadialNodeLabelPlacement nodeLabelPlacement;
		private zaldaNia.Layout.EdgeLabelPlacement edgeLabelPlacement;
		/// <summary>
		/// Sets the defaults that the property docs name. ConfigureLayoutStages runs last because
		/// it needs layoutStages to exist.
		/// </summary>
		public RadialTreeLayout()
		{
			preferredChildSectorAngle = 340d;
			preferredRootSectorAngle = 360d;
			minimumEdgeLength = 40d;
			compactnessFactor = 0.5;
			minimumNodeDistance = 10d;
			edgeLabelSpacing = 4d;
			nodeLabelSpacing = 4d;
			layoutStages = new zaldaNia.Layout.LayoutStageStack();
			childAlignmentPolicy = zaldaNia.Layout.Tree.ChildAlignmentPolicy.Compact;
			nodeLabelPlacement = zaldaNia.Layout.RadialNodeLabelPlacement.Consider;
			edgeLabelPlacement = zaldaNia.Layout.EdgeLabelPlacement.Integrated;
			ConfigureLayoutStages();
		}

		/// <summary>
		/// Builds the stage stack around the core layout. Port placement is appended first, then
		/// the default stages are enabled, and components are packed as circles. Generic labeling
		/// is enabled without filling empty scope. The group hiding stage keeps empty group nodes
		/// and resets edge paths. A tree reduction stage is appended last, with non-tree edges
		/// routed as straight lines.
		/// </summary>
		private void ConfigureLayoutStages()
		{
			this.LayoutStages.Append(new PortPlacementStage(null));
			this.LayoutStages.EnableDefaults();
			this.LayoutStages.Get<zaldaNia.Layout.ComponentLayout>().Style = zaldaNia.Layout.ComponentArrangementStyle.PackedCircle;
			zaldaNia.Layout.Labeling.GenericLabeling labeling = this.LayoutStages.Get<zaldaNia.Layout.Labeling.GenericLabeling>();
			labeling.Enabled = true;
			labeling.FillEmptyScope = false;
			// GetGroupHidingStage is called twice. Each call fetches the same stage from the
			// stack, so both settings land on one object.
			this.GetGroupHidingStage().HidingEmptyGroupNodes = false;
			this.GetGroupHidingStage().ResetEdgePaths = true;
			TreeReductionStage treeReductionStage = new TreeReductionStage(null);
			treeReductionStage.Enabled = true;
			treeReductionStage.NonTreeEdgeRouter = new zaldaNia.Layout.Router.StraightLineEdgeRouter(null);
			this.LayoutStages.Append(treeReductionStage);
		}

		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.LayoutStageStack LayoutStages
		{
			get
			{
				return layoutStages;
			}
		}

		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.ComponentLayout ComponentLayout
		{
			get
			{
				return LayoutStages.Get<zaldaNia.Layout.ComponentLayout>();
			}
		}

		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.SelfLoopRouter SelfLoopRouter
		{
			get
			{
				return LayoutStages.Get<zaldaNia.Layout.Router.SelfLoopRouter>();
			}
		}

		[zaldaNia.Annotations.NotNull]
		public zaldaNia.Layout.Router.ParallelEdgeRouter ParallelEdgeRouter
		{
			get
			{
				return LayoutStages.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>();
			}
		}

		[zaldaNia.Annotations.NotNull]
		public TreeReductionStage TreeReductionStage
		{
			get
			{
				return LayoutStages.Get<TreeReductionStage>();
			}
		}

		/// <summary>
		/// Gives internal access to the group hiding stage. SetGroupHidingStage replaces it in the
		/// stack by type.
		/// </summary>
		internal zaldaNia.Layout.Grouping.GroupHidingStage GetGroupHidingStage()
		{
			return LayoutStages.Get<zaldaNia.Layout.Grouping.GroupHidingStage>();
		}

		internal void SetGroupHidingStage(zaldaNia.Layout.Grouping.GroupHidingStage stage)
		{
			LayoutStages.Replace(stage);
		}

		public zaldaNia.Layout.Tree.ChildOrderingPolicy ChildOrderingPolicy
		{
			get
			{
				return childOrderingPolicy;
			}
			set
			{
				childOrderingPolicy = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum distance between two nodes in a certain level.
		/// </summary>
		/// <remarks>The default value is <code>10</code>.</remarks>
		/// <exception cref="System.ArgumentException">If the value is negative.</exception>
		public double MinimumNodeDistance
		{
			get
			{
				return minimumNodeDistance;
			}
			set
			{
				// Zero is allowed. Half of this value is added to every node radius in
				// GetNodeRadius, so it pads both sides of each node.
				if (value < 0d)
				{
					throw new System.ArgumentException("Negative minimum node distance: " + value);
				}
				minimumNodeDistance = value;
			}
		}

		/// <summary>
		/// Strategy for selecting the root node of the layout.
		/// </summary>
		public zaldaNia.Layout.Tree.RootSelectionPolicy RootSelectionPolicy
		{
			get
			{
				return rootSelectionPolicy;
			}
			set
			{
				rootSelectionPolicy = value;
			}
		}


		/// <summary>
		/// Gets or sets the angle that is assigned to the set of child nodes of any parent
		/// node.
		/// </summary>
		/// <remarks>
		/// <p>
		/// This method allows to specify a preferred angle for the subtrees of any given
		/// parent subtree. The algorithm will
		/// attempt to meet this criterion as far as possible.
		/// </p>
		/// <p>
		/// The value must lie within 1 and 359 degrees.
		/// </p>
		/// </remarks>
		public double PreferredChildSectorAngle
		{
			get
			{
				return preferredChildSectorAngle;
			}
			set
			{
				// The default of 340 is inside this range. GetPreferredChildSectorAngle still caps
				// nodes with exactly two children at 180.
				if (value < 1d || value > 359d)
				{
					throw new System.ArgumentException("Child sector angle must lie within 1 and 359 (given is " + value + ").");
				}
				preferredChildSectorAngle = value;
			}
		}

		/// <summary>
		/// Gets or sets the angle that is assigned to the set of child nodes connected to the root node.
		/// </summary>
		/// <remarks>  
		/// This method allows to specify a preferred angle for the child nodes that
		/// are connected to the root node. These child nodes are often called the first
		/// branching nodes. Please note that the real angle can be different; the
		/// sector angle restriction may be violated if this is necessary to make the
		/// drawing intersection free.
		/// </remarks>
		public double PreferredRootSectorAngle
		{
			get
			{
				return preferredRootSectorAngle;
			}
			set
			{
				// Unlike the child angle, 360 is allowed here, because the root has no parent edge
				// that needs a free gap.
				if (value < 1d || value > 360d)
				{
					throw new System.ArgumentException("Root sector angle must lie within 1 and 360 (given is " + value + ").");
				}
				preferredRootSectorAngle = value;
			}
		}

		/// <summary>
		/// Specifies if a subtree may overlap another one.
		/// </summary>
		/// <remarks>The default value is <code>false</code>.</remarks>
		public bool AllowOverlaps
		{
			get
			{
				return allowOverlaps;
			}
			set
			{
				allowOverlaps = value;
			}
		}


		/// <summary>
		/// Specifies the compactness of the layout.
		/// </summary>
		/// <exception cref="System.ArgumentException">if compactness is not within [0.0, 1.0].</exception>
		/// <remarks>The default value is <code>0.5</code>.</remarks>
		public double CompactnessFactor
		{
			get
			{
				return compactnessFactor;
			}
			set
			{
				// Both ends of the range are allowed. GetCompactnessTolerance turns this factor
				// into the stopping tolerance of the sector search.
				if (value < 0d || value > 1d)
				{
					throw new System.ArgumentException("Invalid compactness factor: " + value + ". Must be within [0.0, 1.0].");
				}
				compactnessFactor = value;
			}
		}


		/// <summary>
		/// Maps the factor linearly from 1.0 down to 0.05. A factor of 0 gives 1.0, the default 0.5
		/// gives 0.525, and a factor of 1 gives 0.05. CalculateChildSectors multiplies the result
		/// by 30% of the preferred angle.
		/// </summary>
		internal double GetCompactnessTolerance()
		{
			return 0.05 + (1d - CompactnessFactor) * 0.95;
		}

		/// <summary>
		/// Gets or sets the minimum length for each edge in the layout
		/// </summary>
		/// <remarks>If negative values are given, an exception will be thrown.</remarks>
		/// <remarks>The default value is <code>40</code>.</remarks>
		public double MinimumEdgeLength
		{
			get
			{
				return minimumEdgeLength;
			}
			set
			{
				if (value < 0d)
				{
					throw new System.ArgumentException("Invalid minimum edge length: " + value);
				}
				minimumEdgeLength = value;
			}
		}


		/// <summary>
		/// Specifies an alignment for the children of each node.
		/// </summary>
		public zaldaNia.Layout.Tree.ChildAlignmentPolicy ChildAlignmentPolicy
		{
			get
			{
				return childAlignmentPolicy;
			}
			set
			{
				childAlignmentPolicy = value;
			}
		}

		/// <summary>
		/// Determines how node labels are to be placed.
		/// </summary>
		public zaldaNia.Layout.RadialNodeLabelPlacement NodeLabelPlacement
		{
			get
			{
				return nodeLabelPlacement;
			}
			set
			{
				nodeLabelPlacement = value;
			}
		}

		/// <summary>
		/// Determines how edge labels are to be placed.
		/// </summary>
		public zaldaNia.Layout.EdgeLabelPlacement EdgeLabelPlacement
		{
			get
			{
				return edgeLabelPlacement;
			}
			set
			{
				edgeLabelPlacement = value;
			}
		}


		/// <summary>
		/// Determines the distance between two parallel horizontally placed labels.
		/// </summary>
		public double NodeLabelSpacing
		{
			get
			{
				return nodeLabelSpacing;
			}
			set
			{
				// Zero is accepted. The spacing is added between stacked node labels and between a
				// node and a ray-like leaf label.
				if (value >= 0d)
				{
					nodeLabelSpacing = value;
					return;
				}
				throw new System.ArgumentException("Node label spacing may not be negative");
			}
		}

		/// <summary>
		/// Determines the spacing between edges and edge labels in this layout.
		/// </summary>
		/// <remarks>
		/// The default value is 4.0.
		/// </remarks>
		public double EdgeLabelSpacing
		{
			get
			{
				return edgeLabelSpacing;
			}
			set
			{
				if (value >= 0d)
				{
					edgeLabelSpacing = value;
					return;
				}
				throw new System.ArgumentException("Edge label spacing may not be negative");
			}
		}

		/// <summary>
		/// Determines whether or not the radial tree layout applies the 'chain straightening' mode. 
		/// </summary>
		/// <remarks>
		/// In this mode radial tree layout ensures that chains of nodes have equal edge angles. The default value is <see langword="false"/>.
		/// </remarks>
		public bool ChainStraighteningMode
		{
			get
			{
				return chainStraighteningMode;
			}
			set
			{
				chainStraighteningMode = value;
			}
		}

		/// <summary>
		/// ConfigureGenericLabeling may return a null token, and then there is nothing to restore.
		/// LinkCoreLayouts chains the stacked stages around ApplyLayoutCore, so the core runs
		/// inside the stages. The token is restored only after the whole chain has finished.
		/// </summary>
		public virtual void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Layout.Graph.RestoreToken restoreToken = W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, this.NodeLabelPlacement, this.EdgeLabelPlacement);
			zaldaNia.Layout.LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, new System.Action<zaldaNia.Layout.Graph.LayoutGraph>(ApplyLayoutCore)).ApplyLayout(graph);
			if (restoreToken == null)
			{
				return;
			}
			restoreToken.Restore();
		}

		/// <summary>
		/// Performs the actual layout algorithm on the given graph.
		/// </summary>
		/// <param name="graph">The graph to be layouted by this layout algorithm.</param>
		protected internal void ApplyLayoutCore([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			// Any graph that IsTree rejects stops the layout with an ArgumentException before any
			// state is touched.
			if (!W3.TreeAlgorithms.IsTree(graph, false))
			{
				throw new System.ArgumentException("Graph is not a tree");
			}
			// This is null when no comparison map is registered. SortChildren checks for that
			// case.
			outEdgeComparisons = graph.Context.GetItemData<System.Comparison<zaldaNia.Layout.Graph.Edge>>(OutEdgeComparisonDataKey);
			abortController = graph.Context.LayoutAbortController;
			// Filled by ComputeSubtreeAreas and disposed at the end of this method.
			subtreeAreas = graph.CreateNodeDataMap<double>();
			// The same check runs again after coordinates are assigned. The settings do not change
			// in between, so enlarging and restoring always come as a pair.
			if (NeedsNodeSizeAdjustment(graph))
			{
				EnlargeNodesByLabels(graph);
			}
			zaldaNia.Layout.Graph.Node root = DetermineRoot(graph);
			// The edges in this list are reversed back with ReverseEdge at the end. The steps in
			// between treat each node's first in-edge as the edge from its parent and its
			// in-degree 0 as the root.
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversed = W3.TreeAlgorithms.GetTreeEdges(graph, root);
			if (UsesIntegratedEdgeLabels())
			{
				reversedEdges = graph.CreateEdgeDataMap<bool>();
				zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> reversedEdgesData = graph.Context.GetItemData<bool>(RadialTreeLayout.ReversedEdgesDataKey);
				foreach (zaldaNia.Layout.Graph.Edge edge in reversed)
				{
					reversedEdges[edge] = true;
					if (reversedEdgesData != null)
					{
						reversedEdgesData[edge] = true;
					}
				}
			}
			// Children come before their parents in this list. ComputeSubtreeAreas and
			// LayoutSubtrees depend on this, because each pushes a child's result up into its
			// parent.
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nodes = W3.TreeRootHelpers.GetNodesBottomUp(root);
			ComputeSubtreeAreas(nodes, subtreeAreas);
			// Old bends are removed, so each edge is drawn straight between the new node
			// positions.
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				edge.ResetPath(true);
			}
			// A non-root node starts at the minimum edge length plus its parent's radius. For
			// example, a 30x40 parent with node distance 10 has radius 25+5=30, so with edge
			// length 40 the child starts at distance 70.
			nodeInfos = new RadialTreeLayout.NodeInfo[graph.Nodes.Count];
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				if (node != root)
				{
					SetNodeInfo(node, new RadialTreeLayout.NodeInfo(minimumEdgeLength + GetNodeRadius(node.FirstPredecessor)));
				}
				else
				{
					SetNodeInfo(node, new RadialTreeLayout.NodeInfo(System.Math.Max(minimumEdgeLength, minimumNodeDistance)));
				}
			}
			// The Interleaved flags must be set before sorting and angle computation, because both
			// branch on them.
			MarkInterleavedNodes(graph);
			InitializeNodeTypeHandler(graph, root);
			LayoutSubtrees(nodes);
			// LayoutSubtrees leaves relative child centers in NodeInfo. Coordinates turns them
			// into absolute positions.
			AssignCoordinates(root);
			// Restoring sizes keeps the centers fixed. Label placement that follows uses only
			// those centers and the label sizes.
			if (NeedsNodeSizeAdjustment(graph))
			{
				RestoreNodeSizes(graph);
			}
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				PlaceNodeLabels(node);
				PlaceEdgeLabels(node);
			}
			// Pops every edge from the reversed list until tRP is zero and reverses it, so callers
			// get back their own edge directions.
			while (reversed.tRP != 0)
			{
				zaldaNia.Layout.Graph.Edge edge = reversed.Pop();
				graph.ReverseEdge(edge);
			}
			nodeTypeHandler = null;
			if (UsesIntegratedEdgeLabels())
			{
				// Copies the label layouts that PlaceEdgeLabels computed. This runs after the
				// edges are reversed back, so the layouts are applied to the edges in their
				// original direction.
				ApplyEdgeLabelLayouts(graph);
				graph.DisposeDataMap<bool>(reversedEdges);
			}
			graph.DisposeDataMap<double>(subtreeAreas);
		}
		/// <summary>
		/// Nodes are enlarged when labels are considered, when node labels are integrated, or when
		/// any node has margins.
		/// </summary>
		private bool NeedsNodeSizeAdjustment([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			return IsConsiderNodeLabels() || IsIntegratedNodeLabelPlacement() || W3.NodeMarginSupport.HasMargins(graph);
		}

		/// <summary>
		/// Grows the node symmetrically about its current center so it covers the given bounds.
		/// Each half extent is the farther of the two sides. For example, a center x of 50 with
		/// bounds from 30 to 80 gives max(20, 30)=30, so the width becomes 60. Rounding to
		/// thousandths before the ceiling keeps noise such as 30.0000001 from growing to 31.
		/// </summary>
		private static void EnlargeNodeToBounds([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, zaldaNia.Geometry.RectD bounds)
		{
			zaldaNia.Geometry.PointD center = node.Layout.Center;
			double centerX = center.X;
			double centerY = center.Y;
			double x = bounds.X;
			double y = bounds.Y;
			double halfWidth = System.Math.Ceiling(RadialTreeLayout.RoundToThousandths(System.Math.Max(centerX - x, x + bounds.Width - centerX)));
			double halfHeight = System.Math.Ceiling(RadialTreeLayout.RoundToThousandths(System.Math.Max(centerY - y, y + bounds.Height - centerY)));
			double height = 2d * halfHeight;
			node.Layout.SetSize(2d * halfWidth, height);
			node.Layout.SetCenter(center.X, center.Y);
		}
		private static double RoundToThousandths(double value)
		{
			return System.Math.Round(value * 1000d) / 1000d;
		}
		/// <summary>
		/// Copies each stored layout to the label with the same index. Index order matches because
		/// AddEdgeLabelHull and PlaceEdgeLabels both use ToArray on the same label list.
		/// </summary>
		private void ApplyEdgeLabelLayouts([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				RadialTreeLayout.EdgeLabelInfo labelInfo = GetNodeInfo(node).EdgeLabelInfo;
				if (labelInfo != null)
				{
					zaldaNia.Layout.Graph.EdgeLabel[] labels = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.EdgeLabel>(labelInfo.Edge.Labels);
					for (int i = 0; i < labels.Length; i++)
					{
						labels[i].Layout = labelInfo.Layouts[i];
					}
				}
			}
		}
		/// <summary>
		/// Saves each original size, then grows the node to its margin bounds plus label space. In
		/// Consider mode the actual label boxes are united in. With integrated horizontal labels, a
		/// stacked label block centered on the node is united in. In every other case only the
		/// margins count, and any ray-like labels are covered by hull points later.
		/// </summary>
		private void EnlargeNodesByLabels([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			originalNodeSizes = graph.CreateNodeDataMap<zaldaNia.Geometry.SizeD>();
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				originalNodeSizes[node] = new zaldaNia.Geometry.SizeD(node.Layout.Width, node.Layout.Height);
				zaldaNia.Geometry.RectD? bounds = new zaldaNia.Geometry.RectD?(W3.NodeMarginSupport.GetBoundsWithMargins(graph, node));
				if (!IsIntegratedNodeLabelPlacement() && IsConsiderNodeLabels())
				{
					foreach (zaldaNia.Layout.Graph.NodeLabel label in node.Labels)
					{
						zaldaNia.Geometry.RectD labelBounds = zaldaNia.Geometry.OrientedRectangleExtensions.GetBounds(label.Layout);
						bounds = RadialTreeLayout.Union(bounds, new zaldaNia.Geometry.RectD?(labelBounds));
					}
				}
				else
				{
					// The labels are stacked with spacing between them. For example, heights 10
					// and 12 with spacing 4 give a 26-high block, as wide as the widest label and
					// centered on the node bounds.
					if (IsIntegratedNodeLabelPlacement() && HasHorizontalLabels(node))
					{
						double totalHeight = 0d;
						double maxWidth = 0d;
						zaldaNia.Layout.Graph.NodeLabel[] labels = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.NodeLabel>(node.Labels);
						for (int i = 0; i < labels.Length; i++)
						{
							zaldaNia.Geometry.IOrientedRectangle layout = labels[i].Layout;
							totalHeight += layout.Height;
							if (i > 0)
							{
								totalHeight += nodeLabelSpacing;
							}
							maxWidth = System.Math.Max(maxWidth, layout.Width);
						}
						zaldaNia.Geometry.RectD value = bounds.Value;
						zaldaNia.Geometry.RectD labelBounds = new zaldaNia.Geometry.RectD(value.X + value.Width / 2d - maxWidth / 2d, value.Y + value.Height / 2d - totalHeight / 2d, maxWidth, totalHeight);
						bounds = RadialTreeLayout.Union(bounds, new zaldaNia.Geometry.RectD?(labelBounds));
					}
				}
				RadialTreeLayout.EnlargeNodeToBounds(node, bounds.Value);
			}
		}
		/// <summary>
		/// Does nothing if no sizes were saved. Each node gets its saved size back around its new
		/// center; an empty saved size leaves the node as it is. The map is disposed afterwards.
		/// </summary>
		private void RestoreNodeSizes([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			if (originalNodeSizes == null)
			{
				return;
			}
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				zaldaNia.Geometry.PointD center = node.Layout.Center;
				zaldaNia.Geometry.SizeD size = originalNodeSizes[node];
				if (!size.IsEmpty())
				{
					node.Layout.SetSize(size.Width, size.Height);
					node.Layout.SetCenter(center.X, center.Y);
				}
			}
			graph.DisposeDataMap<zaldaNia.Geometry.SizeD>(originalNodeSizes);
		}
		/// <summary>
		/// A missing rectangle counts as absent. The result is the other rectangle, or null when
		/// both are missing; otherwise it is the smallest box that covers both.
		/// </summary>
		private static zaldaNia.Geometry.RectD? Union(zaldaNia.Geometry.RectD? first, zaldaNia.Geometry.RectD? second)
		{
			zaldaNia.Geometry.RectD? result;
			if (!first.HasValue || !second.HasValue)
			{
				if (!first.HasValue)
				{
					result = second;
				}
				else
				{
					result = first;
				}
			}
			else
			{
				zaldaNia.Geometry.RectD value = first.Value;
				zaldaNia.Geometry.RectD value2 = second.Value;
				double minX = System.Math.Min(value.X, value2.X);
				double maxX = System.Math.Max(value.X + value.Width, value2.X + value2.Width);
				double minY = System.Math.Min(value.Y, value2.Y);
				double maxY = System.Math.Max(value.Y + value.Height, value2.Y + value2.Height);
				result = new zaldaNia.Geometry.RectD?(new zaldaNia.Geometry.RectD(minX, minY, maxX - minX, maxY - minY));
			}
			return result;
		}
		/// <summary>
		/// Adds each node's own area to whatever its children have already pushed up, then pushes
		/// the total to the parent. For example, two 10x10 leaves under a 20x10 parent give the
		/// parent 200+100+100=400.
		/// </summary>
		private void ComputeSubtreeAreas([zaldaNia.Annotations.NotNull] zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nodes, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> areas)
		{
			foreach (zaldaNia.Layout.Graph.Node node in nodes)
			{
				zaldaNia.Layout.Graph.NodeLayout layout = node.Layout;
				double area = layout.Width * layout.Height;
				areas[node] = areas[node] + area;
				if (node.InDegree > 0)
				{
					zaldaNia.Layout.Graph.Node source = node.FirstInEdge.Source;
					areas[source] = areas[source] + areas[node];
				}
			}
		}
		[zaldaNia.Annotations.CanBeNull]
		internal RadialTreeLayout.NodeInfo GetNodeInfo([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			return nodeInfos[node.Index];
		}
		[zaldaNia.Annotations.NotNull]
		private zaldaNia.Layout.Graph.Node DetermineRoot([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Layout.Graph.Node result;
			if ((result = W3.TreeRootHelpers.FindSelectedRoot(graph, RadialTreeLayout.SelectedRootDataKey)) == null)
			{
				switch (this.RootSelectionPolicy)
				{
				case zaldaNia.Layout.Tree.RootSelectionPolicy.DirectedRoot:
					return W3.TreeAlgorithms.GetRoot(graph);
				case zaldaNia.Layout.Tree.RootSelectionPolicy.WeightedCenterRoot:
					return W3.TreeAlgorithms.GetCenter(graph, null);
				case zaldaNia.Layout.Tree.RootSelectionPolicy.CenterRoot:
					return W3.TreeAlgorithms.GetCenterRoot(graph);
				}
				return W3.TreeAlgorithms.GetRoot(graph);
			}
			return result;
		}
		/// <summary>
		/// Computes the angular sectors of the child nodes of the given node.
		/// </summary>
		internal virtual void CalculateChildSectors([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root)
		{
			double preferredAngle = this.GetPreferredChildSectorAngle(root);
			double totalAngle = 0d;
			bool interleaved = IsInterleaved(root);
			// In interleaved mode, children are sorted first and angles are summed at scale 1. If
			// they exceed the preferred angle, interleaving stays on and the node's Extent becomes
			// the largest Extent among the outer children, which sit at every other position
			// starting with the first.
			if (interleaved)
			{
				SortChildren(root);
				foreach (zaldaNia.Layout.Graph.Edge edge in root.OutEdges)
				{
					zaldaNia.Layout.Graph.Node child = edge.Target;
					totalAngle += GetUpperAngle(child, 1d);
					totalAngle += GetLowerAngle(child, 1d);
				}
				if (totalAngle > preferredAngle)
				{
					// The running maximum starts at the smallest positive double, so any real
					// Extent replaces it.
					double maxExtent = 4.94065645841247E-324;
					bool isOuter = true;
					foreach (zaldaNia.Layout.Graph.Edge edge in root.OutEdges)
					{
						if (isOuter)
						{
							zaldaNia.Layout.Graph.Node child = edge.Target;
							maxExtent = System.Math.Max(maxExtent, GetNodeInfo(child).Extent);
						}
						isOuter = !isOuter;
					}
					GetNodeInfo(root).Extent = maxExtent;
				}
				else
				{
					GetNodeInfo(root).Interleaved = false;
					interleaved = false;
				}
			}
			else
			{
				// The angles are computed before sorting because the comparers read GetTotalAngle,
				// and this call is what stores those angles.
				CalculateTotalChildAngle(root, 1d);
				SortChildren(root);
			}
			totalAngle = CalculateTotalChildAngle(root, 1d);
			// A bigger scale pushes children farther out, which shrinks their angles. The search
			// looks for a scale that just fits.
			if (totalAngle > preferredAngle)
			{
				bool fits = false;
				double upperScale = FindUpperScaleBound(root, preferredAngle, totalAngle);
				double lowerScale = upperScale / 2d;
				// With the defaults, the tolerance is 0.525 times 30% of 340, or about 53.6
				// degrees. The search may stop once a fitting scale is within that many degrees of
				// the target.
				double tolerance = this.GetCompactnessTolerance() * (preferredAngle * 0.3);
				// This is a bisection of at most 32 rounds. upperScale only takes scales that fit,
				// so it always fits, and lowerScale only takes scales that do not fit.
				for (int i = 0; i < 32; i++)
				{
					if (fits && System.Math.Abs(totalAngle - preferredAngle) <= tolerance)
					{
						break;
					}
					double scale = (lowerScale + upperScale) / 2d;
					totalAngle = CalculateTotalChildAngle(root, scale);
					if (totalAngle <= preferredAngle)
					{
						upperScale = scale;
						fits = true;
					}
					else
					{
						lowerScale = scale;
						fits = false;
					}
				}
				// The last round may have stored angles for a scale that did not fit. Recomputing
				// at upperScale makes the stored angles match the scale actually used.
				totalAngle = CalculateTotalChildAngle(root, upperScale);
				ScaleChildDistances(root, upperScale);
			}
			bool isOuterChild = true;
			// The spare angle is split over both sides of every child. For example, 340 preferred
			// with 260 used over 4 children gives 80/8=10, so each child gains 10 on each side. In
			// interleaved mode only the outer children take the share.
			double extraAngle = (preferredAngle - totalAngle) / (2 * root.OutDegree);
			foreach (zaldaNia.Layout.Graph.Node child in root.Successors)
			{
				if (!interleaved | isOuterChild)
				{
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					info.UpperAngle += extraAngle;
					info.LowerAngle += extraAngle;
				}
				isOuterChild = !isOuterChild;
			}
		}
		/// <summary>
		/// Starts at scale 1 and doubles until the children fit. For example, 1, 2, 4 stops at 4
		/// once the angles at 4 fit. The result is the upper bound for the bisection.
		/// </summary>
		private double FindUpperScaleBound([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double maxAngle, double currentAngle)
		{
			double scale = 1d;
			double angle = currentAngle;
			while (angle > maxAngle)
			{
				scale *= 2d;
				angle = CalculateTotalChildAngle(node, scale);
			}
			return scale;
		}
		/// <summary>
		/// Multiplies each child's distance from the parent by the final scale, so placement uses
		/// the same distances the angles were computed for.
		/// </summary>
		private void ScaleChildDistances([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double scale)
		{
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				GetNodeInfo(child).Distance *= scale;
			}
		}
		/// <summary>
		/// Reorders a node's out-edges. A custom comparison comes first, then node types, then
		/// interleaving, and then the ordering policy. A policy other than FromSketch, Compact or
		/// Symmetric leaves the order unchanged.
		/// </summary>
		internal virtual void SortChildren([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root)
		{
			System.Comparison<zaldaNia.Layout.Graph.Edge> comparison = (outEdgeComparisons == null) ? null : outEdgeComparisons[root];
			if (comparison != null)
			{
				root.SortOutEdges(comparison);
				return;
			}
			if (nodeTypeHandler != null)
			{
				SortChildrenByNodeType(root);
				return;
			}
			if (IsInterleaved(root))
			{
				SortInterleavedChildren(root);
				return;
			}
			if (this.ChildOrderingPolicy != zaldaNia.Layout.Tree.ChildOrderingPolicy.FromSketch)
			{
				if (this.ChildOrderingPolicy == zaldaNia.Layout.Tree.ChildOrderingPolicy.Compact)
				{
					SortChildrenCompact(root);
					return;
				}
				if (this.ChildOrderingPolicy == zaldaNia.Layout.Tree.ChildOrderingPolicy.Symmetric)
				{
					SortChildrenSymmetric(root);
					return;
				}
			}
			else
			{
				SortChildrenFromSketch(root);
			}
		}

		/// <summary>
		/// Returns the direction from one point to another in radians, in the range that Atan2
		/// gives, from -π to π.
		/// </summary>
		internal static double GetAngle([zaldaNia.Annotations.NotNull] zaldaNia.Geometry.PointD from, [zaldaNia.Annotations.NotNull] zaldaNia.Geometry.PointD to)
		{
			double x = to.X;
			double x2 = from.X;
			double dx = x - x2;
			double y = to.Y;
			double y2 = from.Y;
			double dy = y - y2;
			return System.Math.Atan2(dy, dx);
		}
		/// <summary>
		/// Orders children by their current direction seen from the node, measured from the
		/// direction toward the parent, or from π for the root.
		/// </summary>
		private static void SortChildrenFromSketch([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			RadialTreeLayout.SketchComparer comparer = new RadialTreeLayout.SketchComparer();
			comparer.Center = node.Layout.Center;
			zaldaNia.Geometry.PointD? parentCenter;
			if (node.InDegree <= 0)
			{
				parentCenter = default(zaldaNia.Geometry.PointD?);
			}
			else
			{
				parentCenter = new zaldaNia.Geometry.PointD?(node.FirstInEdge.Source.Layout.Center);
			}
			comparer.ReferenceAngle = (parentCenter.HasValue ? RadialTreeLayout.GetAngle(comparer.Center, parentCenter.Value) : 3.141592653589793);
			node.SortOutEdges(new System.Comparison<zaldaNia.Layout.Graph.Edge>(comparer.Compare));
		}
		/// <summary>
		/// Stable-sorts the out-edges with the node type comparer, then removes them all. It
		/// records runs of consecutive edges whose targets have the same Esl result, compared by
		/// reference. The runs are then reinserted one at a time; the order of Reinsert calls sets
		/// the new out-edge order.
		/// </summary>
		private void SortChildrenByNodeType([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			zaldaNia.Layout.Graph.LayoutGraph graph = node.Graph;
			bool interleaved = IsInterleaved(node);
			if (interleaved)
			{
				// Interleaved nodes set the handler's rsi to the interleaved comparison before
				// sorting.
				nodeTypeHandler.rsi = RadialTreeLayout.CreateInterleavedComparison(this);
			}
			zaldaNia.Layout.Graph.Edge[] edges = RadialTreeLayout.GetOutEdges(node);
			W3.ArrayOps.StableSort<zaldaNia.Layout.Graph.Edge>(edges, new System.Comparison<zaldaNia.Layout.Graph.Edge>(this.nodeTypeHandler.Compare));
			zaldaNia.Utils.YList<int> groupSizes = new zaldaNia.Utils.YList<int>();
			int groupSize = 0;
			object currentType = (edges.Length == 0) ? null : this.nodeTypeHandler.Esl(edges[0].Target);
			for (int i = 0; i < edges.Length; i++)
			{
				object type = this.nodeTypeHandler.Esl(edges[i].Target);
				if (type == currentType)
				{
					groupSize++;
				}
				else
				{
					groupSizes.Add(groupSize);
					groupSize = 1;
					currentType = type;
				}
				graph.Remove(edges[i]);
			}
			groupSizes.Add(groupSize);
			int start = 0;
			bool first = true;
			while (groupSizes.tRP != 0)
			{
				int count = groupSizes.Pop();
				int end = start + count;
				if (interleaved)
				{
					// Each reinsert helper returns the flag for the next run, so the reinsertion
					// pattern alternates from one run to the next.
					first = RadialTreeLayout.ReinsertInterleavedGroup(graph, edges, start, count, first);
				}
				else
				{
					first = RadialTreeLayout.ReinsertGroup(graph, edges, start, count, first);
				}
				start = end;
			}
		}
		/// <summary>
		/// Copies the out-edges into an array in their current order.
		/// </summary>
		private static zaldaNia.Layout.Graph.Edge[] GetOutEdges(zaldaNia.Layout.Graph.Node node)
		{
			zaldaNia.Layout.Graph.Edge[] edges = new zaldaNia.Layout.Graph.Edge[node.OutDegree];
			int index = 0;
			foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
			{
				edges[index] = edge;
				index++;
			}
			return edges;
		}
		/// <summary>
		/// Reinserts one run of sorted edges for an interleaved node. The four cases depend on
		/// whether this run uses the first pattern and whether it starts at an even position. The
		/// result is true only when first was false, so the patterns alternate.
		/// </summary>
		private static bool ReinsertInterleavedGroup([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] edges, int start, int count, bool first)
		{
			int end = start + count;
			bool evenStart = start % 2 == 0;
			int middle = end - 1 - count / 2;
			bool result = false;
			// For start 0 and count 5, middle is 2, so the order is e2, e4, e1, e3, e0. The lower
			// half goes to even positions and the upper half to odd ones.
			if (first && evenStart)
			{
				int upper = end - 1;
				for (int lower = middle; lower >= start; lower--)
				{
					graph.Reinsert(edges[lower]);
					if (upper > middle)
					{
						graph.Reinsert(edges[upper]);
					}
					upper--;
				}
			}
			else
			{
				// For start 1 and count 4, middle is 2, so the order is e4, e2, e3, e1.
				if (first)
				{
					middle = start + count / 2 - 1;
					int lower = middle;
					int upper = end - 1;
					while (upper > middle)
					{
						graph.Reinsert(edges[upper]);
						if (lower >= start)
						{
							graph.Reinsert(edges[lower]);
						}
						upper--;
						lower--;
					}
				}
				else
				{
					// For start 0 and count 5, middle is 2 and upper starts at 3, so the order is
					// e0, e3, e1, e4, and then the middle edge e2.
					if (evenStart)
					{
						middle = start + count / 2;
						int lower = start;
						int upper = middle + ((count % 2 != 0) ? 1 : 0);
						while (lower < middle)
						{
							graph.Reinsert(edges[lower]);
							graph.Reinsert(edges[upper]);
							upper++;
							lower++;
						}
						if (count % 2 != 0)
						{
							graph.Reinsert(edges[middle]);
						}
						result = true;
					}
					else
					{
						// For start 1 and count 4, middle is 3, so the order is e3, e1, e4, e2.
						middle = start + count / 2;
						for (int i = 0; i < (count + 1) / 2; i++)
						{
							int upper = middle + i;
							int lower = start + i;
							graph.Reinsert(edges[upper]);
							if (lower < middle)
							{
								graph.Reinsert(edges[lower]);
							}
						}
						result = true;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// With first set, edges are taken alternately from both ends: count 5 gives e0, e4, e1,
		/// e3, e2, and the result is false. Otherwise they spread out from the middle: count 5
		/// gives e2, e1, e3, e0, e4, and the result is true.
		/// </summary>
		private static bool ReinsertGroup([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] edges, int start, int count, bool first)
		{
			int end = start + count;
			if (first)
			{
				for (int i = 0; i < count; i++)
				{
					int lower = start + i;
					int upper = end - 1 - i;
					if (upper < lower)
					{
						break;
					}
					graph.Reinsert(edges[lower]);
					if (upper == lower)
					{
						break;
					}
					graph.Reinsert(edges[upper]);
				}
				return false;
			}
			int middle = start + (end - start) / 2;
			for (int j = 0; j < count; j++)
			{
				int index = middle + ((j % 2 == 0) ? (j / 2) : (-(j / 2 + 1)));
				if (index < end)
				{
					graph.Reinsert(edges[index]);
				}
			}
			return true;
		}
		/// <summary>
		/// Sorts the edges by ascending Extent and reinserts them from the middle outward. For 5
		/// edges the order is e2, e4, e1, e3, e0. The even (outer) positions get the three smallest
		/// extents, and the odd (inner) positions get the two largest.
		/// </summary>
		private void SortInterleavedChildren([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			zaldaNia.Layout.Graph.LayoutGraph graph = node.ownerGraph;
			zaldaNia.Layout.Graph.Edge[] edges = RadialTreeLayout.GetOutEdges(node);
			W3.ArrayOps.StableSort<zaldaNia.Layout.Graph.Edge>(edges, RadialTreeLayout.CreateInterleavedComparison(this));
			for (int i = 0; i < edges.Length; i++)
			{
				graph.Remove(edges[i]);
			}
			int middle = (edges.Length - 1) / 2;
			int lower = middle;
			int upper = edges.Length - 1;
			while (lower >= 0)
			{
				graph.Reinsert(edges[lower]);
				if (upper > middle)
				{
					graph.Reinsert(edges[upper]);
				}
				upper--;
				lower--;
			}
		}
		/// <summary>
		/// Sorts by subtree area and reinserts smallest, largest, next smallest and so on. For 5
		/// edges the order is e0, e4, e1, e3, e2, so large subtrees sit between small ones.
		/// </summary>
		private void SortChildrenCompact([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			zaldaNia.Layout.Graph.LayoutGraph graph = node.Graph;
			zaldaNia.Layout.Graph.Edge[] edges = RadialTreeLayout.GetOutEdges(node);
			W3.ArrayOps.StableSort<zaldaNia.Layout.Graph.Edge>(edges, RadialTreeLayout.CreateAreaComparison(this));
			for (int i = 0; i < edges.Length; i++)
			{
				graph.Remove(edges[i]);
			}
			for (int lower = 0; lower < edges.Length; lower++)
			{
				int upper = edges.Length - 1 - lower;
				if (upper < lower)
				{
					break;
				}
				graph.Reinsert(edges[lower]);
				if (upper == lower)
				{
					break;
				}
				graph.Reinsert(edges[upper]);
			}
		}
		/// <summary>
		/// Sorts by total sector angle, then reinserts the even indices going up and the odd
		/// indices going down. Five edges give e0, e2, e4, e3, e1, so the widest sectors sit in the
		/// middle.
		/// </summary>
		private void SortChildrenSymmetric([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			zaldaNia.Layout.Graph.LayoutGraph graph = node.Graph;
			zaldaNia.Layout.Graph.Edge[] edges = RadialTreeLayout.GetOutEdges(node);
			W3.ArrayOps.StableSort<zaldaNia.Layout.Graph.Edge>(edges, new System.Comparison<zaldaNia.Layout.Graph.Edge>(this.CompareSectorAngles));
			for (int i = 0; i < edges.Length; i++)
			{
				graph.Remove(edges[i]);
			}
			for (int i = 0; i < edges.Length; i += 2)
			{
				graph.Reinsert(edges[i]);
			}
			int index = edges.Length - 1;
			if (index % 2 == 0)
			{
				index--;
			}
			while (index > 0)
			{
				graph.Reinsert(edges[index]);
				index -= 2;
			}
		}
		/// <summary>
		/// Gets the preferred child sector angle for a given node.
		/// </summary>
		protected virtual double GetPreferredChildSectorAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root)
		{
			if (root.InDegree == 0)
			{
				return preferredRootSectorAngle;
			}
			if (root.OutDegree == 2)
			{
				return System.Math.Min(180d, preferredChildSectorAngle);
			}
			return preferredChildSectorAngle;
		}
		/// <summary>
		/// Returns the sum of the children's sector angles at the given scale. It also stores each
		/// child's UpperAngle and LowerAngle, which later steps read. Interleaved nodes are sent to
		/// CalculateInterleavedChildAngle.
		/// </summary>
		internal double CalculateTotalChildAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root, double scale = 1d)
		{
			if (IsInterleaved(root))
			{
				return CalculateInterleavedChildAngle(root, scale);
			}
			double total = 0d;
			foreach (zaldaNia.Layout.Graph.Edge edge in root.OutEdges)
			{
				zaldaNia.Layout.Graph.Node child = edge.Target;
				RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
				info.UpperAngle = GetUpperAngle(child, scale);
				info.LowerAngle = GetLowerAngle(child, scale);
				// With chain straightening, a single child's sector is made symmetric by using the
				// larger side on both sides.
				if (ChainStraighteningMode && root.OutDegree == 1 && info.LowerAngle != info.UpperAngle)
				{
					double maxAngle = System.Math.Max(info.LowerAngle, info.UpperAngle);
					info.LowerAngle = maxAngle;
					info.UpperAngle = maxAngle;
				}
				total += info.UpperAngle + info.LowerAngle;
			}
			// The node's own in-edge labels reserve a wedge. If the preferred angle plus that
			// wedge is over 360, for example 340 plus 30, the wedge is added to the outer side of
			// the first and last child, so the children keep clear of the labels.
			if (GetNodeInfo(root).EdgeLabelInfo != null)
			{
				double labelLowerAngle = GetNodeInfo(root).EdgeLabelInfo.LowerAngle;
				double labelUpperAngle = GetNodeInfo(root).EdgeLabelInfo.UpperAngle;
				double labelAngle = labelLowerAngle + labelUpperAngle;
				if (GetPreferredChildSectorAngle(root) + labelAngle > 360d)
				{
					zaldaNia.Layout.Graph.Node firstChild = root.FirstOutEdge.Target;
					zaldaNia.Layout.Graph.Node lastChild = root.LastOutEdge.Target;
					GetNodeInfo(firstChild).LowerAngle += labelLowerAngle;
					GetNodeInfo(lastChild).UpperAngle += labelUpperAngle;
					total += labelAngle;
				}
			}
			return total;
		}
		/// <summary>
		/// Only the outer children, at even positions, add sectors. An outer child's sector is
		/// widened to cover its inner neighbors, whose angles are computed farther out by the
		/// parent's Extent. The target of edge.Next adds its lower angle and the target of
		/// edge.Previous its upper angle. For example, a 20-degree child next to neighbors needing
		/// 14 and 10 gains 2 on each side.
		/// </summary>
		private double CalculateInterleavedChildAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node parent, double scale)
		{
			double total = 0d;
			bool isOuter = true;
			double extent = GetNodeInfo(parent).Extent;
			foreach (zaldaNia.Layout.Graph.Edge edge in parent.OutEdges)
			{
				if (isOuter)
				{
					zaldaNia.Layout.Graph.Node child = edge.Target;
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					info.UpperAngle = GetUpperAngle(child, scale);
					info.LowerAngle = GetLowerAngle(child, scale);
					double childAngle = info.LowerAngle + info.UpperAngle;
					zaldaNia.Layout.Graph.Edge previousEdge = edge.Next;
					double previousAngle = 0d;
					if (previousEdge != null)
					{
						previousAngle = ComputeLowerAngle(previousEdge.Target, scale, extent);
					}
					double neighborAngle = previousAngle;
					zaldaNia.Layout.Graph.Edge nextEdge = edge.Previous;
					if (nextEdge != null)
					{
						zaldaNia.Layout.Graph.Node nextChild = nextEdge.Target;
						neighborAngle = ComputeUpperAngle(nextChild, scale, extent) + previousAngle;
					}
					if (neighborAngle > childAngle)
					{
						double half = (neighborAngle - childAngle) / 2d;
						info.LowerAngle += half;
						info.UpperAngle += half;
					}
					total += info.UpperAngle + info.LowerAngle;
				}
				isOuter = !isOuter;
			}
			// With an even number of children the last one is an inner child with no outer child
			// after it, so its upper angle is added separately.
			if (parent.OutDegree % 2 == 0)
			{
				zaldaNia.Layout.Graph.Node lastChild = parent.LastOutEdge.Target;
				total += ComputeUpperAngle(lastChild, scale, extent);
			}
			if (GetNodeInfo(parent).EdgeLabelInfo != null)
			{
				double labelLowerAngle = GetNodeInfo(parent).EdgeLabelInfo.LowerAngle;
				double labelUpperAngle = GetNodeInfo(parent).EdgeLabelInfo.UpperAngle;
				double labelAngle = labelLowerAngle + labelUpperAngle;
				if (GetPreferredChildSectorAngle(parent) + labelAngle > 360d)
				{
					zaldaNia.Layout.Graph.Node firstChild = parent.FirstOutEdge.Target;
					zaldaNia.Layout.Graph.Node lastChild = parent.LastOutEdge.Target;
					GetNodeInfo(firstChild).LowerAngle += labelLowerAngle;
					GetNodeInfo(lastChild).UpperAngle += labelUpperAngle;
					total += labelAngle;
				}
			}
			return total;
		}
		/// <summary>
		/// A null node counts as not interleaved. This covers the root, which has no parent.
		/// </summary>
		private bool IsInterleaved([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			return node != null && GetNodeInfo(node).Interleaved;
		}
		private double GetUpperAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double scale)
		{
			return ComputeUpperAngle(node, scale, 0d);
		}
		/// <summary>
		/// The parent, or apex, lies on the line y=CenterY at x=-(Distance*scale+offset) in the
		/// hull's frame. The walk advances with uRy and stops at the first vertex where the slope
		/// from the apex no longer exceeds the next hull edge's slope, which is the tangent point.
		/// The result is that tangent's angle in degrees, with its sign flipped.
		/// </summary>
		private double ComputeUpperAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double scale, double offset)
		{
			RadialTreeLayout.NodeInfo info = GetNodeInfo(node);
			double centerY = info.CenterY;
			double apexX = -(info.Distance * scale + offset);
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull = info.Hull;
			double hullSlope = 0d;
			// Starting the apex slope above the hull slope forces at least one step.
			double apexSlope = hullSlope + 1d;
			zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = hull.FirstCell;
			zaldaNia.Geometry.PointD current = cell.Info;
			while (apexSlope > hullSlope)
			{
				zaldaNia.Geometry.PointD previous = current;
				cell = hull.uRy(cell);
				current = cell.Info;
				hullSlope = (current.Y - previous.Y) / (current.X - previous.X);
				apexSlope = (previous.Y - centerY) / (previous.X - apexX);
			}
			return -zaldaNia.Geometry.GeometryUtilities.ToDegrees(System.Math.Atan(apexSlope));
		}
		private double GetLowerAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double scale)
		{
			return ComputeLowerAngle(node, scale, 0d);
		}
		/// <summary>
		/// Works like ComputeUpperAngle but walks with hR5 and does not flip the sign. First it
		/// skips cells that share the first cell's X, so the first slope has a nonzero run. The
		/// apex slope starts below the hull slope to force a step.
		/// </summary>
		private double ComputeLowerAngle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double scale, double offset)
		{
			RadialTreeLayout.NodeInfo info = GetNodeInfo(node);
			double centerY = info.CenterY;
			double apexX = -(info.Distance * scale + offset);
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull = info.Hull;
			double hullSlope = 0d;
			double apexSlope = hullSlope - 1d;
			zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = hull.FirstCell;
			zaldaNia.Geometry.PointD previous;
			zaldaNia.Geometry.PointD current = cell.Info;
			while (cell.Next.Info.X == current.X)
			{
				cell = cell.Next;
				current = cell.Info;
			}
			while (apexSlope < hullSlope)
			{
				previous = current;
				cell = hull.hR5(cell);
				current = cell.Info;
				hullSlope = (current.Y - previous.Y) / (current.X - previous.X);
				apexSlope = (previous.Y - centerY) / (previous.X - apexX);
			}
			return zaldaNia.Geometry.GeometryUtilities.ToDegrees(System.Math.Atan(apexSlope));
		}
		/// <summary>
		/// Filter the roots with at least two children according to the presence of the data provider.
		/// </summary>
		private void MarkInterleavedNodes([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> itemData = graph.Context.GetItemData<bool>(RadialTreeLayout.InterleavedNodesDataKey);
			if (itemData == null)
			{
				return;
			}
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				if (node.OutDegree > 1)
				{
					GetNodeInfo(node).Interleaved = itemData[node];
				}
				else
				{
					GetNodeInfo(node).Interleaved = false;
				}
			}
		}
		/// <summary>
		/// Builds the node type comparer with the area comparison as its extra argument, calls ksM
		/// with the root and sets PsQ. This only happens when a node type map is registered.
		/// </summary>
		private void InitializeNodeTypeHandler([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root)
		{
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, object> itemData = graph.Context.GetItemData<object>(zaldaNia.Layout.LayoutKeys.NodeTypeDataKey);
			if (itemData != null)
			{
				nodeTypeHandler = new W3.TargetNodeTypeEdgeComparer(graph, itemData, RadialTreeLayout.CreateAreaComparison(this));
				this.nodeTypeHandler.ksM(root);
				nodeTypeHandler.PsQ = true;
			}
		}
		internal void SetNodeInfo([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, [zaldaNia.Annotations.NotNull] RadialTreeLayout.NodeInfo info)
		{
			nodeInfos[node.Index] = info;
		}
		/// <summary>
		/// A leaf's hull is a square whose side is twice the node radius, with the node center in
		/// the middle. For example, a 30x40 node with node distance 10 gets a side of 60 and a
		/// center at (30, 30). Extent is set to the side.
		/// </summary>
		internal void CreateLeafHull([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			RadialTreeLayout.NodeInfo info = GetNodeInfo(node);
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			double size = 2d * GetNodeRadius(node);
			hull.Add(new zaldaNia.Geometry.PointD());
			hull.Add(new zaldaNia.Geometry.PointD(0d, size));
			hull.Add(new zaldaNia.Geometry.PointD(size, size));
			hull.Add(new zaldaNia.Geometry.PointD(size, 0d));
			info.Hull = hull;
			info.CenterX = size / 2d;
			info.CenterY = size / 2d;
			info.Extent = size;
		}
		/// <summary>
		/// Leaves without integrated labels get the plain square. Any other node merges the label
		/// points already in its hull, a square of its radius around its center at the origin, and
		/// its children's hulls, which LayoutSubtree has already rotated into this frame. It then
		/// takes the convex hull. The hull is shifted so its bounding box starts at (0, 0), and
		/// CenterX and CenterY record where the node center ended up.
		/// </summary>
		private void ComputeSubtreeHull([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (node.OutDegree == 0 && !UsesIntegratedEdgeLabels() && !IsIntegratedNodeLabelPlacement())
			{
				CreateLeafHull(node);
				return;
			}
			RadialTreeLayout.NodeInfo info = GetNodeInfo(node);
			double radius = GetNodeRadius(node);
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> points = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			if (info.Hull != null)
			{
				points.Splice(info.Hull);
			}
			points.Add(new zaldaNia.Geometry.PointD(-radius, -radius));
			points.Add(new zaldaNia.Geometry.PointD(-radius, radius));
			points.Add(new zaldaNia.Geometry.PointD(radius, -radius));
			points.Add(new zaldaNia.Geometry.PointD(radius, radius));
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				RadialTreeLayout.NodeInfo childInfo = GetNodeInfo(child);
				points.Splice(childInfo.Hull);
			}
			System.Collections.Generic.List<zaldaNia.Geometry.PointD> hullPoints = System.Linq.Enumerable.ToList<zaldaNia.Geometry.PointD>(zaldaNia.Geometry.GeometryUtilities.GetConvexHull(points));
			double minX = 1.7976931348623157E+308;
			double minY = 1.7976931348623157E+308;
			double maxX = -1.7976931348623157E+308;
			double maxY = -1.7976931348623157E+308;
			for (int i = 0; i < hullPoints.Count; i++)
			{
				zaldaNia.Geometry.PointD point = hullPoints[i];
				if (point.X < minX)
				{
					minX = point.X;
				}
				if (point.X > maxX)
				{
					maxX = point.X;
				}
				if (point.Y < minY)
				{
					minY = point.Y;
				}
				if (point.Y > maxY)
				{
					maxY = point.Y;
				}
			}
			// The root has no predecessor, so parent is null and IsInterleaved is false for it.
			zaldaNia.Layout.Graph.Node parent = node.GetPredecessorCursor().Ok ? node.FirstPredecessor : null;
			if (IsInterleaved(parent))
			{
				// Under an interleaved parent, Extent becomes the distance from the point (minX,
				// 0) to the farthest hull point. InterleavedComparer reads it, and inner children
				// are pushed out by it.
				double maxDistance = 0d;
				zaldaNia.Geometry.PointD reference = new zaldaNia.Geometry.PointD(minX, 0d);
				zaldaNia.Geometry.PointD farthest = reference;
				foreach (zaldaNia.Geometry.PointD point in hullPoints)
				{
					double distance = System.Math.Sqrt((point.X - reference.X) * (point.X - reference.X) + (point.Y - reference.Y) * (point.Y - reference.Y));
					if (distance > maxDistance)
					{
						maxDistance = distance;
						farthest = point;
					}
				}
				info.Extent = new W3.MutableVector2D(farthest.X - minX, farthest.Y).Length();
			}
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			foreach (zaldaNia.Geometry.PointD point in hullPoints)
			{
				hull.Add(new zaldaNia.Geometry.PointD(point.X - minX, point.Y - minY));
			}
			info.Hull = hull;
			info.CenterX = -minX;
			info.CenterY = -minY;
		}
		/// <summary>
		/// Horizontal always gives true, RayLike gives true only with more than one child, and
		/// every other mode gives true for any node that has children.
		/// </summary>
		private bool HasHorizontalLabels([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (this.NodeLabelPlacement == zaldaNia.Layout.RadialNodeLabelPlacement.Horizontal)
			{
				return true;
			}
			if (this.NodeLabelPlacement == zaldaNia.Layout.RadialNodeLabelPlacement.RayLike)
			{
				return node.OutDegree > 1;
			}
			return node.OutDegree != 0;
		}
		/// <summary>
		/// Measures the stacked label block and stores it in LabelInfo. Horizontal labels add no
		/// hull points. A non-horizontal leaf label sits past the node radius, away from the
		/// parent: with radius 20, spacing 4, width 50 and height 16 it spans x from 24 to 74 and y
		/// ±8, and its distance is 49. A single-child node's label is centered on the node and
		/// pushes the child out by half the label width.
		/// </summary>
		private void AddNodeLabelHull([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double radius, zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull)
		{
			zaldaNia.Layout.Graph.NodeLabel[] labels = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.NodeLabel>(node.Labels);
			if (labels.Length != 0)
			{
				double totalHeight = 0d;
				double maxWidth = 0d;
				for (int i = 0; i < labels.Length; i++)
				{
					zaldaNia.Geometry.SizeD size = labels[i].GetLabelSize();
					totalHeight += size.Height;
					if (i > 0)
					{
						totalHeight += nodeLabelSpacing;
					}
					double width = size.Width;
					if (width > maxWidth)
					{
						maxWidth = width;
					}
				}
				bool horizontal = HasHorizontalLabels(node);
				double distance = 0d;
				if (!horizontal)
				{
					double halfHeight = totalHeight / 2d;
					if (node.OutDegree == 0)
					{
						hull.Add(new zaldaNia.Geometry.PointD(radius + nodeLabelSpacing + maxWidth, halfHeight));
						hull.Add(new zaldaNia.Geometry.PointD(radius + nodeLabelSpacing + maxWidth, -halfHeight));
						hull.Add(new zaldaNia.Geometry.PointD(radius + nodeLabelSpacing, halfHeight));
						hull.Add(new zaldaNia.Geometry.PointD(radius + nodeLabelSpacing, -halfHeight));
						distance = radius + nodeLabelSpacing + maxWidth / 2d;
					}
					else
					{
						if (node.OutDegree == 1)
						{
							double halfWidth = maxWidth / 2d;
							hull.Add(new zaldaNia.Geometry.PointD(halfWidth, halfHeight));
							hull.Add(new zaldaNia.Geometry.PointD(halfWidth, -halfHeight));
							hull.Add(new zaldaNia.Geometry.PointD(-halfWidth, halfHeight));
							hull.Add(new zaldaNia.Geometry.PointD(-halfWidth, -halfHeight));
							RadialTreeLayout.NodeInfo childInfo = GetNodeInfo(node.FirstSuccessor);
							childInfo.Distance += halfWidth;
						}
					}
				}
				GetNodeInfo(node).LabelInfo = new RadialTreeLayout.NodeLabelInfo(maxWidth, totalHeight, distance, horizontal);
			}
		}
		/// <summary>
		/// Places the stacked labels using the final centers. Non-horizontal labels are turned so
		/// that up is the unit normal of the line to the parent, and the block is moved along that
		/// line by the stored distance minus half the width difference. Labels are stacked from the
		/// top: heights 10 and 12 with spacing 4 put the centers at +8 and -7.
		/// </summary>
		private void PlaceNodeLabels([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			RadialTreeLayout.NodeLabelInfo labelInfo = GetNodeInfo(node).LabelInfo;
			if (labelInfo == null)
			{
				return;
			}
			W3.MutableVector2D up = new W3.MutableVector2D(0d, 1d);
			W3.MutableVector2D toParent = null;
			double distance = labelInfo.GetDistance();
			double width = labelInfo.GetWidth();
			bool horizontal = labelInfo.IsHorizontal();
			zaldaNia.Geometry.PointD center = node.Layout.Center;
			zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
			if (inEdge != null && !horizontal)
			{
				toParent = new W3.MutableVector2D(node.Layout.Center, inEdge.Source.Layout.Center);
				up = W3.MutableVector2D.UnitNormal(toParent);
			}
			double offset = labelInfo.GetHeight() / 2d;
			foreach (zaldaNia.Layout.Graph.NodeLabel label in node.Labels)
			{
				zaldaNia.Geometry.OrientedRectangle rectangle = new zaldaNia.Geometry.OrientedRectangle(label.Layout);
				W3.RectangleOps.SetUpVector(rectangle, -up.GetX(), -up.GetY());
				if (!horizontal && toParent != null)
				{
					toParent.Normalize();
					double shift = distance - (width - rectangle.Width) / 2d;
					if (shift > 0d)
					{
						toParent.Scale(shift);
						center = W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)node.Layout.Center, toParent);
					}
				}
				W3.MutableVector2D direction = new W3.MutableVector2D(up);
				double labelOffset = offset - rectangle.Height / 2d;
				if (labelOffset == 0d)
				{
					rectangle.Center = center;
				}
				else
				{
					direction.Scale(labelOffset);
					rectangle.Center = W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)center, direction);
				}
				offset -= rectangle.Height;
				offset -= nodeLabelSpacing;
				label.Layout = rectangle;
			}
		}
		/// <summary>
		/// Reserves room for the labels of a node's in-edge. The room lies between the node and its
		/// parent, on the negative x side of the local frame. It starts past any part of the
		/// existing hull that sticks out beyond half the node width on that side. The placement
		/// rounds go from the target side to the source side, and each label is taken in the first
		/// round whose placement matches, or in the first round when it has no placement. Left and
		/// right stacks grow along the edge, and on-edge labels continue past the longer of the
		/// two.
		/// </summary>
		private void AddEdgeLabelHull([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, double radius, zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> hull)
		{
			zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
			if (inEdge == null)
			{
				return;
			}
			zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> labelPoints = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			zaldaNia.Layout.Graph.EdgeLabel[] labels = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.EdgeLabel>(inEdge.Labels);
			bool reversed = reversedEdges[inEdge];
			if (labels.Length == 0)
			{
				return;
			}
			zaldaNia.Layout.LabelAlongEdgePlacements[] placements = new zaldaNia.Layout.LabelAlongEdgePlacements[]
			{
				zaldaNia.Layout.LabelAlongEdgePlacements.AtTargetPort,
				zaldaNia.Layout.LabelAlongEdgePlacements.AtTarget,
				zaldaNia.Layout.LabelAlongEdgePlacements.AtCenter,
				zaldaNia.Layout.LabelAlongEdgePlacements.Anywhere,
				zaldaNia.Layout.LabelAlongEdgePlacements.AtSource,
				zaldaNia.Layout.LabelAlongEdgePlacements.AtSourcePort
			};
			System.Collections.Generic.IList<zaldaNia.Layout.Graph.EdgeLabel> leftLabels = new System.Collections.Generic.List<zaldaNia.Layout.Graph.EdgeLabel>(2);
			System.Collections.Generic.IList<zaldaNia.Layout.Graph.EdgeLabel> rightLabels = new System.Collections.Generic.List<zaldaNia.Layout.Graph.EdgeLabel>(2);
			System.Collections.Generic.IList<zaldaNia.Layout.Graph.EdgeLabel> centeredLabels = new System.Collections.Generic.List<zaldaNia.Layout.Graph.EdgeLabel>(2);
			System.Collections.Generic.IList<int> leftIndices = new System.Collections.Generic.List<int>(2);
			System.Collections.Generic.IList<int> rightIndices = new System.Collections.Generic.List<int>(2);
			System.Collections.Generic.IList<int> centeredIndices = new System.Collections.Generic.List<int>(2);
			RadialTreeLayout.EdgeLabelInfo labelInfo = new RadialTreeLayout.EdgeLabelInfo(labels.Length, inEdge);
			double distance = edgeLabelSpacing;
			if (hull != null && hull.tRP != 0)
			{
				double minX = 0d;
				using (System.Collections.Generic.IEnumerator<zaldaNia.Geometry.PointD> enumerator = hull.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						double x = enumerator.Current.X;
						if (x < minX)
						{
							minX = x;
						}
					}
				}
				if (minX < 0d)
				{
					double overhang = -minX - node.Layout.Width / 2d;
					if (overhang > 0d)
					{
						distance += overhang;
					}
				}
			}
			System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.EdgeLabel> handledLabels = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.EdgeLabel>();
			for (int i = 0; i < placements.Length; i++)
			{
				leftLabels.Clear();
				rightLabels.Clear();
				centeredLabels.Clear();
				leftIndices.Clear();
				rightIndices.Clear();
				centeredIndices.Clear();
				for (int j = 0; j < labels.Length; j++)
				{
					zaldaNia.Layout.Graph.EdgeLabel label = labels[j];
					if (!handledLabels.Contains(label))
					{
						zaldaNia.Layout.EdgeLabelPreferredPlacement preferredPlacement = label.PreferredPlacement;
						zaldaNia.Layout.LabelAlongEdgePlacements placementAlongEdge = preferredPlacement.PlacementAlongEdge;
						// A label with no placement bits matches the first round.
						if (placementAlongEdge == 0 || (placementAlongEdge & placements[i]) != 0)
						{
							handledLabels.Add(label);
							if (preferredPlacement.AllowsOnEdge())
							{
								centeredLabels.Add(label);
								centeredIndices.Add(j);
							}
							else
							{
								// Reversing the edge swaps which side is left, so the side check
								// is XORed with the reversed flag.
								if (preferredPlacement.AllowsLeftOfEdge() ^ reversed)
								{
									leftLabels.Add(label);
									leftIndices.Add(j);
								}
								else
								{
									rightLabels.Add(label);
									rightIndices.Add(j);
								}
							}
						}
					}
				}
				// The distance carries over between rounds, so labels taken in later rounds sit
				// farther toward the source end.
				double leftDistance = distance;
				double rightDistance = distance;
				for (int k = 0; k < leftLabels.Count; k++)
				{
					if (leftDistance > 0d)
					{
						leftDistance += edgeLabelSpacing;
					}
					zaldaNia.Geometry.SizeD size = leftLabels[k].Size;
					// With radius 20 and spacing 4, the first left label 30 wide gets an offset x
					// of 20+8+15=43. The 8 comes from the starting spacing plus one spacing step,
					// and the negative y puts it on the left.
					zaldaNia.Geometry.PointD offset = new zaldaNia.Geometry.PointD(radius + leftDistance + size.Width * 0.5, -size.Height * 0.5);
					labelInfo.SetOffset(leftIndices[k], offset);
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + leftDistance), -size.Height));
					leftDistance += size.Width;
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + leftDistance), -size.Height));
				}
				for (int k = 0; k < rightLabels.Count; k++)
				{
					if (rightDistance > 0d)
					{
						rightDistance += edgeLabelSpacing;
					}
					zaldaNia.Geometry.SizeD size = rightLabels[k].Size;
					zaldaNia.Geometry.PointD offset = new zaldaNia.Geometry.PointD(radius + rightDistance + size.Width * 0.5, size.Height * 0.5);
					labelInfo.SetOffset(rightIndices[k], offset);
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + rightDistance), size.Height));
					rightDistance += size.Width;
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + rightDistance), size.Height));
				}
				distance = System.Math.Max(leftDistance, rightDistance);
				for (int k = 0; k < centeredLabels.Count; k++)
				{
					if (distance > 0d)
					{
						distance += edgeLabelSpacing;
					}
					zaldaNia.Geometry.SizeD size = centeredLabels[k].Size;
					zaldaNia.Geometry.PointD offset = new zaldaNia.Geometry.PointD(radius + distance + size.Width * 0.5, 0d);
					labelInfo.SetOffset(centeredIndices[k], offset);
					double halfHeight = size.Height * 0.5;
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + distance), halfHeight));
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + distance), -halfHeight));
					distance += size.Width;
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + distance), halfHeight));
					labelPoints.Add(new zaldaNia.Geometry.PointD(-(radius + distance), -halfHeight));
				}
			}
			// For nodes with children, the steepest label point slope m seen from the node center
			// gives a symmetric wedge with a half-angle of atan(m) in degrees.
			// CalculateTotalChildAngle reads it when the child sectors would otherwise reach that
			// far around.
			if (node.OutDegree > 0)
			{
				double maxPositiveSlope = 4.94065645841247E-324;
				double maxNegativeSlope = 4.94065645841247E-324;
				for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = labelPoints.FirstCell; cell.Next != null; cell = cell.Next)
				{
					zaldaNia.Geometry.PointD point = cell.Info;
					double slope = point.Y / point.X;
					if (slope > 0d && slope > maxPositiveSlope)
					{
						maxPositiveSlope = slope;
					}
					else
					{
						if (slope < 0d && System.Math.Abs(slope) > maxNegativeSlope)
						{
							maxNegativeSlope = System.Math.Abs(slope);
						}
					}
				}
				double maxSlope = System.Math.Max(maxPositiveSlope, maxNegativeSlope);
				double halfAngle = zaldaNia.Geometry.GeometryUtilities.ToDegrees(W3.MutableVector2D.AngleBetween(new W3.MutableVector2D(1d, -maxSlope), new W3.MutableVector2D(1d, maxSlope))) / 2d;
				labelInfo.LowerAngle = halfAngle;
				labelInfo.UpperAngle = halfAngle;
			}
			// A new list is only local, so these points reach the node's hull only when the
			// caller's list was non-null.
			if (hull == null)
			{
				hull = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			}
			hull.Splice(labelPoints);
			GetNodeInfo(node).EdgeLabelInfo = labelInfo;
		}
		/// <summary>
		/// Turns each stored offset into a label box using the final centers of the node and its
		/// parent. The y offset moves the box along the normal to the edge and the negated x offset
		/// moves it along the edge line. The boxes are kept in EdgeLabelInfo until
		/// ApplyEdgeLabelLayouts writes them to the labels.
		/// </summary>
		private void PlaceEdgeLabels([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (node.InDegree == 0)
			{
				return;
			}
			zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
			zaldaNia.Layout.Graph.EdgeLabel[] labels = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToArray<zaldaNia.Layout.Graph.EdgeLabel>(inEdge.Labels);
			if (labels.Length == 0)
			{
				return;
			}
			RadialTreeLayout.EdgeLabelInfo labelInfo = GetNodeInfo(node).EdgeLabelInfo;
			if (labelInfo != null && labelInfo.Offsets != null)
			{
				W3.MutableVector2D toParent = new W3.MutableVector2D(node.Layout.Center, inEdge.Source.Layout.Center);
				W3.MutableVector2D up = W3.MutableVector2D.UnitNormal(toParent);
				toParent.Normalize();
				for (int i = 0; i < labels.Length; i++)
				{
					zaldaNia.Geometry.OrientedRectangle rectangle = new zaldaNia.Geometry.OrientedRectangle(labels[i].Layout);
					double offsetY = labelInfo.GetOffset(i).Y;
					zaldaNia.Geometry.PointD anchor;
					if (offsetY == 0d)
					{
						anchor = node.Layout.Center;
					}
					else
					{
						W3.MutableVector2D sideDirection = new W3.MutableVector2D(up);
						sideDirection.Scale(offsetY);
						anchor = W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)node.Layout.Center, sideDirection);
					}
					W3.RectangleOps.SetUpVector(rectangle, -up.GetX(), -up.GetY());
					double offsetX = -labelInfo.GetOffset(i).X;
					if (offsetX == 0d)
					{
						rectangle.Center = anchor;
					}
					else
					{
						W3.MutableVector2D alongDirection = new W3.MutableVector2D(toParent);
						alongDirection.Scale(offsetX);
						rectangle.Center = W3.MutableVector2D.MovePoint((zaldaNia.Geometry.IPoint)anchor, alongDirection);
					}
					labelInfo.SetLayout(i, rectangle);
				}
			}
		}
		/// <summary>
		/// A single child and the Compact policy need no alignment. The other policies only add to
		/// child distances before the children are placed.
		/// </summary>
		private void AlignChildren([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (node.OutDegree == 1)
			{
				return;
			}
			if (this.ChildAlignmentPolicy == zaldaNia.Layout.Tree.ChildAlignmentPolicy.Compact)
			{
				return;
			}
			if (this.ChildAlignmentPolicy == zaldaNia.Layout.Tree.ChildAlignmentPolicy.Disk)
			{
				AlignChildrenDisk(node);
			}
			if (this.ChildAlignmentPolicy == zaldaNia.Layout.Tree.ChildAlignmentPolicy.SameCenter)
			{
				AlignChildrenSameCenter(node);
			}
			if (this.ChildAlignmentPolicy == zaldaNia.Layout.Tree.ChildAlignmentPolicy.Smart)
			{
				AlignChildrenSmart(node);
			}
		}
		/// <summary>
		/// innerOffset is how far a child's hull reaches toward the parent beyond the child's own
		/// disk. Adding the maximum minus each offset puts the inner rim of every child's disk at
		/// the same radius when the children start at equal distances. For example, offsets 0 and
		/// 15 shift the first child by 15 and the second by 0.
		/// </summary>
		private void AlignChildrenDisk([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			double[] innerOffsets = new double[node.OutDegree];
			double maxOuter = 0d;
			double maxInner = 0d;
			double minOuter = 1.7976931348623157E+308;
			int index = 0;
			bool interleaved = IsInterleaved(node);
			bool isOuter = true;
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				double innerOffset = GetNodeInfo(child).CenterX - GetNodeRadius(child);
				innerOffsets[index] = innerOffset;
				if (isOuter)
				{
					if (innerOffset > maxOuter)
					{
						maxOuter = innerOffset;
					}
					if (innerOffset < minOuter)
					{
						minOuter = innerOffset;
					}
				}
				else
				{
					if (innerOffset > maxInner)
					{
						maxInner = innerOffset;
					}
				}
				index++;
				isOuter = !isOuter;
			}
			// When no child's hull reaches past its disk, the children are already aligned.
			if (0.0 == maxOuter && 0.0 == maxInner)
			{
				return;
			}
			index = 0;
			// In interleaved mode the outer children are aligned among themselves. The inner
			// children are then pushed out by the outer range plus their own alignment, which
			// keeps them beyond the outer ring.
			if (interleaved)
			{
				isOuter = true;
				double outerRange = maxOuter - minOuter;
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					if (isOuter)
					{
						RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
						info.Distance += maxOuter - innerOffsets[index];
					}
					index++;
					isOuter = !isOuter;
				}
				index = 0;
				isOuter = true;
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					if (!isOuter)
					{
						RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
						info.Distance += outerRange + (maxInner - innerOffsets[index]);
					}
					index++;
					isOuter = !isOuter;
				}
			}
			else
			{
				maxOuter = System.Math.Max(maxOuter, maxInner);
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					info.Distance += maxOuter - innerOffsets[index];
					index++;
				}
			}
			innerOffsets = null;
		}
		/// <summary>
		/// Like AlignChildrenDisk, but it aligns the node centers given by CenterX instead of the
		/// disk rims, so the children's centers sit on a common circle.
		/// </summary>
		private void AlignChildrenSameCenter([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			double maxOuter = 0d;
			double maxInner = 0d;
			double minOuter = 1.7976931348623157E+308;
			bool interleaved = IsInterleaved(node);
			bool isOuter = true;
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				double centerX = GetNodeInfo(child).CenterX;
				if (isOuter)
				{
					if (centerX > maxOuter)
					{
						maxOuter = centerX;
					}
					if (centerX < minOuter)
					{
						minOuter = centerX;
					}
				}
				else
				{
					if (centerX > maxInner)
					{
						maxInner = centerX;
					}
				}
				isOuter = !isOuter;
			}
			isOuter = true;
			if (interleaved)
			{
				double outerRange = maxOuter - minOuter;
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					if (isOuter)
					{
						RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
						info.Distance += maxOuter - info.CenterX;
					}
					isOuter = !isOuter;
				}
				isOuter = true;
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					if (!isOuter)
					{
						RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
						info.Distance += outerRange + (maxInner - info.CenterX);
					}
					isOuter = !isOuter;
				}
				return;
			}
			maxOuter = System.Math.Max(maxOuter, maxInner);
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
				info.Distance += maxOuter - info.CenterX;
			}
		}
		/// <summary>
		/// Interleaved nodes use disk alignment. Otherwise the targets are the centers of children
		/// with at most one child, and any child whose center sits closer is pushed out to match.
		/// Children whose centers sit farther out are never pulled in.
		/// </summary>
		private void AlignChildrenSmart([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (IsInterleaved(node))
			{
				AlignChildrenDisk(node);
				return;
			}
			double maxCenterX = 0d;
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				if (child.OutDegree <= 1)
				{
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					double centerX = info.CenterX;
					if (centerX > maxCenterX)
					{
						maxCenterX = centerX;
					}
				}
			}
			foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
			{
				RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
				double shift = maxCenterX - info.CenterX;
				if (shift > 0d)
				{
					info.Distance += shift;
				}
			}
		}
		/// <summary>
		/// Adds all label points and label infos first, so every hull and angle calculation sees
		/// them when the second pass lays out each subtree bottom-up. The abort controller is
		/// checked before each pass.
		/// </summary>
		private void LayoutSubtrees([zaldaNia.Annotations.NotNull] zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nodes)
		{
			abortController.Check();
			foreach (zaldaNia.Layout.Graph.Node node in nodes)
			{
				if (IsIntegratedNodeLabelPlacement())
				{
					AddNodeLabelHull(node, GetNodeRadius(node), GetNodeInfo(node).Hull);
				}
				if (UsesIntegratedEdgeLabels())
				{
					AddEdgeLabelHull(node, GetNodeRadius(node), GetNodeInfo(node).Hull);
				}
			}
			abortController.Check();
			foreach (zaldaNia.Layout.Graph.Node node in nodes)
			{
				LayoutSubtree(node);
			}
		}
		/// <summary>
		/// Fits the children's sectors, applies alignment, and then walks the children clockwise
		/// from startAngle. Each child's hull is moved out by its distance and turned to the center
		/// of its sector. For 340 degrees the start angle is 170, which leaves a 20-degree gap
		/// around 180, where the parent edge runs. For example, a first child with a lower angle of
		/// 20 is turned to 150 degrees. Finally the node's own hull is built.
		/// </summary>
		private void LayoutSubtree([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			if (node.OutDegree > 0)
			{
				CalculateChildSectors(node);
				AlignChildren(node);
				bool interleaved = IsInterleaved(node);
				double extent = 0d;
				if (interleaved)
				{
					extent = GetNodeInfo(node).Extent;
				}
				bool isInner = false;
				double usedAngle = 0d;
				double startAngle = 180d - (360d - GetPreferredChildSectorAngle(node)) / 2d;
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					// Inner children of an interleaved node are pushed out by the node's Extent,
					// which places them beyond the outer ring.
					if (interleaved && isInner)
					{
						info.Distance += extent;
					}
					double angle = zaldaNia.Geometry.GeometryUtilities.ToRadians(startAngle - usedAngle - (info.LowerAngle + info.ExtraAngle));
					isInner = !isInner;
					usedAngle += info.GetTotalAngle();
					double sin = System.Math.Sin(angle);
					double cos = System.Math.Cos(angle);
					for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = info.Hull.FirstCell; cell != null; cell = cell.Next)
					{
						zaldaNia.Geometry.PointD point = cell.Info;
						point = new zaldaNia.Geometry.PointD(point.X + info.Distance, point.Y - info.CenterY);
						double x = point.X;
						double y = point.Y;
						cell.Info = new zaldaNia.Geometry.PointD(x * cos - sin * y, x * sin + cos * y);
					}
					// From here on, CenterX and CenterY hold the child's center relative to this
					// node in this node's frame, not the center inside the child's own hull.
					double distance = info.CenterX + info.Distance;
					double offsetY = 0d;
					info.CenterX = distance * cos - offsetY * sin;
					info.CenterY = distance * sin + offsetY * cos;
				}
			}
			ComputeSubtreeHull(node);
		}
		/// <summary>
		/// The root goes to the origin, and children are visited top-down with a stack. A node's
		/// relative child offsets were computed with its own parent on the negative x axis, so they
		/// are rotated by the direction from the parent to the node. For example, with the parent
		/// at (0,0) and the node at (0,100), the rotation is π/2, so a child offset of (50,0) lands
		/// at (0,150).
		/// </summary>
		private void AssignCoordinates([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node root)
		{
			root.Layout.SetCenter(0d, 0d);
			zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> stack = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(root);
			while (stack.tRP != 0)
			{
				zaldaNia.Layout.Graph.Node node = stack.Pop();
				zaldaNia.Geometry.PointD center = node.Layout.Center;
				double rotation = 0d;
				if (node.InDegree > 0)
				{
					zaldaNia.Geometry.PointD parentCenter = node.FirstPredecessor.Layout.Center;
					rotation = 3.141592653589793 + System.Math.Atan2(parentCenter.Y - center.Y, parentCenter.X - center.X);
				}
				foreach (zaldaNia.Layout.Graph.Node child in node.Successors)
				{
					RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
					if (rotation != 0d)
					{
						double cos = System.Math.Cos(rotation);
						double sin = System.Math.Sin(rotation);
						double centerX = info.CenterX * cos - sin * info.CenterY;
						double centerY = info.CenterX * sin + cos * info.CenterY;
						info.CenterX = centerX;
						info.CenterY = centerY;
					}
					child.Layout.SetCenter(center.X + info.CenterX, center.Y + info.CenterY);
					// Leaves have no children whose offsets need turning, so they are not pushed.
					if (child.OutDegree > 0)
					{
						stack.Push(child);
					}
				}
			}
		}
		/// <summary>
		/// With overlaps allowed the radius is the mean of the half width and half height;
		/// otherwise it is half the diagonal. Half the minimum node distance is then added. A 30x40
		/// node with distance 10 gets 17.5+5=22.5 or 25+5=30.
		/// </summary>
		private double GetNodeRadius([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node)
		{
			double radius;
			if (AllowOverlaps)
			{
				zaldaNia.Layout.Graph.NodeLayout layout = node.Layout;
				radius = (layout.Width + layout.Height) / 4d;
			}
			else
			{
				zaldaNia.Layout.Graph.NodeLayout layout2 = node.Layout;
				double width = layout2.Width;
				double height = layout2.Height;
				radius = System.Math.Sqrt(width * width + height * height) / 2d;
			}
			return radius + 0.5 * minimumNodeDistance;
		}
		/// <summary>
		/// Wraps an AreaComparer that is bound to this layout in a Comparison delegate.
		/// </summary>
		private static System.Comparison<zaldaNia.Layout.Graph.Edge> CreateAreaComparison(RadialTreeLayout layout)
		{
			RadialTreeLayout.AreaComparer comparer = new RadialTreeLayout.AreaComparer();
			comparer.Layout = layout;
			return new System.Comparison<zaldaNia.Layout.Graph.Edge>(comparer.Compare);
		}
		private static System.Comparison<zaldaNia.Layout.Graph.Edge> CreateInterleavedComparison(RadialTreeLayout layout)
		{
			RadialTreeLayout.InterleavedComparer comparer = new RadialTreeLayout.InterleavedComparer();
			comparer.Layout = layout;
			return new System.Comparison<zaldaNia.Layout.Graph.Edge>(comparer.Compare);
		}
		/// <summary>
		/// Orders edges by the total sector angle of their targets, ascending.
		/// </summary>
		private int CompareSectorAngles([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge first, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge second)
		{
			return W3.IEnumerableExtensions.Compare(this.GetNodeInfo(first.Target).GetTotalAngle(), this.GetNodeInfo(second.Target).GetTotalAngle());
		}
		private bool IsConsiderNodeLabels()
		{
			return this.NodeLabelPlacement == zaldaNia.Layout.RadialNodeLabelPlacement.Consider;
		}
		private bool IsIntegratedNodeLabelPlacement()
		{
			zaldaNia.Layout.RadialNodeLabelPlacement placement = this.NodeLabelPlacement;
			return placement == zaldaNia.Layout.RadialNodeLabelPlacement.Horizontal
				|| placement == zaldaNia.Layout.RadialNodeLabelPlacement.RayLike
				|| placement == zaldaNia.Layout.RadialNodeLabelPlacement.RayLikeLeaves;
		}
		private bool UsesIntegratedEdgeLabels()
		{
			return this.EdgeLabelPlacement == zaldaNia.Layout.EdgeLabelPlacement.Integrated;
		}
		/// <summary>
		/// Per-node working state. Hull is the subtree outline in the node's local frame, and
		/// Distance is how far the hull starts from the parent along the ray. CenterX and CenterY
		/// first give the node center inside its hull; after the parent's LayoutSubtree they give
		/// the offset from the parent, which AssignCoordinates then rotates.
		/// </summary>
		internal sealed class NodeInfo
		{
			internal NodeInfo(double distance)
			{
				this.LabelInfo = null;
				this.EdgeLabelInfo = null;
				this.Distance = distance;
				this.Hull = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
			}
			/// <summary>
			/// Returns the full sector width of this node as seen from its parent.
			/// </summary>
			public double GetTotalAngle()
			{
				return this.UpperAngle + this.LowerAngle + this.ExtraAngle;
			}
			internal zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> Hull;
			public double UpperAngle;
			public double LowerAngle;
			public double ExtraAngle;
			public double Distance;
			internal double Extent;
			internal bool Interleaved;
			internal RadialTreeLayout.NodeLabelInfo LabelInfo;
			internal RadialTreeLayout.EdgeLabelInfo EdgeLabelInfo;
			internal double CenterX;
			internal double CenterY;
		}
		/// <summary>
		/// Stores per-label offsets and final boxes for one edge, indexed like the edge's label
		/// list. In an offset, x runs along the edge toward the parent and y runs to the side. The
		/// setters ignore an index out of range, but GetOffset does not check its index.
		/// </summary>
		internal sealed class EdgeLabelInfo
		{
			internal EdgeLabelInfo(int labelCount, zaldaNia.Layout.Graph.Edge edge)
			{
				this.Offsets = new zaldaNia.Geometry.PointD[labelCount];
				this.Layouts = new zaldaNia.Geometry.OrientedRectangle[labelCount];
				this.Edge = edge;
			}
			internal void SetOffset(int index, zaldaNia.Geometry.PointD offset)
			{
				if (index >= 0 && index < this.Offsets.Length)
				{
					this.Offsets[index] = offset;
				}
			}
			internal void SetLayout(int index, zaldaNia.Geometry.OrientedRectangle layout)
			{
				if (index >= 0 && index < this.Layouts.Length)
				{
					this.Layouts[index] = layout;
				}
			}
			internal zaldaNia.Geometry.PointD GetOffset(int index)
			{
				return this.Offsets[index];
			}
			internal zaldaNia.Geometry.PointD[] Offsets;
			internal zaldaNia.Geometry.OrientedRectangle[] Layouts;
			internal zaldaNia.Layout.Graph.Edge Edge;
			internal double LowerAngle;
			internal double UpperAngle;
		}
		/// <summary>
		/// Describes a node's stacked label block. The distance is non-zero only for ray-like leaf
		/// labels.
		/// </summary>
		internal sealed class NodeLabelInfo
		{
			internal NodeLabelInfo(double width, double height, double distance, bool horizontal)
			{
				this.width = width;
				this.height = height;
				this.distance = distance;
				this.horizontal = horizontal;
			}
			internal double GetDistance()
			{
				return this.distance;
			}
			internal double GetWidth()
			{
				return this.width;
			}
			internal double GetHeight()
			{
				return this.height;
			}
			internal bool IsHorizontal()
			{
				return this.horizontal;
			}
			private readonly double width;
			private readonly double height;
			private readonly double distance;
			private readonly bool horizontal;
		}
		/// <summary>
		/// Adds 2π to any angle below the reference, so all angles are measured forward from the
		/// reference. Compare returns 1 when the first angle is smaller, so a sort puts children in
		/// descending order of that angle.
		/// </summary>
		private sealed class SketchComparer
		{
			internal int Compare(zaldaNia.Layout.Graph.Edge o1, zaldaNia.Layout.Graph.Edge o2)
			{
				zaldaNia.Geometry.PointD center = o1.Target.Layout.Center;
				zaldaNia.Geometry.PointD center2 = o2.Target.Layout.Center;
				double angle = RadialTreeLayout.GetAngle(this.Center, center);
				if (angle < this.ReferenceAngle)
				{
					angle += 6.283185307179586;
				}
				double angle2 = RadialTreeLayout.GetAngle(this.Center, center2);
				if (angle2 < this.ReferenceAngle)
				{
					angle2 += 6.283185307179586;
				}
				int result;
				if (angle < angle2)
				{
					result = 1;
				}
				else
				{
					if (angle > angle2)
					{
						result = -1;
					}
					else
					{
						result = 0;
					}
				}
				return result;
			}
			public zaldaNia.Geometry.PointD Center;
			public double ReferenceAngle;
		}
		/// <summary>
		/// Areas within 1000 of each other count as equal, and those ties are broken by total
		/// sector angle. For example, 5000 and 5800 tie on area and are ordered by their angles.
		/// </summary>
		private sealed class AreaComparer
		{
			internal int Compare(zaldaNia.Layout.Graph.Edge o1, zaldaNia.Layout.Graph.Edge o2)
			{
				zaldaNia.Layout.Graph.Node target = o1.Target;
				zaldaNia.Layout.Graph.Node target2 = o2.Target;
				double area = this.Layout.subtreeAreas[target];
				double area2 = this.Layout.subtreeAreas[target2];
				if (area > area2 + 1000d)
				{
					return 1;
				}
				if (area + 1000d < area2)
				{
					return -1;
				}
				return W3.IEnumerableExtensions.Compare(this.Layout.GetNodeInfo(target).GetTotalAngle(), this.Layout.GetNodeInfo(target2).GetTotalAngle());
			}
			public RadialTreeLayout Layout;
		}
		/// <summary>
		/// Orders edges by their targets' Extent, ascending. Equal extents are ordered by total
		/// sector angle.
		/// </summary>
		private sealed class InterleavedComparer
		{
			internal int Compare(zaldaNia.Layout.Graph.Edge o1, zaldaNia.Layout.Graph.Edge o2)
			{
				double extent = this.Layout.GetNodeInfo(o1.Target).Extent;
				double extent2 = this.Layout.GetNodeInfo(o2.Target).Extent;
				if (extent > extent2)
				{
					return 1;
				}
				if (extent < extent2)
				{
					return -1;
				}
				return W3.IEnumerableExtensions.Compare(this.Layout.GetNodeInfo(o1.Target).GetTotalAngle(), this.Layout.GetNodeInfo(o2.Target).GetTotalAngle());
			}
			public RadialTreeLayout Layout;
		}
	}
}

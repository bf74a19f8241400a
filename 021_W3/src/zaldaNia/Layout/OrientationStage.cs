#region Using directives

using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Layout.Tree;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using EdgeLabelPreferredPlacement = zaldaNia.Layout.EdgeLabelPreferredPlacement;
using zaldaNia.Layout.Graph;

#endregion

namespace zaldaNia.Layout
{
	/// <summary>
	/// A layout stage that handles the orientation of the core algorithm's output.
	/// </summary>
	/// <remarks>
	/// <para>
	/// All major layout algorithms are implemented for a top-to-bottom orientation. This class computes a 
	/// layout in the desired orientation for any main layout algorithm inserted into the layout pipeline.
	/// </para>
	/// <para>
	/// If the orientation of the layout is not top-to-bottom, this stage preprocesses the input graph (rotation/reflection).
	/// After the core algorithm each of the graphs contents will be rotated back to the desired layout orientation.
	/// </para>
	/// <para>
	/// Node sides like those used in the orthogonal layout style are reflected consistently with rotation and reflection.
	/// </para>
	/// <para>
	/// In all cases edge bends are preserved to reflect the new node positions as good as possible.
	/// </para>
	/// </remarks>
	/// <seealso cref="CoreLayout"/>
	/// <seealso cref="Orientation"/>
	/// <seealso cref="MirroredOrientations"/>
	/// <seealso cref="SearchOrientationStage(ILayoutAlgorithm)"/>
	public class OrientationStage : LayoutStageBase
	{
		//the key to which an OrientationStage instance in the layout context is bound to
		[NotNull]
		internal static readonly ValueDataKey<OrientationStage> OrientationStageKey = W3.bXdP.xXgc;

		private W3.DefaultingHashMap<W3.EQJ, EdgeLabelPreferredPlacement> preferredEdgeSideTable;
		private IMapper<EdgeLabelPreferredPlacement, EdgeLabelPreferredPlacement> preferredPlacementResultCache;


		/// <summary>
		/// Creates an instance with a given core layout algorithm and orientation.
		/// </summary>
		/// <param name="coreLayout">Layout algorithm to use as core.</param>
		/// <param name="orientation">The final orientation to generate by this algorithm.</param>
		public OrientationStage([CanBeNull] ILayoutAlgorithm coreLayout = null,
			LayoutOrientation orientation = LayoutOrientation.TopToBottom) : base(coreLayout)
		{
			Orientation = orientation;
		}

		/// <summary>
		/// The actions that restore the original data of the graph after the core layout has been executed.
		/// </summary>
		private readonly List<System.Action> changeListeners = new List<System.Action>();

		/// <summary>
		/// The desired target layout orientation.
		/// </summary>
		private LayoutOrientation orientation = LayoutOrientation.TopToBottom;

		/// <summary>
		/// The orientations for which the layout is mirrored.
		/// </summary>
		private MirroredOrientations mirroredOrientations = MirroredOrientations.BottomToTop;

		/// <summary>
		/// The way edge labels are handled.
		/// </summary>
		private OrientationStageEdgeLabelPlacement orientationStageEdgeLabelPlacement =
			OrientationStageEdgeLabelPlacement.Consider;



		/// <summary>
		/// Searches the layout stage for this type in the given layout algorithm.
		/// </summary>
		/// <param name="ila">The layout algorithm.</param>
		/// <returns>A layout stage of this type or <c>null</c> if no stage could be found.</returns>
		internal static OrientationStage SearchOrientationStage(ILayoutAlgorithm ila)
		{
			LayoutStageStack layoutStageStack = null;
			if (ila is CircularLayout)
			{
				layoutStageStack = ((CircularLayout) ila).LayoutStages;
			}
			else if (ila is CompactDiskLayout)
			{
				layoutStageStack = ((CompactDiskLayout) ila).LayoutStages;
			}
			else if (ila is W3.SingleCycleLayout)
			{
				layoutStageStack = ((W3.SingleCycleLayout) ila).LayoutStages;
			}
			else if (ila is RadialGroupLayout)
			{
				layoutStageStack = ((RadialGroupLayout) ila).LayoutStages;
			}
			else if (ila is HierarchicalLayout)
			{
				layoutStageStack = ((HierarchicalLayout) ila).LayoutStages;
			}
			else if (ila is W3.OrganicLayoutCore)
			{
				layoutStageStack = ((W3.OrganicLayoutCore) ila).AgyN;
			}
			else if (ila is W3.MultilevelForceLayout)
			{
				layoutStageStack = ((W3.MultilevelForceLayout) ila).LayoutStages;
			}
			else if (ila is W3.ForceDirectedLayoutCore)
			{
				layoutStageStack = ((W3.ForceDirectedLayoutCore) ila).Stages;
			}
			else if (ila is OrganicLayout)
			{
				layoutStageStack = ((OrganicLayout) ila).LayoutStages;
			}
			else if (ila is W3.OrthogonalGroupGridLayout)
			{
				layoutStageStack = ((W3.OrthogonalGroupGridLayout) ila).E24E;
			}
			else if (ila is W3.OrthogonalLayoutCore)
			{
				layoutStageStack = ((W3.OrthogonalLayoutCore) ila).Workflow;
			}
			else if (ila is W3.O2Id)
			{
				layoutStageStack = ((W3.O2Id) ila).Q2IO;
			}
			else if (ila is W3.OrthogonalLayoutAlgorithm)
			{
				layoutStageStack = ((W3.OrthogonalLayoutAlgorithm) ila).LayoutStages;
			}
			else if (ila is OrthogonalLayout)
			{
				layoutStageStack = ((OrthogonalLayout) ila).LayoutStages;
			}
			else if (ila is RadialLayout)
			{
				layoutStageStack = ((RadialLayout) ila).LayoutStages;
			}
			else if (ila is SeriesParallelLayout)
			{
				layoutStageStack = ((SeriesParallelLayout) ila).LayoutStages;
			}
			else if (ila is RadialTreeLayout)
			{
				layoutStageStack = ((RadialTreeLayout) ila).LayoutStages;
			}
			else if (ila is W3.ContourTreeLayout)
			{
				layoutStageStack = ((W3.ContourTreeLayout) ila).Gph;
			}
			else if (ila is TreeLayout)
			{
				layoutStageStack = ((TreeLayout) ila).LayoutStages;
			}

			return layoutStageStack != null ? layoutStageStack.Get<OrientationStage>() : null;
		}


		/// <summary>
		/// Returns the installed orientation stage from the given graph.
		/// </summary>
		/// <param name="graph">The graph to search for and return the installed orientation stage.</param>
		internal static OrientationStage GetInstalledStage(LayoutGraph graph)
		{
			return graph.Context.GetData<OrientationStage>(OrientationStageKey);
		}

		/// <summary>
		/// Gets or sets the desired target layout orientation.
		/// </summary>
		/// <value>A value from the enum <see cref="LayoutOrientation"/>. Default value is <see cref="LayoutOrientation.TopToBottom"/>.</value>
		/// <seealso cref="MirroredOrientations"/>
		public LayoutOrientation Orientation
		{
			get { return orientation; }
			set { orientation = value; }
		}

		/// <summary>
		/// Specifies for which orientations the layout returned by calling the core layout should
		/// be mirrored.
		/// </summary>
		/// <exception cref="System.ArgumentException">If the value is not empty but contains none of the orientations.</exception>
		/// <value>The mirrored orientations. Default value is <see cref="zaldaNia.Layout.MirroredOrientations.BottomToTop"/>
		/// </value>
		/// <seealso cref="Orientation"/>
		public MirroredOrientations MirroredOrientations
		{
			get { return mirroredOrientations; }
			set
			{
				// A non-empty value must contain at least one of the four orientation bits (mask
				// 15). Zero is still allowed and means that nothing is mirrored.
				if (value != 0 && ((int) value & 15) == 0)
				{
					throw new System.ArgumentException();
				}
				mirroredOrientations = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating how to handle edge labels.
		/// </summary>
		/// <value>The edge label placement strategy. Default setting is <see cref="OrientationStageEdgeLabelPlacement.Consider"/>.</value>
		/// <seealso cref="OrientationStageEdgeLabelPlacement"/>
		public OrientationStageEdgeLabelPlacement EdgeLabelPlacement
		{
			get { return orientationStageEdgeLabelPlacement; }
			set { orientationStageEdgeLabelPlacement = value; }
		}


		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
		{
			// The stage already bound in the context is saved here and put back at the end. This
			// lets nested orientation stages each restore the outer one instead of leaving this
			// instance bound.
			OrientationStage orientationStage = GetInstalledStage(graph);
			// While the core layout runs, this instance is bound in the context so that
			// GetInstalledStage returns it.
			graph.Context.AddData(OrientationStageKey, this);

			LayoutGrid layoutGrid = W3.GraphPathHelpers.GetLayoutGrid(graph);
			if (layoutGrid != null)
			{
				layoutGrid.RevertOrientationTransformation(this);
			}

			// Both tables live only for one run. They are created fresh here and cleared after
			// CompleteOrientationChange, so nothing carries over between runs.
			preferredEdgeSideTable = new W3.DefaultingHashMap<W3.EQJ, EdgeLabelPreferredPlacement>();
			preferredPlacementResultCache =
				zaldaNia.Utils.Mappers.CreateMapper<EdgeLabelPreferredPlacement, EdgeLabelPreferredPlacement>();

			// The order matters here. Data is converted to top-to-bottom before the core layout
			// and converted back after it, even when there is no core layout, so the coordinates
			// always return to the caller's orientation.
			PrepareOrientationChange(graph);
			if (CoreLayout != null)
			{
				ApplyCoreLayout(graph);
			}
			CompleteOrientationChange(graph);

			preferredEdgeSideTable = null;
			preferredPlacementResultCache = null;

			if (layoutGrid != null)
			{
				layoutGrid.ApplyOrientationTransformation(this);
			}

			// Restore the previous binding, or remove the key if none existed, so the context ends
			// up as it was before this stage ran.
			if (orientationStage != null)
			{
				graph.Context.AddData(OrientationStageKey, orientationStage);
			}
			else
			{
				graph.Context.Remove<OrientationStage>(OrientationStageKey);
			}
		}

		/// <summary>
		/// Checks whether or not the orientation specified in the parameter is within
		/// the mirrored orientations.
		/// </summary>
		/// <param name="layoutOrientation">The orientation to check.</param>
		internal bool IsMirrored(LayoutOrientation layoutOrientation)
		{
			bool flag = false;
			switch (layoutOrientation)
			{
				case LayoutOrientation.TopToBottom:
					flag = (int) (MirroredOrientations &
					              MirroredOrientations.TopToBottom) != 0;
					break;
				case LayoutOrientation.RightToLeft:
					flag = (int) (MirroredOrientations &
					              MirroredOrientations.RightToLeft) != 0;
					break;
				case LayoutOrientation.BottomToTop:
					flag = (int) (MirroredOrientations &
					              MirroredOrientations.BottomToTop) != 0;
					break;
				case LayoutOrientation.LeftToRight:
					flag = (int) (MirroredOrientations &
					              MirroredOrientations.LeftToRight) != 0;
					break;
				default:
					flag = false;
					break;
			}

			return flag;
		}

		/// <summary>
		/// Adjusts the coordinates of all relevant data types in the given graph for a true top to bottom
		/// layout algorithm.
		/// </summary>
		/// <remarks>
		/// The method is invoked by <see cref="ApplyLayoutImpl"/> <em>before</em> the core algorithm is executed.
		/// </remarks>
		protected internal virtual void PrepareOrientationChange([NotNull] LayoutGraph graph)
		{
			// Node layouts must be rotated before everything else. Ports, bends and labels are
			// converted with the same point transform, so they stay consistent with the nodes.
			RotateRelevantData(graph);
			PrepareEdgeData(graph);
			PrepareEdgePortCandidates(graph);
			PrepareNodePortCandidates(graph);
			PrepareLabels(graph);
			PrepareNodeMargins(graph);
			PrepareGroupNodeMargins(graph);
			PrepareMinimumGroupNodeSizes(graph);
		}


		/// <summary>
		/// Replaces the minimum group node sizes by sizes converted to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph whose data is converted.</param>
		private void PrepareMinimumGroupNodeSizes(LayoutGraph graph)
		{
			IMapper<zaldaNia.Layout.Graph.Node, SizeD?> originalMinSizeMapper =
				graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
			if (originalMinSizeMapper != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey,
							originalMinSizeMapper));

				// The mapper is replaced by a read-only getter that converts on each lookup. A
				// null size stays null.
				graph.Context.AddItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey,
					new DataGetter<zaldaNia.Layout.Graph.Node, SizeD?>(node =>
						{
							SizeD? minSize = originalMinSizeMapper[node];
							return minSize == null ? (SizeD?) null : ConvertRegionSizeFrom(minSize.Value);
						}), (DataSetter<zaldaNia.Layout.Graph.Node, SizeD?>) null);
			}
		}

		/// <summary>
		/// Replaces the group node paddings by paddings converted to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph whose data is converted.</param>
		private void PrepareGroupNodeMargins(LayoutGraph graph)
		{
			IMapper<zaldaNia.Layout.Graph.Node, InsetsD?> originalGroupMarginsMapper =
				graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			// Group paddings are replaced only when the first check on the graph passes and a
			// padding mapper exists.
			if (W3.GraphPathHelpers.HasLayoutGrid(graph) && originalGroupMarginsMapper != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey,
							originalGroupMarginsMapper));


				graph.Context.AddItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey,
					new DataGetter<zaldaNia.Layout.Graph.Node, InsetsD?>(node =>
						{
							InsetsD? margins = originalGroupMarginsMapper[node];

							// A null padding stays null, which keeps "no value" distinct from zero
							// insets.
							return margins == null
								? (InsetsD?) null
								: NodeOrientationFallback(margins.Value);
						}), (DataSetter<zaldaNia.Layout.Graph.Node, InsetsD?>) null);
			}
		}

		/// <summary>
		/// Replaces the node margins by margins converted to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph whose data is converted.</param>
		private void PrepareNodeMargins(LayoutGraph graph)
		{
			IMapper<zaldaNia.Layout.Graph.Node, InsetsD?> originalNodeMathesMapper =
				graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);

			if (originalNodeMathesMapper != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey,
							originalNodeMathesMapper));


				graph.Context.AddItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey,
					new DataGetter<zaldaNia.Layout.Graph.Node, InsetsD?>(node =>
						{
							InsetsD? margins = originalNodeMathesMapper[node];
							// The margins are converted lazily through a getter. The original
							// mapper is put back after the layout.
							return margins == null
								? (InsetsD?) null
								: ConvertMargins(margins.Value);
						}), (DataSetter<zaldaNia.Layout.Graph.Node, InsetsD?>) null);
			}
		}


		/// <summary>
		/// Prepares the sizes and positions of the node layouts for a layout algorithm
		/// with top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph containing the node layouts.</param>
		private void RotateRelevantData(LayoutGraph graph)
		{
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				// The center is read before the size swap, so the node keeps the same center while
				// its dimensions change.
				PointD center = node.Layout.Center;
				if (Orientation == LayoutOrientation.LeftToRight ||
				    Orientation == LayoutOrientation.RightToLeft)
				{
					NodeLayout layout = node.Layout;
					// For horizontal orientations, width and height are exchanged because the core
					// algorithm sees the graph turned by a quarter.
					layout.SetSize(layout.Height, layout.Width);
				}
				// Only the center is transformed. Corner positions are derived from it after the
				// swap, which keeps the node's box correct.
				PointD newCenter = ConvertPointToTTB(center);
				node.Layout.SetCenter(newCenter.X, newCenter.Y);
			}
		}

		/// <summary>
		/// Called after the core algorithm was executed.
		/// </summary>
		protected internal virtual void CompleteOrientationChange([NotNull] LayoutGraph graph)
		{
			ReconvertRelevantData(graph);
			ReconvertEdgeData(graph);
			ReconvertLabels(graph);

			// The restore actions run only after all coordinates have been converted back.
			// Clearing the list afterwards stops a later run from replaying stale restores.
			foreach (System.Action action in changeListeners)
			{
				action();
			}
			changeListeners.Clear();
		}


		/// <summary>
		/// Converts the sizes and positions of the node layouts back from the top-to-bottom orientation
		/// to the desired orientation.
		/// </summary>
		/// <param name="graph">The graph containing the node layouts.</param>
		private void ReconvertRelevantData(LayoutGraph graph)
		{
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				// This is the exact inverse of RotateRelevantData: the center is read first, the
				// size is swapped back, and the center is then moved with the inverse transform.
				PointD center = node.Layout.Center;
				if (Orientation == LayoutOrientation.LeftToRight ||
				    Orientation == LayoutOrientation.RightToLeft)
				{
					NodeLayout layout = node.Layout;
					layout.SetSize(layout.Height, layout.Width);
				}
				PointD newCenter = TransformPointFromTTB(center);
				node.Layout.SetCenter(newCenter.X, newCenter.Y);
			}
		}


		/// <summary>
		/// Converts the port offsets and bends of all edges back to the desired orientation.
		/// </summary>
		/// <param name="graph">The graph containing the edges.</param>
		private void ReconvertEdgeData(LayoutGraph graph)
		{
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				PointD originalSourcePortOffset = edge.SourcePortOffset;
				edge.SourcePortOffset = TransformPointFromTTB(originalSourcePortOffset);

				PointD originalTargetPortOffset = edge.TargetPortOffset;
				edge.TargetPortOffset = TransformPointFromTTB(originalTargetPortOffset);

				foreach (Bend bend in edge.Bends)
				{
					PointD originalLocation = TransformPointFromTTB(bend.Location);
					bend.Location = originalLocation;
				}
			}
		}

		/// <summary>
		/// Converts the port offsets and bends of all edges to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph containing the edges.</param>
		private void PrepareEdgeData(LayoutGraph graph)
		{
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				PointD originalSourcePortOffset = edge.SourcePortOffset;
				edge.SourcePortOffset = ConvertPointToTTB(originalSourcePortOffset);

				PointD originalTargetPortOffset = edge.TargetPortOffset;
				edge.TargetPortOffset = ConvertPointToTTB(originalTargetPortOffset);

				foreach (Bend bend in edge.Bends)
				{
					PointD originalLocation = ConvertPointToTTB(bend.Location);
					bend.Location = originalLocation;
				}
			}
		}

		/// <summary>
		/// true converts to top-to-bottom and false converts back. This lets one label routine
		/// serve both directions.
		/// </summary>
		private PointD ConvertPoint(PointD pointD, bool convert)
		{
			return convert ? ConvertPointToTTB(pointD) : TransformPointFromTTB(pointD);
		}

		/// <summary>
		/// Converts the given point from the current specified layout orientation to
		/// the TopToBottom orientation.
		/// </summary>
		/// <param name="pointD">The coordinates to convert.</param>
		/// <returns>The converted coordinates.</returns>
		internal PointD ConvertPointToTTB(PointD pointD)
		{
			// Mirrored transforms are reflections, so each one is its own inverse. That is why the
			// mirrored cases here match those in TransformPointFromTTB. Example: mirrored
			// LeftToRight maps (3,5) to (5,3), and applying it again returns (3,5).
			if (IsMirrored(Orientation))
			{
				switch (Orientation)
				{
					case LayoutOrientation.TopToBottom:
						return new PointD(-pointD.X, pointD.Y);
					case LayoutOrientation.LeftToRight:
						return new PointD(pointD.Y, pointD.X);
					case LayoutOrientation.RightToLeft:
						return new PointD(-pointD.Y, -pointD.X);
					case LayoutOrientation.BottomToTop:
						return new PointD(pointD.X, -pointD.Y);
				}
			}
			else
			{
				// The unmirrored cases are quarter-turn rotations or a half-turn. Example:
				// LeftToRight maps (3,5) to (-5,3), and TransformPointFromTTB maps (-5,3) back to
				// (3,5).
				switch (Orientation)
				{
					case LayoutOrientation.TopToBottom:
						return pointD;
					case LayoutOrientation.LeftToRight:
						return new PointD(-pointD.Y, pointD.X);
					case LayoutOrientation.RightToLeft:
						return new PointD(pointD.Y, -pointD.X);
					case LayoutOrientation.BottomToTop:
						return new PointD(-pointD.X, -pointD.Y);
				}
			}

			// An orientation value outside the four known cases leaves the point unchanged.
			return pointD;
		}

		/// <summary>
		/// Converts the given point from TopToBottom to the current specified layout
		/// orientation.
		/// </summary>
		/// <param name="pointD">The coordinates to convert.</param>
		/// <returns>The converted coordinates.</returns>
		internal PointD TransformPointFromTTB(PointD pointD)
		{
			if (IsMirrored(Orientation))
			{
				switch (Orientation)
				{
					case LayoutOrientation.TopToBottom:
						return new PointD(-pointD.X, pointD.Y);
					case LayoutOrientation.LeftToRight:
						return new PointD(pointD.Y, pointD.X);
					case LayoutOrientation.RightToLeft:
						return new PointD(-pointD.Y, -pointD.X);
					case LayoutOrientation.BottomToTop:
						return new PointD(pointD.X, -pointD.Y);
				}
			}
			else
			{
				switch (Orientation)
				{
					case LayoutOrientation.TopToBottom:
						return pointD;
					case LayoutOrientation.LeftToRight:
						// This is the inverse of the matching case in ConvertPointToTTB. Any
						// change to one method must be mirrored in the other, or round trips will
						// drift.
						return new PointD(pointD.Y, -pointD.X);
					case LayoutOrientation.RightToLeft:
						return new PointD(-pointD.Y, pointD.X);
					case LayoutOrientation.BottomToTop:
						return new PointD(-pointD.X, -pointD.Y);
				}
			}

			return pointD;
		}


		/// <summary>
		/// Converts the given port sides to the top-to-bottom orientation.
		/// </summary>
		/// <param name="sideOriginal">The port sides to convert.</param>
		/// <returns>The converted port sides.</returns>
		private PortSides ConvertPortSides(PortSides sideOriginal)
		{
			int[] lowerNibblePermutation;
			int upperBits;
			if (IsMirrored(Orientation))
			{
				switch (Orientation)
				{
					case LayoutOrientation.LeftToRight:
						lowerNibblePermutation = MirroredLeftToRightSides;
						break;
					case LayoutOrientation.BottomToTop:
						lowerNibblePermutation = MirroredBottomToTopSides;
						break;
					case LayoutOrientation.RightToLeft:
						lowerNibblePermutation = MirroredRightToLeftSides;
						break;
					default:
						lowerNibblePermutation = MirroredTopToBottomSides;
						break;
				}

				// Bits 6 and 7 are shifted down to an index 0..3 so that the table can swap them.
				// Example: 0x40 gives index 1, which becomes 0x80.
				int highestBits = ((int) sideOriginal & 192) >> 6;
				// In mirrored mode, bits 4 and 5 are kept as they are and bits 6 and 7 are
				// exchanged. In the non-mirrored branch all four upper bits are kept unchanged.
				upperBits = ((int) sideOriginal & 48) | SwappedHighestSideBits[highestBits];
			}
			else
			{
				switch (Orientation)
				{
					case LayoutOrientation.LeftToRight:
						lowerNibblePermutation = LeftToRightSides;
						break;
					case LayoutOrientation.BottomToTop:
						lowerNibblePermutation = BottomToTopSides;
						break;
					case LayoutOrientation.RightToLeft:
						lowerNibblePermutation = RightToLeftSides;
						break;
					default:
						// An unmirrored TopToBottom layout needs no conversion, so the sides are
						// returned unchanged and no table is read.
						return sideOriginal;
				}

				upperBits = (int) sideOriginal & 240;
			}

			// Only the lower four bits go through the permutation table. Every table has 16
			// entries, so any value of the nibble is a valid index.
			int lowerNibble = (int) sideOriginal & 15;
			int newLower = lowerNibblePermutation[lowerNibble];
			return (PortSides) (upperBits | newLower);
		}

		/// <summary>
		/// Converts all labels back to the desired orientation.
		/// </summary>
		/// <param name="graph">The graph containing the labels.</param>
		private void ReconvertLabels(LayoutGraph graph)
		{
			ConvertLabels(graph, false);
		}


		/// <summary>
		/// Replaces the source and target port candidates of the edges by candidates converted to the
		/// top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph containing the edges.</param>
		private void PrepareEdgePortCandidates(LayoutGraph graph)
		{
			// The original mapper is restored after the layout. The converted candidates go into a
			// new map, so the caller's candidate objects are never modified.
			IMapper<zaldaNia.Layout.Graph.Edge, EdgePortCandidates> edgeMapSources =
				graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
			if (edgeMapSources != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<EdgePortCandidates>(
							EdgePortCandidates.SourcePortCandidatesDataKey, edgeMapSources));

				W3.Myk<zaldaNia.Layout.Graph.Edge, EdgePortCandidates> edgeDataMap
					= new W3.Myk<zaldaNia.Layout.Graph.Edge, EdgePortCandidates>();

				graph.Context.AddItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey,
					(IMapper<zaldaNia.Layout.Graph.Edge, EdgePortCandidates>) edgeDataMap);

				foreach (zaldaNia.Layout.Graph.Edge e in graph.Edges)
				{
					// An edge without candidates keeps null in the new map.
					var edgePortCandidates = edgeMapSources[e];
					edgeDataMap[e] = PrepareEdgePortCandidates(edgePortCandidates);
				}
			}


			IMapper<zaldaNia.Layout.Graph.Edge, EdgePortCandidates> EdgeMapTargets =
				graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
			if (EdgeMapTargets != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<EdgePortCandidates>(
							EdgePortCandidates.TargetPortCandidatesDataKey, EdgeMapTargets));

				W3.Myk<zaldaNia.Layout.Graph.Edge, EdgePortCandidates> edgeDataMap
					= new W3.Myk<zaldaNia.Layout.Graph.Edge, EdgePortCandidates>();

				graph.Context.AddItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey,
					(IMapper<zaldaNia.Layout.Graph.Edge, EdgePortCandidates>) edgeDataMap);

				foreach (zaldaNia.Layout.Graph.Edge e in graph.Edges)
				{
					var edgePortCandidates = EdgeMapTargets[e];
					edgeDataMap[e] = PrepareEdgePortCandidates(edgePortCandidates);
				}
			}
		}

		private EdgePortCandidates PrepareEdgePortCandidates(EdgePortCandidates edgePortCandidates)
		{
			if (edgePortCandidates == null)
			{
				return null;
			}

			// A new candidate list is built, so the original candidates stay untouched for the
			// restore.
			return new EdgePortCandidates(
				edgePortCandidates.portCandidates.Select(lpc => PrepareLayoutPortCandidate(lpc)).ToList());
		}

		private LayoutPortCandidate PrepareLayoutPortCandidate(LayoutPortCandidate oldPortCandidate)
		{
			// Candidates are returned as they are only for an unmirrored TopToBottom layout. Every
			// other case rebuilds them with converted sides.
			if (Orientation == LayoutOrientation.TopToBottom &&
			    (MirroredOrientations & MirroredOrientations.TopToBottom) == 0)
			{
				return oldPortCandidate;
			}

			PortSides side = ConvertPortSides(oldPortCandidate.Side);
			// Only fixed-offset candidates carry an offset, which has to be moved like a point.
			// Other candidate types only need their side converted.
			if (oldPortCandidate.Type == PortCandidateType.FixedOffset)
			{
				PointD offset = ConvertPointToTTB(oldPortCandidate.Offset);
				return LayoutPortCandidate.CreateFixed(side, new PointD?(offset), oldPortCandidate.Cost,
					oldPortCandidate.Capacity, oldPortCandidate.MatchingId);
			}
			else
			{
				return oldPortCandidate.WithSide(side);
			}
		}


		/// <summary>
		/// Replaces the port candidates of the nodes by candidates converted to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph containing the nodes.</param>
		private void PrepareNodePortCandidates(LayoutGraph graph)
		{
			IMapper<zaldaNia.Layout.Graph.Node, NodePortCandidates> originalMapper =
				graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
			if (originalMapper != null)
			{
				changeListeners.Add(
					() =>
						graph.Context.AddItemData<NodePortCandidates>(
							NodePortCandidates.NodePortCandidatesDataKey, originalMapper));

				W3.Myk<zaldaNia.Layout.Graph.Node, NodePortCandidates> newMapper
					= new W3.Myk<zaldaNia.Layout.Graph.Node, NodePortCandidates>();

				graph.Context.AddItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey,
					(IMapper<zaldaNia.Layout.Graph.Node, NodePortCandidates>) newMapper);

				foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
				{
					var oldCandidates = originalMapper[node];
					newMapper[node] = PrepareNodePortCandidates(oldCandidates);
				}
			}
		}

		private NodePortCandidates PrepareNodePortCandidates(NodePortCandidates candidates)
		{
			if (candidates == null)
			{
				return null;
			}

			// A new collection is built in the same order as the old one, so the original
			// candidates remain unchanged.
			NodePortCandidates newCandidates = new NodePortCandidates();
			foreach (LayoutPortCandidate oldPortCandidate in candidates.Candidates)
			{
				newCandidates.hTI(PrepareLayoutPortCandidate(oldPortCandidate));
			}

			return newCandidates;
		}


		/// <summary>
		/// Converts all labels to the top-to-bottom orientation.
		/// </summary>
		/// <param name="graph">The graph containing the labels.</param>
		private void PrepareLabels(LayoutGraph graph)
		{
			ConvertLabels(graph, true);
		}

		/// <summary>
		/// Converts the node labels and, if edge labels are considered, the edge labels.
		/// </summary>
		/// <param name="graph">The graph containing the labels.</param>
		/// <param name="convert"><c>true</c> to convert to the top-to-bottom orientation, <c>false</c> to convert back.</param>
		private void ConvertLabels(LayoutGraph graph, bool convert)
		{
			ConvertNodeLabels(graph, convert);
			// Edge labels are converted only under Consider. Both directions use the same test, so
			// a label is never converted one way without the other.
			if (this.EdgeLabelPlacement == OrientationStageEdgeLabelPlacement.Consider)
			{
				ConvertEdgeLabels(graph, convert);
			}
		}

		/// <summary>
		/// Converts the edge labels of the graph.
		/// </summary>
		/// <param name="graph">The graph containing the labels.</param>
		/// <param name="convert"><c>true</c> to convert to the top-to-bottom orientation, <c>false</c> to convert back.</param>
		private void ConvertEdgeLabels(LayoutGraph graph, bool convert)
		{
			IMapper<zaldaNia.Layout.Graph.Edge, W3.EQJ[]> mapper =
				graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
			if (mapper != null)
			{
				foreach (zaldaNia.Layout.Graph.Edge e in graph.Edges)
				{
					W3.EQJ[] labels = mapper[e];
					// Null or empty label arrays are skipped.
					if (labels != null && labels.Length > 0)
					{
						for (int i = 0; i < labels.Length; i++)
						{
							W3.EQJ label = labels[i];
							ConvertEdgeLabelLayout(label, convert);
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts the node labels of the graph.
		/// </summary>
		/// <param name="graph">The graph containing the labels.</param>
		/// <param name="convert"><c>true</c> to convert to the top-to-bottom orientation, <c>false</c> to convert back.</param>
		private void ConvertNodeLabels(LayoutGraph graph, bool convert)
		{
			IMapper<zaldaNia.Layout.Graph.Node, W3.EQJ[]> mapper =
				graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
			if (mapper != null)
			{
				foreach (zaldaNia.Layout.Graph.Node n in graph.Nodes)
				{
					W3.EQJ[] labels = mapper[n];
					if (labels != null && labels.Length > 0)
					{
						for (int i = 0; i < labels.Length; i++)
						{
							W3.EQJ label = labels[i];
							ConvertNodeLabelLayout(label, convert);
						}
					}
				}
			}
		}

		/// <summary>
		/// Converts the position of a node label.
		/// </summary>
		/// <param name="label">The label to convert.</param>
		/// <param name="convert"><c>true</c> to convert to the top-to-bottom orientation, <c>false</c> to convert back.</param>
		private void ConvertNodeLabelLayout(W3.EQJ label, bool convert)
		{
			// The center is converted rather than the corner. After rotation the old top-left
			// corner would land on a different corner, so the box is rebuilt around the new
			// center.
			PointD center = ConvertPoint(
				new PointD(label.VQt() + label.Width / 2, label.iQk() + label.Height / 2), convert);

			// The label's model position is converted with the same transform, so it stays
			// consistent with the label box.
			PointD modelPosition = ConvertPoint(new PointD(label.DQa.UpX, label.DQa.UpY), convert);
			W3.RectangleOps.SetUpVector(label.DQa, modelPosition.X, modelPosition.Y);

			double x = (center.X) - label.Width / 2;
			double y = (center.Y) - label.Height / 2;

			label.mQv(x, y);
		}

		/// <summary>
		/// Converts the position and, for mirrored orientations, the preferred edge side of an edge label.
		/// </summary>
		/// <param name="label">The label to convert.</param>
		/// <param name="convert"><c>true</c> to convert to the top-to-bottom orientation, <c>false</c> to convert back.</param>
		private void ConvertEdgeLabelLayout(W3.EQJ label, bool convert)
		{
			PointD center = ConvertPoint(
				new PointD(label.VQt() + label.Width / 2, label.iQk() + label.Height / 2), convert);

			PointD modelPosition = ConvertPoint(new PointD(label.DQa.UpX, label.DQa.UpY), convert);
			W3.RectangleOps.SetUpVector(label.DQa, modelPosition.X, modelPosition.Y);

			double x = (center.X) - label.Width / 2;
			double y = (center.Y) - label.Height / 2;

			label.mQv(x, y);

			// Mirroring reverses the meaning of left and right of an edge, so the preferred side
			// must be swapped while the layout runs.
			if (IsMirrored(Orientation))
			{
				if (convert)
				{
					EdgeLabelPreferredPlacement placement = label.pQF;
					// The flags are rebuilt starting from Anywhere, with left and right exchanged:
					// a label that preferred the right side now asks for the left, and the
					// reverse.
					LabelEdgeSides sides = LabelEdgeSides.Anywhere;
					if (placement.AllowsOnEdge())
					{
						sides |= LabelEdgeSides.OnEdge;
					}
					if (placement.AllowsLeftOfEdge())
					{
						sides |= LabelEdgeSides.RightOfEdge;
					}
					if (placement.AllowsRightOfEdge())
					{
						sides |= LabelEdgeSides.LeftOfEdge;
					}
					// A placement is replaced only when the swap actually changes it. The original
					// is stored per label so it can be put back exactly.
					if (placement.EdgeSide != sides)
					{
						preferredEdgeSideTable[label] = placement;
						// Converted placements are cached per original placement. Labels that
						// share one placement then share one converted copy instead of each
						// getting its own.
						EdgeLabelPreferredPlacement newPlacement = preferredPlacementResultCache[placement];
						if (newPlacement == null)
						{
							newPlacement = new EdgeLabelPreferredPlacement(placement);
							newPlacement.EdgeSide = sides;
							preferredPlacementResultCache[placement] = newPlacement;
						}
						label.pQF = newPlacement;
					}
				}
				else
				{
					// Only labels recorded during preparation get their placement restored. Labels
					// whose placement did not change keep the one they have.
					EdgeLabelPreferredPlacement oldPlacement = preferredEdgeSideTable[label];
					if (oldPlacement != null)
					{
						label.pQF = oldPlacement;
					}
				}
			}
		}

		/// <summary>
		/// Converts the given insets from the current orientation into the orientation to use it for
		/// the core layout method.
		/// </summary>
		/// <param name="insets">The margins that are converted.</param>
		/// <returns>Converted insets for the according orientation.</returns>
		private InsetsD NodeOrientationFallback(InsetsD insets)
		{
			// Each side of the insets moves with the rotation or reflection. Example: unmirrored
			// LeftToRight turns (top 1, left 2, bottom 3, right 4) into (top 3, left 1, bottom 4,
			// right 2) in the order the InsetsD constructor takes.
			if (IsMirrored(Orientation))
			{
				switch (Orientation)
				{
					case LayoutOrientation.BottomToTop:
						return new InsetsD(insets.Left, insets.Bottom, insets.Right, insets.Top);
					case LayoutOrientation.LeftToRight:
						return new InsetsD(insets.Top, insets.Left, insets.Bottom, insets.Right);
					case LayoutOrientation.RightToLeft:
						return new InsetsD(insets.Bottom, insets.Right, insets.Top, insets.Left);
					// The default case covers mirrored TopToBottom, which exchanges left and
					// right.
					default:
						return new InsetsD(insets.Right, insets.Top, insets.Left, insets.Bottom);
				}
			}
			else
			{
				switch (Orientation)
				{
					case LayoutOrientation.BottomToTop:
						return new InsetsD(insets.Right, insets.Bottom, insets.Left, insets.Top);
					case LayoutOrientation.LeftToRight:
						return new InsetsD(insets.Bottom, insets.Left, insets.Top, insets.Right);
					case LayoutOrientation.RightToLeft:
						return new InsetsD(insets.Top, insets.Right, insets.Bottom, insets.Left);
				}
			}

			return insets;
		}

		/// <summary>
		/// Converts the margin values in the current orientation to the orientation TopToBottom as used
		/// within the core algorithm.
		/// </summary>
		/// <param name="margins">The current margins.</param>
		/// <returns>The converted insets for the TopToBottom layout orientation.</returns>
		[NotNull]
		private InsetsD ConvertMargins([NotNull] InsetsD margins)
		{
			// These are the same side mappings as NodeOrientationFallback, so node margins and
			// group paddings are turned the same way.
			if (IsMirrored(Orientation))
			{
				switch (Orientation)
				{
					case LayoutOrientation.BottomToTop:
						return new InsetsD(margins.Left, margins.Bottom, margins.Right, margins.Top);
					case LayoutOrientation.LeftToRight:
						return new InsetsD(margins.Top, margins.Left, margins.Bottom, margins.Right);
					case LayoutOrientation.RightToLeft:
						return new InsetsD(margins.Bottom, margins.Right, margins.Top, margins.Left);
					default:
						return new InsetsD(margins.Right, margins.Top, margins.Left, margins.Bottom);
				}
			}
			else
			{
				switch (Orientation)
				{
					case LayoutOrientation.BottomToTop:
						return new InsetsD(margins.Right, margins.Bottom, margins.Left, margins.Top);
					case LayoutOrientation.LeftToRight:
						return new InsetsD(margins.Bottom, margins.Left, margins.Top, margins.Right);
					case LayoutOrientation.RightToLeft:
						return new InsetsD(margins.Top, margins.Right, margins.Bottom, margins.Left);
				}
			}

			return margins;
		}

		/// <summary>
		/// Converts the given size from the current layout orientation into the TopToBottom orientation.
		/// </summary>
		/// <param name="size">The size to convert.</param>
		/// <returns>The converted size.</returns>
		private SizeD ConvertRegionSizeFrom(SizeD size)
		{
			// Only the axis swap matters for a size; mirroring never changes width or height.
			// Example: 100x40 under LeftToRight or RightToLeft becomes 40x100, and BottomToTop
			// keeps 100x40.
			switch (Orientation)
			{
				case LayoutOrientation.LeftToRight:
				case LayoutOrientation.RightToLeft:
					return new SizeD(size.Height, size.Width);
				default:
					return new SizeD(size.Width, size.Height);
			}
		}


		/// <summary>
		/// Permutation of the lower four side bits for mirrored top-to-bottom layouts: swaps bits 2 and 3.
		/// </summary>
		private static readonly int[] MirroredTopToBottomSides = {
			0x0, 0x1, 0x2, 0x3,
			0x8, 0x9, 0xA, 0xB,
			0x4, 0x5, 0x6, 0x7,
			0xC, 0xD, 0xE, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for mirrored bottom-to-top layouts: swaps bits 0 and 1.
		/// </summary>
		private static readonly int[] MirroredBottomToTopSides = {
			0x0, 0x2, 0x1, 0x3,
			0x4, 0x6, 0x5, 0x7,
			0x8, 0xA, 0x9, 0xB,
			0xC, 0xE, 0xD, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for bottom-to-top layouts: swaps bits 0 and 1 as well as bits 2 and 3.
		/// </summary>
		private static readonly int[] BottomToTopSides = {
			0x0, 0x2, 0x1, 0x3,
			0x8, 0xA, 0x9, 0xB,
			0x4, 0x6, 0x5, 0x7,
			0xC, 0xE, 0xD, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for left-to-right layouts.
		/// </summary>
		private static readonly int[] LeftToRightSides = {
			0x0, 0x4, 0x8, 0xC,
			0x2, 0x6, 0xA, 0xE,
			0x1, 0x5, 0x9, 0xD,
			0x3, 0x7, 0xB, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for mirrored left-to-right layouts: reverses the bit order.
		/// </summary>
		private static readonly int[] MirroredLeftToRightSides = {
			0x0, 0x8, 0x4, 0xC,
			0x2, 0xA, 0x6, 0xE,
			0x1, 0x9, 0x5, 0xD,
			0x3, 0xB, 0x7, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for right-to-left layouts.
		/// </summary>
		private static readonly int[] RightToLeftSides = {
			0x0, 0x8, 0x4, 0xC,
			0x1, 0x9, 0x5, 0xD,
			0x2, 0xA, 0x6, 0xE,
			0x3, 0xB, 0x7, 0xF
		};

		/// <summary>
		/// Permutation of the lower four side bits for mirrored right-to-left layouts: swaps bits 0 and 2 as well as bits 1 and 3.
		/// </summary>
		private static readonly int[] MirroredRightToLeftSides = {
			0x0, 0x4, 0x8, 0xC,
			0x1, 0x5, 0x9, 0xD,
			0x2, 0x6, 0xA, 0xE,
			0x3, 0x7, 0xB, 0xF
		};

		/// <summary>
		/// The two highest side bits with swapped order, indexed by the two highest bits shifted down.
		/// </summary>
		private static readonly int[] SwappedHighestSideBits = {
			0x0, 0x80, 0x40, 0xC0
		};
	}
}

using zaldaNia.Annotations;
using zaldaNia.Layout.Router;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// Contains all optimization values which specify how an object of type <see cref="T:zaldaNia.Layout.Router.EdgeRouter" /> routes an edge.
	/// </summary>
	/// <remarks>
	/// <para>
	/// These settings can affect the routing of an edge below the edge level, specifically the result for individual path items.
	/// Settings for the entire path of an edge can be found, for example, in <see cref="T:zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor" />.
	/// </para>
	/// </remarks>
	public class EdgeRouterCosts
	{
		private double edgeLengthCost = 2.0;

		private double bendCost = 3.0;

		private double sketchViolationCost = 4.5;

		private double edgeCrossingCost = 1.0;

		private double adjacentEdgeCrossingCost = 7.0;

		private double selfCrossingCost = 50.0;

		private double nodeCrossingCost = 3000.0;

		private double groupNodeCrossingCost = 60.0;

		private double portCrossingCost = 13.0;

		private double nodeLabelCrossingCost = 13.0;

		private double edgeLabelCrossingCost = 13.0;

		private double minimumNodeToEdgeDistanceCost = 10.0;

		private double minimumGroupNodeToEdgeDistanceCost = 10.0;

		private double minimumEdgeDistanceCost = 5.0;

		private double minimumNodeCornerDistanceCost = 6.0;

		private double minimumFirstLastSegmentLengthCost = 12.0;

		private double bendsInNodeToEdgeDistanceCost = 10.0;

		private double monotonyViolationCost = 14.0;

		private double layoutGridCellReentranceCost = 7.0;

		private double portViolationCost = 10000.0;

		private double invalidEdgeGroupingCost = 25.0;

		private double singleSideSelfLoopCost = 9.0;

		/// <summary>
		/// Creates a new instance with the default costs.
		/// </summary>
		protected internal EdgeRouterCosts()
		{
		}

		/// <summary>
		/// Gets or sets the factor that is used to calculate the cost of adding a sketch violation. If a violation occurs, this factor is multiplicated with the difference between the desired and the current
		/// state.
		/// </summary>
		/// <remarks>
		/// <para>Neglect respectively reduce the impact of sketches by choosing a low sketch cost value.</para>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>Any non-negative double. The default value is 4.5. A <c>double</c> to set to default is -1</value>
		public virtual double SketchViolationCost
		{
			get
			{
				return sketchViolationCost;
			}
			set
			{
				// A negative value is not stored; it restores the default of 4.5. This is why -1
				// works as the "reset to default" value, and why any negative value, not just -1,
				// resets.
				sketchViolationCost = ((value < 0.0) ? 4.5 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor of the summed up lengths of the leg segments of the newly routed edges.
		/// </summary>
		/// <remarks><para>Increase this value to smooth the resulting path.</para>
		/// <para>Negative values are not allowed.</para></remarks>
		/// <value>Any non-negative double. The default value is 2.0. A <c>double</c> to set to default is -1</value>
		public virtual double EdgeLengthCost
		{
			get
			{
				return edgeLengthCost;
			}
			set
			{
				// Negative input falls back to the default 2.0 instead of throwing, so this cost
				// can never be negative.
				edgeLengthCost = ((value < 0.0) ? 2.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs for a single bend.
		/// </summary>
		/// <remarks>
		/// <para>Use this value to optimize the number of bends in the resulting paths.</para>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>
		/// Any non-negative double. The default value is 3.0. A <c>double</c> to set to default is -1
		/// </value>
		public virtual double BendCost
		{
			get
			{
				return bendCost;
			}
			set
			{
				// Negative input restores the default 3.0. Zero is kept and turns off the penalty
				// for bends.
				bendCost = ((value < 0.0) ? 3.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between two edges.
		/// </summary>
		/// <remarks>
		/// <para>For crossings between adjacent edges this factor is not used. For those, use <see cref="P:zaldaNia.Layout.Router.EdgeRouterCosts.AdjacentEdgeCrossingCost" />.</para>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>
		/// Any non-negative double. The default value is 1.0. A <c>double</c> to set to default is -1
		/// </value>
		public virtual double EdgeCrossingCost
		{
			get
			{
				return edgeCrossingCost;
			}
			set
			{
				// Negative input restores 1.0. The LowQuality preset sets this to exactly 0.0,
				// which is kept and so ignores edge crossings.
				edgeCrossingCost = ((value < 0.0) ? 1.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between two adjacent edges.
		/// </summary>
		/// <remarks>
		/// <para>For crossings between non-adjacent edges use <see cref="P:zaldaNia.Layout.Router.EdgeRouterCosts.EdgeCrossingCost" />.</para>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>Any non-negative double. The default value is 7.0. A <c>double</c> to set to default is -1</value>
		public virtual double AdjacentEdgeCrossingCost
		{
			get
			{
				return adjacentEdgeCrossingCost;
			}
			set
			{
				// Negative input restores 7.0. This default is higher than EdgeCrossingCost, so by
				// default crossings between adjacent edges cost seven times as much as other
				// crossings.
				adjacentEdgeCrossingCost = ((value < 0.0) ? 7.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between a path of an edge and itself.
		/// </summary>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>Any non-negative double. The default value is 50.0. A <c>double</c> to set to default is -1</value>
		public virtual double SelfCrossingCost
		{
			get
			{
				return selfCrossingCost;
			}
			set
			{
				// Negative input restores 50.0.
				selfCrossingCost = ((value < 0.0) ? 50.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between a path of an edge and a node.
		/// </summary>
		/// <value>Any non-negative double. The default value is 3000.0. A <c>double</c> to set to default is -1</value>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		public virtual double NodeCrossingCost
		{
			get
			{
				return nodeCrossingCost;
			}
			set
			{
				// Negative input restores 3000.0. This default is far above the other crossing
				// costs, so by default a path will take a long detour rather than cross a node.
				nodeCrossingCost = ((value < 0.0) ? 3000.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between an edge and a port.
		/// </summary>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>Any non-negative double. The default value is 13.0. A <c>double</c> to set to default is -1</value>
		public double PortCrossingCost
		{
			get
			{
				return portCrossingCost;
			}
			set
			{
				// This property is not virtual, unlike the others, so EdgeRouterCostsDecorator
				// cannot override it. A decorator always answers with its own base field, never
				// with the decorated instance.
				portCrossingCost = ((value < 0.0) ? 13.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between a path of an edge and a group node.
		/// </summary>
		/// <value>
		/// Any non-negative double. The default value is 60.0. A <c>double</c> to set to default is -1
		/// </value>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		public virtual double GroupNodeCrossingCost
		{
			get
			{
				return groupNodeCrossingCost;
			}
			set
			{
				// Negative input restores 60.0.
				groupNodeCrossingCost = ((value < 0.0) ? 60.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between a path of an edge and a node label.
		/// </summary>
		/// <value>Any non-negative double. The default value is 13.0. A <c>double</c> to set to default is -1</value>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		public virtual double NodeLabelCrossingCost
		{
			get
			{
				return nodeLabelCrossingCost;
			}
			set
			{
				// Negative input restores 13.0. EdgeRouterData can supply a per-label factor that
				// is applied to this value.
				nodeLabelCrossingCost = ((value < 0.0) ? 13.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a crossing between a path of an edge and an edge label.
		/// </summary>
		/// <value>Any non-negative double. The default value is 13.0. A <c>double</c> to set to default is -1</value>
		/// <remarks>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		public virtual double EdgeLabelCrossingCost
		{
			get
			{
				return edgeLabelCrossingCost;
			}
			set
			{
				// Negative input restores 13.0. EdgeRouterData can supply a per-label factor that
				// is applied to this value.
				edgeLabelCrossingCost = ((value < 0.0) ? 13.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a portion of a path that is located closer than the specified minimum distance from a nodes border.
		/// </summary>
		/// <remarks><para>Use a high value to keep paths from being placed close to nodes.</para>
		/// <para>Negative values are not allowed.</para></remarks>
		/// <value>Any non-negative double. The default value is 10.0. A <c>double</c> to set to default is -1</value>
		public virtual double MinimumNodeToEdgeDistanceCost
		{
			get
			{
				return minimumNodeToEdgeDistanceCost;
			}
			set
			{
				// Negative input restores 10.0.
				minimumNodeToEdgeDistanceCost = ((value < 0.0) ? 10.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a portion of a path that is located closer than the specified minimum distance from a group nodes border.
		/// </summary>
		/// <remarks><para>Use a high value to keep paths from being placed close to group nodes.</para>
		/// <para>Negative values are not allowed.</para></remarks>
		/// <value>Any non-negative double. The default value is 10.0. A <c>double</c> to set to default is -1</value>
		public virtual double MinimumGroupNodeToEdgeDistanceCost
		{
			get
			{
				return minimumGroupNodeToEdgeDistanceCost;
			}
			set
			{
				// Negative input restores 10.0.
				minimumGroupNodeToEdgeDistanceCost = ((value < 0.0) ? 10.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a portion of a path that is located closer than the specified minimum distance from another edge.
		/// </summary>
		/// <remarks><para>Use a high value to keep paths from being placed close to other edges.</para>
		/// <para>Negative values are not allowed.</para></remarks>
		/// <value>Any non-negative double. The default value is 5.0. A <c>double</c> to set to default is -1</value>
		public virtual double MinimumEdgeDistanceCost
		{
			get
			{
				return minimumEdgeDistanceCost;
			}
			set
			{
				// Negative input restores 5.0.
				minimumEdgeDistanceCost = ((value < 0.0) ? 5.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a portion of a path that is located closer than the specified minimum distance from the corner of another node.
		/// </summary>
		/// <remarks><para>Use a high value to keep paths from being placed close to the corners of other nodes.</para>
		/// <para>Negative values are not allowed.</para></remarks>
		/// <value>Any non-negative double. The default value is 6.0. A <c>double</c> to set to default is -1</value>
		public virtual double MinimumNodeCornerDistanceCost
		{
			get
			{
				return minimumNodeCornerDistanceCost;
			}
			set
			{
				// Negative input restores 6.0.
				minimumNodeCornerDistanceCost = ((value < 0.0) ? 6.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of the first or last path segment being shorter than the preferred minimum length.
		/// </summary>
		/// <remarks>
		/// <para>Use a high value to make the first path segment of an edge exceed its minimum length as preferred by <see cref="P:zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor.MinimumFirstSegmentLength" />.</para>
		/// <para>Negative values are not allowed.</para>
		/// </remarks>
		/// <value>Any non-negative double. The default value is 12.0. A <c>double</c> to set to default is -1</value>
		public virtual double MinimumFirstLastSegmentLengthCost
		{
			get
			{
				return minimumFirstLastSegmentLengthCost;
			}
			set
			{
				// Negative input restores 12.0.
				minimumFirstLastSegmentLengthCost = ((value < 0.0) ? 12.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of bends that are too close to the node.
		/// </summary>
		/// <value>
		/// Any non-negative double. The default value is 10.0. A <c>double</c> to set to default is -1
		/// </value>
		/// <remarks><para>Negative values are not allowed.</para></remarks>
		public virtual double BendsInNodeToEdgeDistanceCost
		{
			get
			{
				return bendsInNodeToEdgeDistanceCost;
			}
			set
			{
				// Negative input restores 10.0.
				bendsInNodeToEdgeDistanceCost = ((value < 0.0) ? 10.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a bend that causes a violation of the desired monotonicity of the path.
		/// </summary>
		/// <remarks><para>Negative values are not allowed.</para></remarks>
		/// <value>
		/// Any non-negative double. The default value is 14.0. A <c>double</c> to set to default is -1
		/// </value>
		public virtual double MonotonyViolationCost
		{
			get
			{
				return monotonyViolationCost;
			}
			set
			{
				// Negative input restores 14.0.
				monotonyViolationCost = ((value < 0.0) ? 14.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor for moving back to a layout grid cell that has been visited before.
		/// </summary>
		/// <value>
		/// Any non-negative double. The default value is 7.0. A <c>double</c> to set to default is -1
		/// </value>
		public virtual double LayoutGridCellReentranceCost
		{
			get
			{
				return layoutGridCellReentranceCost;
			}
			set
			{
				// Negative input restores 7.0.
				layoutGridCellReentranceCost = ((value < 0.0) ? 7.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of a violated port constraint.
		/// </summary>
		/// <value>Any non-negative double. The default value is 10000.0. A <c>double</c> to set to default is -1</value>
		public virtual double PortViolationCost
		{
			get
			{
				return portViolationCost;
			}
			set
			{
				// Negative input restores 10000.0. This is the largest default of all, so by
				// default a port constraint outweighs even a node crossing at 3000.
				portViolationCost = ((value < 0.0) ? 10000.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of an invalid edge grouping.
		/// </summary>
		/// <value>Any non-negative double. The default value is 25.0. A <c>double</c> to set to default is -1</value>
		public virtual double InvalidEdgeGroupingCost
		{
			get
			{
				return invalidEdgeGroupingCost;
			}
			set
			{
				// Negative input restores 25.0.
				invalidEdgeGroupingCost = ((value < 0.0) ? 25.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the cost factor that determines the costs of self-loops that are routed on the same side.
		/// </summary>
		/// <value>Any non-negative double. The default value is 9.0. A <c>double</c> to set to default is -1</value>
		public virtual double SingleSideSelfLoopCost
		{
			get
			{
				return singleSideSelfLoopCost;
			}
			set
			{
				// Negative input restores 9.0.
				singleSideSelfLoopCost = ((value < 0.0) ? 9.0 : value);
			}
		}

		/// <summary>
		/// A predefined instance with the balanced default costs.
		/// </summary>
		/// <value>A predefined instance of this class.</value>
		[NotNull]
		public static readonly EdgeRouterCosts BalancedOptimization;

		/// <summary>
		/// A predefined instance to optimize edge bend minimization.
		/// </summary>
		/// <value>A predefined instance of this class.</value>
		[NotNull]
		public static readonly EdgeRouterCosts EdgeBendsOptimization;

		/// <summary>
		/// A predefined instance to optimize edge crossing minimization.
		/// </summary>
		/// <value>A predefined instance of this class.</value>
		[NotNull]
		public static readonly EdgeRouterCosts EdgeCrossingsOptimization;

		/// <summary>
		/// A predefined instance to optimize edge length minimization.
		/// </summary>
		/// <value>A predefined instance of this class.</value>
		[NotNull]
		public static readonly EdgeRouterCosts EdgeLengthsOptimization;

		/// <summary>
		/// A predefined instance that disables unnecessary costs to quickly route edges of a layout not caring about quality.
		/// </summary>
		/// <value>A predefined instance of this class.</value>
		[NotNull]
		public static readonly EdgeRouterCosts LowQuality;

		/// <summary>
		/// The presets are built once and then shared by every caller through static fields.
		/// Changing a property on a preset changes it for all users, so callers that need their own
		/// values should call CreateCopy first.
		/// </summary>
		static EdgeRouterCosts()
		{
			// The balanced preset keeps every default unchanged.
			BalancedOptimization = new EdgeRouterCosts();
			EdgeBendsOptimization = new EdgeRouterCosts();
			// The bend preset doubles the bend cost (3 to 6) and roughly halves the crossing costs
			// (1 to 0.5, 7 to 3). Saving one bend is then worth accepting up to twelve ordinary
			// crossings.
			EdgeBendsOptimization.BendCost = 6.0;
			EdgeBendsOptimization.EdgeCrossingCost = 0.5;
			EdgeBendsOptimization.AdjacentEdgeCrossingCost = 3.0;
			EdgeCrossingsOptimization = new EdgeRouterCosts();
			// The crossing preset raises the ordinary crossing cost fivefold (1 to 5) and the
			// adjacent crossing cost from 7 to 10.
			EdgeCrossingsOptimization.EdgeCrossingCost = 5.0;
			EdgeCrossingsOptimization.AdjacentEdgeCrossingCost = 10.0;
			EdgeLengthsOptimization = new EdgeRouterCosts();
			EdgeLengthsOptimization.BendCost = 1.0;
			// The length preset raises the length factor fiftyfold (2 to 100) and lowers the bend
			// cost to 1, so length dominates every other default cost.
			EdgeLengthsOptimization.EdgeLengthCost = 100.0;
			LowQuality = CreateLowQuality();
		}

		/// <summary>
		/// This returns true only when all six costs zeroed by CreateLowQuality are exactly 0.0.
		/// The other costs that preset changes are not checked. Any instance with these six at zero
		/// counts as low quality, even if it is not the LowQuality preset.
		/// </summary>
		internal bool HasLowQualitySettings()
		{
			return InvalidEdgeGroupingCost == 0.0 && LayoutGridCellReentranceCost == 0.0 && BendsInNodeToEdgeDistanceCost == 0.0 && MinimumNodeCornerDistanceCost == 0.0 && SingleSideSelfLoopCost == 0.0 && MinimumFirstLastSegmentLengthCost == 0.0;
		}

		/// <summary>
		/// These first six assignments must stay in step with the checks in HasLowQualitySettings.
		/// If one is removed or set to a nonzero value, the preset no longer reports itself as low
		/// quality.
		/// </summary>
		private static EdgeRouterCosts CreateLowQuality()
		{
			EdgeRouterCosts costs = new EdgeRouterCosts();
			costs.InvalidEdgeGroupingCost = 0.0;
			costs.LayoutGridCellReentranceCost = 0.0;
			costs.BendsInNodeToEdgeDistanceCost = 0.0;
			costs.MinimumNodeCornerDistanceCost = 0.0;
			costs.SingleSideSelfLoopCost = 0.0;
			costs.MinimumFirstLastSegmentLengthCost = 0.0;
			// Node and group node crossings drop to 50 each. Crossing a node is then only worth
			// about 50 bends at the preset's bend cost of 1.
			costs.NodeCrossingCost = 50.0;
			costs.GroupNodeCrossingCost = 50.0;
			costs.EdgeCrossingCost = 0.0;
			costs.AdjacentEdgeCrossingCost = 0.0;
			costs.BendCost = 1.0;
			costs.MinimumEdgeDistanceCost = 0.0;
			return costs;
		}

		/// <summary>
		/// Creates a copy of this instance.
		/// </summary>
		/// <returns>A newly created instance of <see cref="T:zaldaNia.Layout.Router.EdgeRouterCosts" /> that is a copy of the called instance.</returns>
		[NotNull]
		public virtual EdgeRouterCosts CreateCopy()
		{
			// NewInstance is virtual, so a subclass gets a copy of its own type. CopyValues only
			// fills in the shared cost values.
			EdgeRouterCosts edgeRouterCosts = NewInstance();
			CopyValues(this, edgeRouterCosts);
			return edgeRouterCosts;
		}

		/// <summary>
		/// This reads through the getters of the source, so for a decorator the copied value is the
		/// effective value, taken from the decorated instance when it is not set locally. It writes
		/// the target's base fields directly, so the clamping in the setters is skipped.
		/// </summary>
		internal static void CopyValues(EdgeRouterCosts a, EdgeRouterCosts b)
		{
			b.edgeLengthCost = a.EdgeLengthCost;
			b.portCrossingCost = a.PortCrossingCost;
			b.bendCost = a.BendCost;
			b.edgeCrossingCost = a.EdgeCrossingCost;
			b.nodeCrossingCost = a.NodeCrossingCost;
			b.groupNodeCrossingCost = a.GroupNodeCrossingCost;
			b.nodeLabelCrossingCost = a.NodeLabelCrossingCost;
			b.edgeLabelCrossingCost = a.EdgeLabelCrossingCost;
			b.minimumNodeToEdgeDistanceCost = a.MinimumNodeToEdgeDistanceCost;
			b.minimumGroupNodeToEdgeDistanceCost = a.MinimumGroupNodeToEdgeDistanceCost;
			b.minimumEdgeDistanceCost = a.MinimumEdgeDistanceCost;
			b.minimumNodeCornerDistanceCost = a.MinimumNodeCornerDistanceCost;
			b.minimumFirstLastSegmentLengthCost = a.MinimumFirstLastSegmentLengthCost;
			b.bendsInNodeToEdgeDistanceCost = a.BendsInNodeToEdgeDistanceCost;
			b.monotonyViolationCost = a.MonotonyViolationCost;
			b.layoutGridCellReentranceCost = a.LayoutGridCellReentranceCost;
			b.portViolationCost = a.PortViolationCost;
			b.invalidEdgeGroupingCost = a.InvalidEdgeGroupingCost;
			b.singleSideSelfLoopCost = a.SingleSideSelfLoopCost;
			b.sketchViolationCost = a.SketchViolationCost;
			b.adjacentEdgeCrossingCost = a.AdjacentEdgeCrossingCost;
			b.selfCrossingCost = a.SelfCrossingCost;
		}

		/// <summary>
		/// Creates a newly allocated but unconfigured instance of this class.
		/// </summary>
		/// <returns>A newly created but not configured instance of <see cref="T:zaldaNia.Layout.Router.EdgeRouterCosts" />.</returns>
		[NotNull]
		protected virtual EdgeRouterCosts NewInstance()
		{
			// A subclass that adds state must override this method, because CreateCopy casts or
			// relies on the type that is returned here.
			return new EdgeRouterCosts();
		}
	}
}

namespace W3
{
	/// <summary>
	/// Decorator that returns the costs of another instance unless a cost has been set on the decorator itself.
	/// </summary>
	internal sealed class EdgeRouterCostsDecorator : EdgeRouterCosts
	{
		/// <summary>
		/// This is never reassigned after construction. Reads of any cost that was not set locally
		/// go to this instance, so later changes made to it show through the decorator.
		/// </summary>
		private readonly EdgeRouterCosts decorated;

		private double edgeLengthCost;

		private bool hasEdgeLengthCost;

		private double bendCost;

		private bool hasBendCost;

		private double edgeCrossingCost;

		private bool hasEdgeCrossingCost;

		private double nodeCrossingCost;

		private bool hasNodeCrossingCost;

		private double groupNodeCrossingCost;

		private bool hasGroupNodeCrossingCost;

		private double nodeLabelCrossingCost;

		private bool hasNodeLabelCrossingCost;

		private double edgeLabelCrossingCost;

		private bool hasEdgeLabelCrossingCost;

		private double minimumNodeToEdgeDistanceCost;

		private bool hasMinimumNodeToEdgeDistanceCost;

		private double minimumGroupNodeToEdgeDistanceCost;

		private bool hasMinimumGroupNodeToEdgeDistanceCost;

		private double minimumEdgeDistanceCost;

		private bool hasMinimumEdgeDistanceCost;

		private double minimumNodeCornerDistanceCost;

		private bool hasMinimumNodeCornerDistanceCost;

		private double minimumFirstLastSegmentLengthCost;

		private bool hasMinimumFirstLastSegmentLengthCost;

		private double bendsInNodeToEdgeDistanceCost;

		private bool hasBendsInNodeToEdgeDistanceCost;

		private double monotonyViolationCost;

		private bool hasMonotonyViolationCost;

		private double layoutGridCellReentranceCost;

		private bool hasLayoutGridCellReentranceCost;

		private double portViolationCost;

		private bool hasPortViolationCost;

		private double invalidEdgeGroupingCost;

		private bool hasInvalidEdgeGroupingCost;

		private double singleSideSelfLoopCost;

		private bool hasSingleSideSelfLoopCost;

		private double sketchViolationCost;

		private bool hasSketchViolationCost;

		private double adjacentEdgeCrossingCost;

		private bool hasAdjacentEdgeCrossingCost;

		private double selfCrossingCost;

		private bool hasSelfCrossingCost;

		public override double EdgeLengthCost
		{
			get
			{
				// Until a value is assigned, this getter forwards to the decorated instance. After
				// an assignment, the local value wins, even if it equals the decorated one.
				if (!hasEdgeLengthCost)
				{
					return decorated.EdgeLengthCost;
				}
				return edgeLengthCost;
			}
			set
			{
				// The decorator setters store values unchecked. Unlike the base class, a negative
				// value is kept here and does not revert to a default.
				edgeLengthCost = value;
				hasEdgeLengthCost = true;
			}
		}

		public override double BendCost
		{
			get
			{
				if (!hasBendCost)
				{
					return decorated.BendCost;
				}
				return bendCost;
			}
			set
			{
				bendCost = value;
				hasBendCost = true;
			}
		}

		public override double EdgeCrossingCost
		{
			get
			{
				if (!hasEdgeCrossingCost)
				{
					return decorated.EdgeCrossingCost;
				}
				return edgeCrossingCost;
			}
			set
			{
				edgeCrossingCost = value;
				hasEdgeCrossingCost = true;
			}
		}

		public override double NodeCrossingCost
		{
			get
			{
				if (!hasNodeCrossingCost)
				{
					return decorated.NodeCrossingCost;
				}
				return nodeCrossingCost;
			}
			set
			{
				nodeCrossingCost = value;
				hasNodeCrossingCost = true;
			}
		}

		public override double GroupNodeCrossingCost
		{
			get
			{
				if (!hasGroupNodeCrossingCost)
				{
					return decorated.GroupNodeCrossingCost;
				}
				return groupNodeCrossingCost;
			}
			set
			{
				groupNodeCrossingCost = value;
				hasGroupNodeCrossingCost = true;
			}
		}

		public override double NodeLabelCrossingCost
		{
			get
			{
				if (!hasNodeLabelCrossingCost)
				{
					return decorated.NodeLabelCrossingCost;
				}
				return nodeLabelCrossingCost;
			}
			set
			{
				nodeLabelCrossingCost = value;
				hasNodeLabelCrossingCost = true;
			}
		}

		public override double EdgeLabelCrossingCost
		{
			get
			{
				if (!hasEdgeLabelCrossingCost)
				{
					return decorated.EdgeLabelCrossingCost;
				}
				return edgeLabelCrossingCost;
			}
			set
			{
				edgeLabelCrossingCost = value;
				hasEdgeLabelCrossingCost = true;
			}
		}

		public override double MinimumNodeToEdgeDistanceCost
		{
			get
			{
				if (!hasMinimumNodeToEdgeDistanceCost)
				{
					return decorated.MinimumNodeToEdgeDistanceCost;
				}
				return minimumNodeToEdgeDistanceCost;
			}
			set
			{
				minimumNodeToEdgeDistanceCost = value;
				hasMinimumNodeToEdgeDistanceCost = true;
			}
		}

		public override double MinimumGroupNodeToEdgeDistanceCost
		{
			get
			{
				if (!hasMinimumGroupNodeToEdgeDistanceCost)
				{
					return decorated.MinimumGroupNodeToEdgeDistanceCost;
				}
				return minimumGroupNodeToEdgeDistanceCost;
			}
			set
			{
				minimumGroupNodeToEdgeDistanceCost = value;
				hasMinimumGroupNodeToEdgeDistanceCost = true;
			}
		}

		public override double MinimumEdgeDistanceCost
		{
			get
			{
				if (!hasMinimumEdgeDistanceCost)
				{
					return decorated.MinimumEdgeDistanceCost;
				}
				return minimumEdgeDistanceCost;
			}
			set
			{
				minimumEdgeDistanceCost = value;
				hasMinimumEdgeDistanceCost = true;
			}
		}

		public override double MinimumNodeCornerDistanceCost
		{
			get
			{
				if (!hasMinimumNodeCornerDistanceCost)
				{
					return decorated.MinimumNodeCornerDistanceCost;
				}
				return minimumNodeCornerDistanceCost;
			}
			set
			{
				minimumNodeCornerDistanceCost = value;
				hasMinimumNodeCornerDistanceCost = true;
			}
		}

		public override double MinimumFirstLastSegmentLengthCost
		{
			get
			{
				if (!hasMinimumFirstLastSegmentLengthCost)
				{
					return decorated.MinimumFirstLastSegmentLengthCost;
				}
				return minimumFirstLastSegmentLengthCost;
			}
			set
			{
				minimumFirstLastSegmentLengthCost = value;
				hasMinimumFirstLastSegmentLengthCost = true;
			}
		}

		public override double BendsInNodeToEdgeDistanceCost
		{
			get
			{
				if (!hasBendsInNodeToEdgeDistanceCost)
				{
					return decorated.BendsInNodeToEdgeDistanceCost;
				}
				return bendsInNodeToEdgeDistanceCost;
			}
			set
			{
				bendsInNodeToEdgeDistanceCost = value;
				hasBendsInNodeToEdgeDistanceCost = true;
			}
		}

		public override double MonotonyViolationCost
		{
			get
			{
				if (!hasMonotonyViolationCost)
				{
					return decorated.MonotonyViolationCost;
				}
				return monotonyViolationCost;
			}
			set
			{
				monotonyViolationCost = value;
				hasMonotonyViolationCost = true;
			}
		}

		public override double LayoutGridCellReentranceCost
		{
			get
			{
				if (!hasLayoutGridCellReentranceCost)
				{
					return decorated.LayoutGridCellReentranceCost;
				}
				return layoutGridCellReentranceCost;
			}
			set
			{
				layoutGridCellReentranceCost = value;
				hasLayoutGridCellReentranceCost = true;
			}
		}

		public override double PortViolationCost
		{
			get
			{
				if (!hasPortViolationCost)
				{
					return decorated.PortViolationCost;
				}
				return portViolationCost;
			}
			set
			{
				portViolationCost = value;
				hasPortViolationCost = true;
			}
		}

		public override double InvalidEdgeGroupingCost
		{
			get
			{
				if (!hasInvalidEdgeGroupingCost)
				{
					return decorated.InvalidEdgeGroupingCost;
				}
				return invalidEdgeGroupingCost;
			}
			set
			{
				invalidEdgeGroupingCost = value;
				hasInvalidEdgeGroupingCost = true;
			}
		}

		public override double SingleSideSelfLoopCost
		{
			get
			{
				if (!hasSingleSideSelfLoopCost)
				{
					return decorated.SingleSideSelfLoopCost;
				}
				return singleSideSelfLoopCost;
			}
			set
			{
				singleSideSelfLoopCost = value;
				hasSingleSideSelfLoopCost = true;
			}
		}

		public override double SketchViolationCost
		{
			get
			{
				if (!hasSketchViolationCost)
				{
					return decorated.SketchViolationCost;
				}
				return sketchViolationCost;
			}
			set
			{
				sketchViolationCost = value;
				hasSketchViolationCost = true;
			}
		}

		public override double AdjacentEdgeCrossingCost
		{
			get
			{
				if (!hasAdjacentEdgeCrossingCost)
				{
					return decorated.AdjacentEdgeCrossingCost;
				}
				return adjacentEdgeCrossingCost;
			}
			set
			{
				adjacentEdgeCrossingCost = value;
				hasAdjacentEdgeCrossingCost = true;
			}
		}

		public override double SelfCrossingCost
		{
			get
			{
				if (!hasSelfCrossingCost)
				{
					return decorated.SelfCrossingCost;
				}
				return selfCrossingCost;
			}
			set
			{
				selfCrossingCost = value;
				hasSelfCrossingCost = true;
			}
		}

		/// <summary>
		/// The argument is stored as given, with no null check. If it is null, reading any cost
		/// that has not been set locally will fail.
		/// </summary>
		public EdgeRouterCostsDecorator(EdgeRouterCosts a)
		{
			decorated = a;
		}

		public override EdgeRouterCosts CreateCopy()
		{
			// The copy wraps the same decorated instance, not a copy of it. Later changes made to
			// that shared instance show up in both decorators.
			EdgeRouterCostsDecorator copy = (EdgeRouterCostsDecorator)NewInstance();
			CopyValues(this, copy);
			copy.edgeLengthCost = edgeLengthCost;
			copy.hasEdgeLengthCost = hasEdgeLengthCost;
			copy.bendCost = bendCost;
			copy.hasBendCost = hasBendCost;
			copy.edgeCrossingCost = edgeCrossingCost;
			copy.hasEdgeCrossingCost = hasEdgeCrossingCost;
			copy.nodeCrossingCost = nodeCrossingCost;
			copy.hasNodeCrossingCost = hasNodeCrossingCost;
			copy.groupNodeCrossingCost = groupNodeCrossingCost;
			copy.hasGroupNodeCrossingCost = hasGroupNodeCrossingCost;
			copy.nodeLabelCrossingCost = nodeLabelCrossingCost;
			copy.hasNodeLabelCrossingCost = hasNodeLabelCrossingCost;
			copy.edgeLabelCrossingCost = edgeLabelCrossingCost;
			copy.hasEdgeLabelCrossingCost = hasEdgeLabelCrossingCost;
			copy.minimumNodeToEdgeDistanceCost = minimumNodeToEdgeDistanceCost;
			copy.hasMinimumNodeToEdgeDistanceCost = hasMinimumNodeToEdgeDistanceCost;
			copy.minimumGroupNodeToEdgeDistanceCost = minimumGroupNodeToEdgeDistanceCost;
			copy.hasMinimumGroupNodeToEdgeDistanceCost = hasMinimumGroupNodeToEdgeDistanceCost;
			copy.minimumEdgeDistanceCost = minimumEdgeDistanceCost;
			copy.hasMinimumEdgeDistanceCost = hasMinimumEdgeDistanceCost;
			copy.minimumNodeCornerDistanceCost = minimumNodeCornerDistanceCost;
			copy.hasMinimumNodeCornerDistanceCost = hasMinimumNodeCornerDistanceCost;
			copy.minimumFirstLastSegmentLengthCost = minimumFirstLastSegmentLengthCost;
			copy.hasMinimumFirstLastSegmentLengthCost = hasMinimumFirstLastSegmentLengthCost;
			copy.bendsInNodeToEdgeDistanceCost = bendsInNodeToEdgeDistanceCost;
			copy.hasBendsInNodeToEdgeDistanceCost = hasBendsInNodeToEdgeDistanceCost;
			copy.monotonyViolationCost = monotonyViolationCost;
			copy.hasMonotonyViolationCost = hasMonotonyViolationCost;
			copy.layoutGridCellReentranceCost = layoutGridCellReentranceCost;
			copy.hasLayoutGridCellReentranceCost = hasLayoutGridCellReentranceCost;
			copy.portViolationCost = portViolationCost;
			copy.hasPortViolationCost = hasPortViolationCost;
			copy.invalidEdgeGroupingCost = invalidEdgeGroupingCost;
			copy.hasInvalidEdgeGroupingCost = hasInvalidEdgeGroupingCost;
			copy.singleSideSelfLoopCost = singleSideSelfLoopCost;
			copy.hasSingleSideSelfLoopCost = hasSingleSideSelfLoopCost;
			copy.sketchViolationCost = sketchViolationCost;
			copy.hasSketchViolationCost = hasSketchViolationCost;
			copy.adjacentEdgeCrossingCost = adjacentEdgeCrossingCost;
			copy.hasAdjacentEdgeCrossingCost = hasAdjacentEdgeCrossingCost;
			copy.selfCrossingCost = selfCrossingCost;
			copy.hasSelfCrossingCost = hasSelfCrossingCost;
			return copy;
		}

		protected override EdgeRouterCosts NewInstance()
		{
			// This reuses the same decorated reference, so every copy keeps delegating to one
			// shared source.
			return new EdgeRouterCostsDecorator(decorated);
		}
	}
}

using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// Encapsulates the parameter settings for edge routing per edge.
	/// </summary>
	/// <remarks>
	/// <para>
	/// These settings can affect the routing of an entire edge path, specifically their appearance as a whole.
	/// Other settings can be found, for example, in <see cref="T:zaldaNia.Layout.Router.EdgeRouterCosts" />, which provides settings at a level below the edge, namely the result for individual path items.
	/// </para>
	/// </remarks>
	public class EdgeRouterEdgeDescriptor
	{
		/// <summary>
		/// The defaults for the first and last segment lengths differ (5 and 10). Each setter
		/// restores its own default when given a negative value.
		/// </summary>
		private double minimumFirstSegmentLength = 5.0;

		private double minimumLastSegmentLength = 10.0;

		private double curveUTurnSymmetry;

		private double minimumEdgeDistance = 3.0;

		private double minimumNodeCornerDistance = 3.0;

		private MonotonicPathRestrictions monotonicPathRestriction;

		private RoutingStyle routingStyle;

		private EdgeRouterCosts edgeRouterCosts;

		private bool directGroupContentEdgeRouting;

		private IEnumerable<IPoint> intermediateRoutingPoints;

		private bool createControlPoints;

		private bool curveShortcuts;

		private CurveConnectionStyle sourceCurveConnectionStyle;

		private CurveConnectionStyle targetCurveConnectionStyle;

		private double preferredOctilinearSegmentLength = 30.0;

		private double maximumOctilinearSegmentRatio = 0.3;

		/// <summary>
		/// Creates a new instance with default settings.
		/// </summary>
		public EdgeRouterEdgeDescriptor()
		{
			// Each descriptor gets its own new costs object, not a shared preset. Changes made
			// through one descriptor do not affect the others.
			edgeRouterCosts = new EdgeRouterCosts();
		}

		/// <summary>
		/// Gets or sets the minimum length of the first segment of the edge path.
		/// </summary>
		/// <value>A non-negative double. A <code>double</code> to set to default is -1.</value>
		public virtual double MinimumFirstSegmentLength
		{
			get
			{
				return minimumFirstSegmentLength;
			}
			set
			{
				minimumFirstSegmentLength = ((value < 0.0) ? 5.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the minimum length of the last segment of the edge path.
		/// </summary>
		/// <value>A non-negative double. A <code>double</code> to set to default is -1.</value>
		public virtual double MinimumLastSegmentLength
		{
			get
			{
				return minimumLastSegmentLength;
			}
			set
			{
				minimumLastSegmentLength = ((value < 0.0) ? 10.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the minimum distance from the edge to other edges.
		/// </summary>
		/// <value>Non-negative double. A <code>double</code> to set to default is -1.</value>
		public virtual double MinimumEdgeDistance
		{
			get
			{
				return minimumEdgeDistance;
			}
			set
			{
				minimumEdgeDistance = ((value < 0.0) ? 3.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the preferred minimum distance between the edge and the node corners.
		/// </summary>
		/// <value>Non-negative double. A <code>double</code> to set to default is -1.</value>
		public virtual double MinimumNodeCornerDistance
		{
			get
			{
				return minimumNodeCornerDistance;
			}
			set
			{
				minimumNodeCornerDistance = ((value < 0.0) ? 3.0 : value);
			}
		}

		/// <summary>
		/// Gets or sets the monotonic path restriction of the edge.
		/// </summary>
		/// <value>One of the <see cref="T:zaldaNia.Layout.Router.MonotonicPathRestrictions" /> values.</value>
		public virtual MonotonicPathRestrictions MonotonicPathRestriction
		{
			get
			{
				return monotonicPathRestriction;
			}
			set
			{
				// Values outside the four named members, for example a cast integer, fall back to
				// None instead of throwing.
				switch (value)
				{
				case MonotonicPathRestrictions.None:
				case MonotonicPathRestrictions.Horizontal:
				case MonotonicPathRestrictions.Vertical:
				case MonotonicPathRestrictions.Both:
					monotonicPathRestriction = value;
					break;
				default:
					monotonicPathRestriction = MonotonicPathRestrictions.None;
					break;
				}
			}
		}

		/// <summary>
		/// Gets or sets the routing style for the edge.
		/// </summary>
		/// <value>One of the <see cref="T:zaldaNia.Layout.Router.RoutingStyle" /> values.</value>
		public virtual RoutingStyle RoutingStyle
		{
			get
			{
				return routingStyle;
			}
			set
			{
				routingStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets the cost settings for routing the edge.
		/// </summary>
		/// <value>A <see cref="T:zaldaNia.Layout.Router.EdgeRouterCosts" /> configured as desired.</value>
		/// <exception cref="T:System.ArgumentException">Thrown if <code>costSettings</code> is null.</exception>
		[NotNull]
		public virtual EdgeRouterCosts EdgeRouterCosts
		{
			get
			{
				return edgeRouterCosts;
			}
			set
			{
				// Null is rejected so the getter can keep its NotNull contract. This throws
				// ArgumentException, not ArgumentNullException.
				if (value == null)
				{
					throw new ArgumentException("costSettings must not be null");
				}
				edgeRouterCosts = value;
			}
		}

		/// <summary>
		/// Gets or sets whether source and target are to be connected directly, ignoring parent group node boundaries.
		/// </summary>
		/// <value>Bool. True if source and target are connected directly.</value>
		public virtual bool DirectGroupContentEdgeRouting
		{
			get
			{
				return directGroupContentEdgeRouting;
			}
			set
			{
				directGroupContentEdgeRouting = value;
			}
		}

		/// <summary>
		/// Gets or sets the intermediate routing points of the edge.
		/// </summary>
		/// <value><see cref="T:zaldaNia.Geometry.IPoint" />s defining an IEnumerable. Null for nothing specific.</value>
		[CanBeNull]
		public virtual IEnumerable<IPoint> IntermediateRoutingPoints
		{
			get
			{
				return intermediateRoutingPoints;
			}
			set
			{
				intermediateRoutingPoints = value;
			}
		}

		/// <summary>
		/// Gets or sets whether control points are created for curved routes.
		/// </summary>
		/// <value>Bool. true if control points are to be created.</value>
		public virtual bool CreateControlPoints
		{
			get
			{
				return createControlPoints;
			}
			set
			{
				createControlPoints = value;
			}
		}

		/// <summary>
		/// Gets or sets whether shortcuts are allowed on curved routes.
		/// </summary>
		/// <value>Bool. True if shortcuts are allowed, false otherwise.</value>
		public virtual bool CurveShortcuts
		{
			get
			{
				return curveShortcuts;
			}
			set
			{
				curveShortcuts = value;
			}
		}

		/// <summary>
		/// Gets or sets a value that specifies the "symmetry" of the u-turn when looping around a node.
		/// </summary>
		/// <remarks>
		/// <para>The value must be between 0 and 1.</para>
		/// </remarks>
		/// <value>Any double in range between 0 and 1. The default value is 0.</value>
		/// <exception cref="T:System.ArgumentException">Thrown if the value is negative or greater than one.</exception>
		public virtual double CurveUTurnSymmetry
		{
			get
			{
				return curveUTurnSymmetry;
			}
			set
			{
				// Unlike the length setters, out-of-range values throw here instead of reverting
				// to a default. Both 0 and 1 are accepted.
				if (value < 0.0)
				{
					throw new ArgumentException("Curve u-turn symmetry must not be negative");
				}
				if (value > 1.0)
				{
					throw new ArgumentException("Curve u-turn symmetry has to be less or equal to one");
				}
				curveUTurnSymmetry = value;
			}
		}

		/// <summary>
		/// Gets or sets style for curve source connections.
		/// </summary>
		/// <value><see cref="T:zaldaNia.Layout.Router.CurveConnectionStyle" /></value>
		public virtual CurveConnectionStyle SourceCurveConnectionStyle
		{
			get
			{
				return sourceCurveConnectionStyle;
			}
			set
			{
				sourceCurveConnectionStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets style for curve target connections.
		/// </summary>
		/// <value><see cref="T:zaldaNia.Layout.Router.CurveConnectionStyle" /></value>
		public virtual CurveConnectionStyle TargetCurveConnectionStyle
		{
			get
			{
				return targetCurveConnectionStyle;
			}
			set
			{
				targetCurveConnectionStyle = value;
			}
		}

		/// <summary>
		/// Gets or sets the preferred length for segments of octilinear routes.
		/// </summary>
		/// <value>Double. must be non-negative value.</value>
		/// <exception cref="T:System.ArgumentException">Thrown if the value is negative.</exception>
		public virtual double PreferredOctilinearSegmentLength
		{
			get
			{
				return preferredOctilinearSegmentLength;
			}
			set
			{
				// This throws rather than clamping. Zero is allowed.
				if (value < 0.0)
				{
					throw new ArgumentException("The preferred octilinear segment length is negative: " + value.ToString());
				}
				preferredOctilinearSegmentLength = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum ratio of octilinear segments.
		/// </summary>
		/// <value>Double. 0 at least 0.5 at most.</value>
		/// <exception cref="T:System.ArgumentException">Thrown if the value is less than 0 or greater than 0.5.</exception>
		public virtual double MaximumOctilinearSegmentRatio
		{
			get
			{
				return maximumOctilinearSegmentRatio;
			}
			set
			{
				// The valid range is closed at both ends: 0 and 0.5 are both accepted.
				if (value < 0.0 || value > 0.5)
				{
					throw new ArgumentException("The maximum octilinear segment ratio is negative or greater than 0.5: " + value.ToString());
				}
				maximumOctilinearSegmentRatio = value;
			}
		}

		/// <summary>
		/// Creates a copy of this instance.
		/// </summary>
		/// <returns>A copy of this instance.</returns>
		[NotNull]
		public virtual EdgeRouterEdgeDescriptor CreateCopy()
		{
			// This always builds the base type, so subclasses must override CreateCopy to keep
			// their own type and state.
			EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = new EdgeRouterEdgeDescriptor();
			CopyValues(this, edgeRouterEdgeDescriptor);
			return edgeRouterEdgeDescriptor;
		}

		internal static void CopyValues(EdgeRouterEdgeDescriptor a, EdgeRouterEdgeDescriptor b)
		{
			b.MinimumFirstSegmentLength = a.MinimumFirstSegmentLength;
			b.MinimumLastSegmentLength = a.MinimumLastSegmentLength;
			b.MinimumEdgeDistance = a.MinimumEdgeDistance;
			b.MinimumNodeCornerDistance = a.MinimumNodeCornerDistance;
			b.MonotonicPathRestriction = a.MonotonicPathRestriction;
			b.RoutingStyle = a.RoutingStyle;
			b.CreateControlPoints = a.CreateControlPoints;
			b.CurveShortcuts = a.CurveShortcuts;
			b.CurveUTurnSymmetry = a.CurveUTurnSymmetry;
			b.SourceCurveConnectionStyle = a.SourceCurveConnectionStyle;
			b.TargetCurveConnectionStyle = a.TargetCurveConnectionStyle;
			b.PreferredOctilinearSegmentLength = a.PreferredOctilinearSegmentLength;
			b.MaximumOctilinearSegmentRatio = a.MaximumOctilinearSegmentRatio;
			// The costs are copied deeply through CreateCopy, so the two descriptors do not share
			// one costs object. A decorator is copied by its own CreateCopy override.
			b.EdgeRouterCosts = a.EdgeRouterCosts.CreateCopy();
			b.DirectGroupContentEdgeRouting = a.DirectGroupContentEdgeRouting;
			// The points are copied into a new list so later changes to the source sequence do not
			// show through. The IPoint objects themselves are shared, and null stays null.
			b.IntermediateRoutingPoints = ((a.IntermediateRoutingPoints != null) ? new List<IPoint>(a.IntermediateRoutingPoints) : null);
		}
	}
}

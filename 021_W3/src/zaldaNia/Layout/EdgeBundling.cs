using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
#nullable enable
namespace zaldaNia.Layout
{
	/// <summary>
	/// The edge bundling process bundles sets of edges so they are routed along a common path.
	/// It can be used to reduce the clutter in diagrams with many edges. 
  /// </summary>
  /// <remarks>
  /// The edge bundling process searches bundles of edges that are close to each other and
  /// applies certain criteria to decide whether or not these edges are compatible that is,
  /// whether or not the edges can be bundled. Once edges are bundled they share a common
  /// initial path, which usually reduces crossings and helps to tell how groups of edges
  /// relate to each other. 
  /// </remarks>
  public sealed class EdgeBundling
	{
		private double WOn = 0.95;

		private double oOH = 0.5;

		private EdgeBundleDescriptor NOK = new EdgeBundleDescriptor();

		internal EdgeBundling()
		{
		}

		/// <summary>
	  /// The quality of the bundling process in a range between 0 and 1.
	  /// </summary>
	  /// <remarks>
	  /// Higher quality values take longer to execute but tend to produce more nicely looking diagrams.
	  /// </remarks>
		public double BundlingQuality
		{
			get
			{
				return this.oOH;
			}
			set
			{
				if (value < 0.0 || value > 1.0)
				{
					// Values outside [0,1] are rejected, and the stored value is left unchanged.
					throw new ArgumentException("Bundling quality must be within [0,1].");
				}

				this.oOH = value;
			}
		}

		/// <summary>
	  /// Determines the strength with which edges are forced to follow a common routing.
	  /// </summary>
	  /// <remarks>
	  /// The value must be within [0,1].
	  /// </remarks>
		public double BundlingStrength
		{
			get
			{
				return this.WOn;
			}
			set
			{
				if (value < 0.0 || value > 1.0)
				{
					// The range is inclusive at both ends, so both 0 and 1 are accepted.
					throw new ArgumentException("Invalid bundling strength.\n Value needs to be within [0,1].");
				}

				this.WOn = value;
			}
		}

		/// <summary>
		/// The <see cref="EdgeBundleDescriptor"/> used for edges without specific descriptor.
		/// </summary>
		[NotNull]
		public EdgeBundleDescriptor DefaultBundleDescriptor
		{
			get
			{
				return this.NOK;
			}
			set
			{
				// A null value is rejected with an ArgumentException, not an
				// ArgumentNullException.
				if (value == null)
				{
					throw new ArgumentException("Default descriptor may not be null");
				}

				this.NOK = value;
			}
		}

		/// <summary>
		/// The key for the <see cref="EdgeBundleDescriptor"/> that specifies whether and how an individual edge participates in bundling.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<EdgeBundleDescriptor> EdgeBundleDescriptorDataKey = W3.bXdP.eXWL;
	}

  /// <summary>
  /// Can be used to control the bundling process for a single edge .
  /// </summary>
  /// <remarks>
  /// If a <see cref="EdgeBundleDescriptor"/> is given for an edge via the
  /// <see cref="EdgeBundling.EdgeBundleDescriptorDataKey"/> then this
  /// is used to influence the edge bundling process.
  /// </remarks>
  public sealed class EdgeBundleDescriptor
	{
		private bool JOT;

		private bool MOv;

		private bool KOU;

		/// <summary>
		/// Creates a new descriptor with default settings.
		/// </summary>
		public EdgeBundleDescriptor()
		{
			this.Bundled = false;
			this.ConsiderDirection = true;
			this.BezierFitting = false;
		}

		/// <summary>
		/// Creates a new descriptor that is a copy of another descriptor.
		/// </summary>
		/// <param name="descriptor">the descriptor to copy.</param>
		public EdgeBundleDescriptor([NotNull] EdgeBundleDescriptor descriptor)
		{
			this.Bundled = descriptor.Bundled;
			this.ConsiderDirection = descriptor.ConsiderDirection;
			this.BezierFitting = descriptor.BezierFitting;
		}

		/// <summary>
		/// Returns whether or not the edge direction is considered for the edge bundling process.
		/// </summary>
		public bool ConsiderDirection
		{
			get
			{
				return this.JOT;
			}
			set
			{
				this.JOT = value;
			}
		}

		/// <summary>
		/// Returns whether or not the edge may be bundled.
		/// </summary>
		public bool Bundled
		{
			get
			{
				return this.MOv;
			}
			set
			{
				this.MOv = value;
			}
		}

		/// <summary>
		/// Indicates whether this edge will be affected by the bezier fitting of the bundling algorithm.
		/// </summary>
		public bool BezierFitting
		{
			get
			{
				return this.KOU;
			}
			set
			{
				this.KOU = value;
			}
		}
  }
}

using System;
using zaldaNia.Annotations;

namespace zaldaNia.Layout.Orthogonal 
{
	/// <summary>
	/// A class containing additional requirements specified on the edges layout.
	/// </summary>
	/// <seealso cref="OrthogonalLayoutData{TNode,TEdge,TNodeLabel,TEdgeLabel}.EdgeDescriptors"/>
	public sealed class OrthogonalLayoutEdgeDescriptor {

		/// <summary>
		/// Creates a new descriptor instance with default values.
		/// </summary>
		public OrthogonalLayoutEdgeDescriptor() {
		}

		/// <summary>
		/// Gets or sets the minimum first segment length that this edge must have at least.
		/// </summary>
		/// <value>The minimum first segment length of the edge.</value>
		/// <exception cref="ArgumentException">if the length is negative</exception>
		/// <seealso cref="MinimumLastSegmentLength"/>
		public double MinimumFirstSegmentLength {
			get { return minimumFirstSegmentLengthField; }
			set {
				// Zero is accepted; only negative lengths are refused, and the stored value stays
				// unchanged when the setter throws.
				if (value < 0) {
					throw new ArgumentException("Minimum first segment length must be non-negative: " + value);
				}
				minimumFirstSegmentLengthField = value;
			}
		}

		/// <summary>
		/// A new descriptor starts with 15 for the first segment, the same as the last and middle
		/// segments.
		/// </summary>
		private double minimumFirstSegmentLengthField = 15.0;

		/// <summary>
		/// Gets or sets the minimum last segment length that this edge must have at least.
		/// </summary>
		/// <value>The minimum last segment length of the edge.</value>
		/// <exception cref="ArgumentException">if the length is negative</exception>
		/// <seealso cref="MinimumFirstSegmentLength"/>
		public double MinimumLastSegmentLength {
			get { return minimumLastSegmentLengthField; }
			set {
				if (value < 0) {
					throw new ArgumentException("Minimum last segment length must be non-negative: " + value);
				}
				minimumLastSegmentLengthField = value;
			}
		}

		private double minimumLastSegmentLengthField = 15.0;

		/// <summary>
		/// Gets or sets the minimum length of each segment (except the first and last ones) that will be created for this edge.
		/// </summary>
		/// <value>The minimum segment length of the edge.</value>
		/// <exception cref="ArgumentException">if the value is negative</exception>
		public double MinimumSegmentLength {
			get { return minimumSegmentLengthField; }
			set {
				if (value < 0) {
					throw new ArgumentException("Minimum segment length must be non-negative: " + value);
				}
				minimumSegmentLengthField = value;
			}
		}

		private double minimumSegmentLengthField = 15.0;


		/// <summary>
		/// Returns a copy of this instance.
		/// </summary>
		/// <returns>a copy of this instance</returns>
		[NotNull]
		public OrthogonalLayoutEdgeDescriptor CreateCopy() {
			// The copy goes through the validating setters; the source values are already
			// non-negative, so those setters cannot throw here.
			return new OrthogonalLayoutEdgeDescriptor
			{
				MinimumFirstSegmentLength = MinimumFirstSegmentLength,
				MinimumLastSegmentLength = MinimumLastSegmentLength,
				MinimumSegmentLength = MinimumSegmentLength
			};
		}
	}
}

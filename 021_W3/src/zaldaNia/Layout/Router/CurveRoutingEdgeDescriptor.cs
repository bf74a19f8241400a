namespace zaldaNia.Layout.Router
{
	using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

	/// <summary>
	/// Descriptor containing flags and options that determine with which method the
	/// <see cref="T:zaldaNia.Layout.Router.CurveRoutingStage"/> routes an edge.
	/// </summary>
	public sealed class CurveRoutingEdgeDescriptor {
        /// <summary>
        /// Specifies how much connection point stubs are stretched for links that form U-turns.
        /// </summary>
        /// <value>
        /// The u-turn symmetry in the interval [0, 1]. The default is 0.
        /// </value>
        /// <exception cref="T:System.ArgumentException">if the given value is not in the interval [0, 1].</exception>
        public double CurveUTurnSymmetry {
            get { return uTurnSymmetry; }
            set {
                // The range [0, 1] is checked here, so CreateCopy, which goes through this setter,
                // can only copy a valid value.
                if (value < 0d) {
                    throw new System.ArgumentException("Curve u-turn symmetry must not be negative");
                }
                if (value > 1d) {
                    throw new System.ArgumentException("Curve u-turn symmetry has to be less or equal to one");
                }
                uTurnSymmetry = value;
            }
        }

        /// <summary>
        /// Indicates the minimum length of the segment on the source side of the edge.
        /// </summary>
        /// <value>The minimum first segment length.</value>
        /// <exception cref="T:System.ArgumentException">if the given value is negative.</exception>
        public double MinimumFirstSegmentLength {
            get { return minimumFirstSegmentLength; }
            set {
                // Zero is accepted; a negative value throws before the field changes, so the
                // earlier value stays in place.
                if (value < 0) {
                    throw new System.ArgumentException("Minimum first segment length must be non-negative: " + value);
                }
                minimumFirstSegmentLength = value;
            }
        }

        /// <summary>
        /// Indicates the minimum length of the segment on the target side of the edge.
        /// </summary>
        /// <value>The minimum last segment length.</value>
        /// <exception cref="T:System.ArgumentException">if the given value is negative.</exception>
        public double MinimumLastSegmentLength {
            get { return minimumLastSegmentLength; }
            set {
                if (value < 0) {
                    throw new System.ArgumentException("Minimum last segment length must be non-negative: " + value);
                }
                minimumLastSegmentLength = value;
            }
        }

        /// <summary>
        /// Indicates the minimum distance between the edge and all others.
        /// </summary>
        /// <value>The minimum edge distance.</value>
        /// <exception cref="T:System.ArgumentException">if the given value is negative.</exception>
        public double MinimumEdgeDistance {
            get { return minimumEdgeDistance; }
            set {
                if (value < 0) {
                    throw new System.ArgumentException("Minimum edge to edge distance must be non-negative: " + value);
                }
                minimumEdgeDistance = value;
            }
        }

        /// <summary>
        /// Indicates the minimum distance between the edge and all nodes.
        /// </summary>
        /// <value>The minimum node to edge distance.</value>
        /// <exception cref="T:System.ArgumentException">if the given value is negative.</exception>
        public double MinimumNodeToEdgeDistance {
            get { return minimumNodeToEdgeDistance; }
            set {
                if (value < 0) {
                    throw new System.ArgumentException("Minimum node to edge distance must be non-negative: " + value);
                }
                minimumNodeToEdgeDistance = value;
            }
        }

        /// <summary>
        /// Indicates whether to create control points for the edge.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if control points should be created, otherwise <see langword="false"/>
        /// </value>
        public bool CreateControlPoints {
            get { return createControlPoints; }
            set { createControlPoints = value; }
        }

        /// <summary>
        /// Indicates whether edges curves are allowed to shortcut layout elements or not.
        /// </summary>
        /// <value><code>true</code> if shortcuts are allowed; <code>false</code>, otherwise</value>
        public bool CurveShortcuts {
            get { return curveShortcuts; }
            set { curveShortcuts = value; }
        }

        /// <summary>
        /// Specifies the style how edges are incident to their source node.
        /// </summary>
        /// <value>
        /// The curve connection style.
        /// </value>
        public CurveConnectionStyle SourceCurveConnectionStyle {
            get { return sourceConnectionStyle; }
            set { sourceConnectionStyle = value; }
        }

        /// <summary>
        /// Specifies the style how edges are incident to their target node.
        /// </summary>
        /// <value>
        /// The curve connection style.
        /// </value>
        public CurveConnectionStyle TargetCurveConnectionStyle {
            get { return targetConnectionStyle; }
            set { targetConnectionStyle = value; }
        }

        /// <summary>
        /// Creates a copy of this descriptor.
        /// </summary>
        [NotNull]
        public CurveRoutingEdgeDescriptor CreateCopy() {
            // Every setting is copied through its public setter, so the copy passes the same range
            // checks; the two connection styles are enum values.
            return new CurveRoutingEdgeDescriptor() {
                MinimumFirstSegmentLength = MinimumFirstSegmentLength, MinimumLastSegmentLength = MinimumLastSegmentLength,
                    MinimumEdgeDistance = MinimumEdgeDistance, MinimumNodeToEdgeDistance = MinimumNodeToEdgeDistance, CreateControlPoints = CreateControlPoints,
                    CurveShortcuts = CurveShortcuts, CurveUTurnSymmetry = CurveUTurnSymmetry, SourceCurveConnectionStyle = SourceCurveConnectionStyle,
                    TargetCurveConnectionStyle = TargetCurveConnectionStyle
            };
        }

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.MinimumFirstSegmentLength"/> for details.
        /// </summary>
        private double minimumFirstSegmentLength = 5;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.MinimumLastSegmentLength"/> for details.
        /// </summary>
        private double minimumLastSegmentLength = 15;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.MinimumEdgeDistance"/> for details.
        /// </summary>
        private double minimumEdgeDistance = 3;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.MinimumNodeToEdgeDistance"/> for details.
        /// </summary>
        private double minimumNodeToEdgeDistance = 10;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.CreateControlPoints"/> for details
        /// </summary>
        private bool createControlPoints;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.CurveShortcuts"/> for details
        /// </summary>
        private bool curveShortcuts;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.CurveUTurnSymmetry"/> for details
        /// </summary>
        private double uTurnSymmetry;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.SourceCurveConnectionStyle"/> for details
        /// </summary>
        private CurveConnectionStyle sourceConnectionStyle;

        /// <summary>
        /// See <see cref="P:zaldaNia.Layout.Router.CurveRoutingEdgeDescriptor.TargetCurveConnectionStyle"/> for details
        /// </summary>
        private CurveConnectionStyle targetConnectionStyle;

        }
}

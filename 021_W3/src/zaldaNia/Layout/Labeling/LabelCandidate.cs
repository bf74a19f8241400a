using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Labeling {
    /// <summary>
    /// A particular position and size of a label that the decision making can choose from.
    /// <para>A candidate represents a particular position and orientation as well as additional characteristics
    /// that are taken into account by the decision making.</para>
    /// </summary>
    public partial class LabelCandidate : IPlaneObject {
        private RectD? m_obb0;

        private double m_weight0;

        private LabelCandidateHit m_hits;

        private ILabelCandidateDescriptor m_labelCandidateDescriptor;

        private readonly IOrientedRectangle m_orientedRectangle0;


        /// <summary>
        /// Initializes a new instance of the <see cref="LabelCandidate" /> class.
        /// </summary>
        /// <param name="pos">The upper left corner of the label.</param>
        /// <param name="size">The size of the label.</param>
        /// <param name="weight">The weight of the candidate (cost).</param>
        public LabelCandidate([NotNull] PointD pos, [NotNull] SizeD size, double weight = 1) {
            // Weight is a cost restricted to [0,1] inclusive. Both constructors and the setter
            // enforce the same range.
            if (weight < 0 || weight > 1) {
                throw new System.ArgumentException("Weight does not lie in interval [0,1]");
            }

            this.m_weight0 = weight;

            // The oriented rectangle is anchored at its lower-left corner with up vector (0,-1),
            // so the anchor lies Height below pos. For example, pos (10,20) and size (30,5) give
            // anchor (10,25), and BoundingBox later yields (10,20,30,5) again.
            this.m_orientedRectangle0 = new OrientedRectangle(pos.X, pos.Y + size.Height, size.Width, size.Height, 0,
                -1);
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="LabelCandidate" /> class.
        /// </summary>
        /// <param name="labelBox">
        /// The rotated box that describes the location and size of the <see cref="LabelCandidate" />. Expected is
        /// that this instance describes the lower left corner of the label box.
        /// </param>
        /// <param name="weight">The weight of the candidate (cost).</param>
        public LabelCandidate([NotNull] IOrientedRectangle labelBox, double weight = 1) {
            this.m_orientedRectangle0 = labelBox;

            if (weight < 0 || weight > 1) {
                throw new System.ArgumentException("Weight does not lie in interval [0,1]");
            }

            this.m_weight0 = weight;
        }


        public double Weight {
            get { return this.m_weight0; }
            set {
                if (value < 0 || value > 1) {
                    throw new System.ArgumentException("Value does not lie in interval [0,1]");
                }

                this.m_weight0 = value;
            }
        }


        public bool IntersectsNode {
            get { return this.HasHit(LabelCandidateHit.Node); }
            set { this.SetHit(LabelCandidateHit.Node, value); }
        }


        public bool IntersectsOwner {
            get { return this.HasHit(LabelCandidateHit.Owner); }
            set { this.SetHit(LabelCandidateHit.Owner, value); }
        }


        public bool IntersectsEdge {
            get { return this.HasHit(LabelCandidateHit.Edge); }
            set { this.SetHit(LabelCandidateHit.Edge, value); }
        }


        public bool IntersectsLayoutGridLine {
            get { return this.HasHit(LabelCandidateHit.LayoutGridLine); }
            set { this.SetHit(LabelCandidateHit.LayoutGridLine, value); }
        }


        public bool IntersectsOwnEdgeGroup {
            get { return this.HasHit(LabelCandidateHit.OwnEdgeGroup); }
            set { this.SetHit(LabelCandidateHit.OwnEdgeGroup, value); }
        }


        private void SetHit(LabelCandidateHit hit, bool set) {
            // Each hit kind is a separate flag, so setting or clearing one leaves the others
            // unchanged.
            this.m_hits = set
                ? this.m_hits | hit
                : this.m_hits & ~hit;
        }


        private bool HasHit(LabelCandidateHit hit) {
            // This is true only when every bit of the given flag is set. With a single-flag
            // argument it is a plain membership test.
            return (this.m_hits & hit) == hit;
        }


        [NotNull]
        internal SizeD Size {
            get { return this.BoundingBox.GetSize(); }
        }


        /// <summary>
        /// An optional <see cref="ILabelCandidateDescriptor" /> that can be set to encode implementation detail.
        /// </summary>
        internal ILabelCandidateDescriptor LabelCandidateDescriptor {
            get { return this.m_labelCandidateDescriptor; }
            set { this.m_labelCandidateDescriptor = value; }
        }


        /// <summary>
        /// Both checks depend only on the descriptor's runtime type. A null descriptor makes both
        /// of them false.
        /// </summary>
        internal bool HasExtendedDescriptor {
            get { return this.LabelCandidateDescriptor is IExtendedLabelCandidateDescriptor; }
        }


        internal bool HasDefaultDescriptor {
            get { return this.LabelCandidateDescriptor is Labeling.LabelCandidateDescriptor; }
        }


        [NotNull]
        RectD IPlaneObject.Bounds {
            get { return this.BoundingBox; }
        }


        internal RectD BoundingBox {
            get {
                // The bounds are computed on first access and cached, and nothing here ever clears
                // the cache. Changes made to the rectangle behind Layout afterwards are not
                // reflected in BoundingBox, Size or IPlaneObject.Bounds.
                if (!this.m_obb0.HasValue)
                    this.m_obb0 = GetAxisAlignedBounds(this.Layout) ?? this.Layout.GetBounds();

                return (RectD) this.m_obb0;
            }
        }


        /// <summary>
        /// The rotated box of the <see cref="LabelCandidate" />.
        /// </summary>
        [NotNull]
        public IOrientedRectangle Layout {
            get { return this.m_orientedRectangle0; }
        }


        [CanBeNull]
        private static RectD? GetAxisAlignedBounds([NotNull] IOrientedRectangle orientedRectangle) {
            double x, y, h, w;
            // Unrotated case: the anchor is the lower-left corner and y grows downward, so the box
            // starts Height above the anchor. For example, anchor (10,25) with height 5 gives top
            // 20.
            if (orientedRectangle.UpX == 0 && orientedRectangle.UpY == -1) {
                x = orientedRectangle.AnchorX;
                y = orientedRectangle.AnchorY - orientedRectangle.Height;
                h = orientedRectangle.Height;
                w = orientedRectangle.Width;
            }
            else if (orientedRectangle.UpX == 0 && orientedRectangle.UpY == 1) {
                x = orientedRectangle.AnchorX - orientedRectangle.Width;
                y = orientedRectangle.AnchorY;
                h = orientedRectangle.Height;
                w = orientedRectangle.Width;
            }
            else if (orientedRectangle.UpX == 1 && orientedRectangle.UpY == 0) {
                x = orientedRectangle.AnchorX;
                y = orientedRectangle.AnchorY;
                h = orientedRectangle.Width;
                w = orientedRectangle.Height;
            }
            else if (orientedRectangle.UpX == -1 && orientedRectangle.UpY == 0) {
                x = orientedRectangle.AnchorX - orientedRectangle.Height;
                y = orientedRectangle.AnchorY - orientedRectangle.Width;
                h = orientedRectangle.Width;
                w = orientedRectangle.Height;
            }
            else
                return null;

            return new RectD(x, y, w, h);
        }
    }
}

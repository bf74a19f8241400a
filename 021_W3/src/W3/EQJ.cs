using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;

namespace W3
{
    /// <summary>
    /// Represents a translated label.
    /// </summary>
    internal sealed class EQJ
    {
        /// <summary>
        /// Holds a label's new position together with its preferred placement.
        /// </summary>
        private EdgeLabelPreferredPlacement iQf;
        private object yQ0;
        private OrientedRectangle tQI;

        /// <summary>
        /// Initializes a new instance of the <see cref="EQJ"/> class.
        /// </summary>
        /// <param name="bounds">The new bounds containing the label's position.</param>
        /// <param name="originalLabel">The original label to relocate.</param>
        /// <param name="preferredPlacement">The new preferred placement of the label.</param>
        public EQJ([NotNull] OrientedRectangle bounds, [NotNull] object originalLabel, [CanBeNull] EdgeLabelPreferredPlacement preferredPlacement = null)
        {
            // With no placement given, the default is one that allows the label anywhere along the
            // edge and on any side.
            if (preferredPlacement == null)
            {
                preferredPlacement = EdgeLabelPreferredPlacement.CreateSharedPlacement(
                    LabelAlongEdgePlacements.Anywhere, LabelEdgeSides.Anywhere);
            }
            DQa = bounds;
            xQn(originalLabel);
            pQF = preferredPlacement;
        }

        public object WQU()
        {
            return this.yQ0;
        }
        public void xQn(object label)
        {
            this.yQ0 = label;
        }

        /// <summary>
        /// Gets or sets the position of the label.
        /// </summary>
        [NotNull]
        public OrientedRectangle DQa
        {
            get
            {
                return this.tQI;
            }
            set
            {
                tQI = value;
            }
        }

        /// <summary>
        /// Rebuilds the rectangle with the new size. The anchor and up vector stay the same, so the
        /// label may shift away from its center.
        /// </summary>
        public void uQT(double width, double height)
        {
            DQa = RectangleOps.Create(DQa.AnchorX, DQa.AnchorY, width, height, DQa.UpX, DQa.UpY);
        }

        public double Width {
            get {
                // These are the axis-parallel bounds, so for a rotated label they are larger than
                // the label's own width and height.
                return this.DQa.Bounds.Width;
            }
        }

        public double Height {
            get {
                return this.DQa.Bounds.Height;
            }
        }

        /// <summary>
        /// Moves the label so that the top-left of its bounds lands on (x, y). This changes the
        /// current rectangle in place and affects every holder of that reference.
        /// </summary>
        public void mQv(double x, double y)
        {
            PointD topLeft = this.DQa.Bounds.GetTopLeft();
            this.DQa.MoveBy(x - topLeft.X, y - topLeft.Y);
        }

        public double VQt()
        {
            return this.DQa.Bounds.X;
        }

        public double iQk()
        {
            return this.DQa.Bounds.Y;
        }

        /// <summary>
        /// Gets or sets the preferred placement of the label.
        /// </summary>
        [NotNull]
        public EdgeLabelPreferredPlacement pQF
        {
            get
            {
                return this.iQf;
            }
            set
            {
                // A null placement is rejected, so pQF is never null.
                if (value == null)
                {
                    throw new System.ArgumentException("PreferredPlacementDescriptor in translated label data must not be null");
                }
                this.iQf = value;
            }
        }
    }
}

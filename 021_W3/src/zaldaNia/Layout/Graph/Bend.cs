using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Represents a remembered bend in an edge. The <see cref="X"/> and <see cref="Y">Y coordinates</see> denote where
    /// this bend was located.
    /// </summary>
    public sealed class Bend : LayoutGraphItemBase
    {
        private Edge ownerCore;
        private double xCore;
        private double yCore;

        /// <summary>
        /// Coordinates are set before the owner; all three are plain field writes with no
        /// cross-checks.
        /// </summary>
        internal Bend(double x, double y, Edge owner)
        {
            X = x;
            Y = y;
            Owner = owner;
        }

        /// <summary>
        /// The <see cref="Edge"/> this Bend belongs to or null, if the bend is missing or removed
        /// </summary>
        [CanBeNull]
        public Edge Owner
        {
            get { return ownerCore; }
            internal set { ownerCore = value; }
        }

        /// <summary>
        /// The graph of the <see cref="Owner"/> edge or null, if there is no owner.
        /// </summary>
        [CanBeNull]
        public LayoutGraph Graph
        {
            // Follows the owner edge, so a bend without an owner reports no graph.
            get { return ownerCore == null ? null : ownerCore.Graph; }
        }

        /// <summary>
        /// Gets the zero-based index of this bend in the bends of the associated <see cref="Owner"/> edge.
        /// </summary>
        public int Index
        {
            // Dereferences Owner without a null check, so reading Index on a bend without an owner
            // throws.
            get { return Owner.auxData.bends.IndexOf(this); }
        }

        /// <summary>
        /// The x coordinate of this bend.
        /// </summary>
        public double X
        {
            get { return xCore; }
            set { xCore = value; }
        }

        /// <summary>
        /// The y coordinate of this bend.
        /// </summary>
        public double Y
        {
            get { return yCore; }
            set { yCore = value; }
        }

        /// <summary>
        /// The location of this bend.
        /// </summary>
        public PointD Location
        {
            // Returns a new value each time; changing X or Y later does not affect a previously
            // read Location.
            get { return new PointD(X, Y); }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }
    }
}

namespace zaldaNia.Layout.Router
{
    using zaldaNia.Geometry;
    using System;

    /// <summary>Represents a rectangular obstacle for edge routing.</summary>
    public sealed class RoutingObstacle
    {
        internal readonly RectD bounds;

        internal readonly object data;

        /// <summary>
        /// Defaults to 0. Only the setter rejects negative values.
        /// </summary>
        private double cost;

        /// <summary>Creates a new instance of RoutingObstacle that is specified by the actual bounds.</summary>
        ///
        /// <param name="bounds">The x-range specifies the left and right side,
        /// the y-range the upper and lower side.</param>
        /// <param name="data">The user data associated with this obstacle.</param>
        public RoutingObstacle(RectD bounds, object data)
        {
            this.bounds = bounds;
            this.data = data;
        }

        /// <summary>The obstacle's bounds.</summary>
        public RectD Bounds
        {
            get
            {
                return this.bounds;
            }
        }

        /// <summary>Gets the user data associated with this obstacle.</summary>
        public object Data
        {
            get
            {
                return this.data;
            }
        }

        /// <summary>Gets or sets the cost of this obstacle, which must not be negative.</summary>
        public double Cost
        {
            get
            {
                return this.cost;
            }
            set
            {
                if (value < 0d)
                {
                    // The value is checked before it is stored, so a rejected value leaves the
                    // previous cost unchanged.
                    throw new global::System.ArgumentException("specified cost has to be >= 0");
                }
                this.cost = value;
            }
        }
    }
}

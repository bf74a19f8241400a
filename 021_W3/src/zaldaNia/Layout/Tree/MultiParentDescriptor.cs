using System;

namespace zaldaNia.Layout.Tree
{
    /// <summary>
    /// A parent descriptor/policy for multi layered trees.
    /// </summary>
    public sealed class MultiParentDescriptor
    {
        /// <summary>
        /// The minimum node distance.
        /// </summary>
        private double minimumNodeDistance = 15.0;

        /// <summary>
        /// The minimum bus distance.
        /// </summary>
        private double minimumBusDistance = 10.0;

        /// <summary> 
        /// The vertical alignment of multiple parents. 
        /// </summary> 
        private double verticalAlignment = 0.5;

        /// <summary>
        /// The edge routing style.
        /// </summary>
        private MultiParentRoutingStyle edgeRoutingStyle = MultiParentRoutingStyle.Orthogonal;

        /// <summary>
        /// Gets or sets the minimum distance between nodes.
        /// </summary>
        public double MinimumNodeDistance
        {
            get
            {
                return minimumNodeDistance;
            }
            set
            {
                // Zero is allowed and only negative values throw, with the value included in the
                // message.
                if (value < 0.0)
                {
                    throw new ArgumentException("Negative minimum node distance: " + value);
                }
                minimumNodeDistance = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum distance between buses.
        /// </summary>
        public double MinimumBusDistance
        {
            get
            {
                return minimumBusDistance;
            }
            set
            {
                // Zero is allowed and only negative values throw, with the value included in the
                // message.
                if (value < 0.0) {
                    throw new ArgumentException("Negative minimum bus distance: " + value);
                }
                minimumBusDistance = value;
            }
        }

        /// <summary>
        /// Vertical alignment between all of a child's parents.
        /// </summary>
        public double VerticalAlignment
        {
            get { return verticalAlignment; }
            set { verticalAlignment = value; }
        }

        /// <summary>
        /// Gets or sets the edge routing style.
        /// </summary>
        public MultiParentRoutingStyle EdgeRoutingStyle
        {
            get
            {
                return edgeRoutingStyle;
            }
            set
            {
                edgeRoutingStyle = value;
            }
        }
    }
}

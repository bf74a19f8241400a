using zaldaNia.Annotations;

namespace zaldaNia.Layout.Hierarchical {
    public sealed class OrderingConstraint { 
        /// <summary>
        /// These shared instances have weight 0 and priority 1. Only Before requires a minimum
        /// distance, which is 1.
        /// </summary>
        internal static readonly OrderingConstraint SameInstance = new OrderingConstraint(OrderingConstraintType.Same, 0, 0, 1);
        internal static readonly OrderingConstraint BeforeInstance = new OrderingConstraint(OrderingConstraintType.Before, 1, 0, 1); 
        internal static readonly OrderingConstraint AtHeadInstance = new OrderingConstraint(OrderingConstraintType.AtHead, 0, 0, 1); 
        internal static readonly OrderingConstraint AtTailInstance = new OrderingConstraint(OrderingConstraintType.AtTail, 0, 0, 1);
        private readonly int weight; 
        private readonly int priority; 
        private readonly OrderingConstraintType type; 
        private readonly int minimumDistance;        

        /// <summary>
        /// Instantiates a new <code>OrderingConstraint</code>.
        /// </summary>
        /// <param name="type">the <em>type</em> of this ordering constraint</param>
        /// <param name="minimumDistance">the <em>minimum distance</em>; negative values are treated as 0.</param>
        /// <param name="weight">the <em>weight</em> of this ordering constraint; negative values are treated as 0.</param>
        /// <param name="priority">the <em>priority</em> of this ordering constraint; values below 1 are treated as 1.</param>
        public OrderingConstraint(OrderingConstraintType type, int minimumDistance, int weight, int priority) 
        { 
            this.type = type; 
            this.weight = weight < 0 ? 0 : weight; 
            this.priority = priority < 1 ? 1 : priority;
            this.minimumDistance = minimumDistance < 0 ? 0 : minimumDistance; 
        }

        /// <summary>
        /// Gets the <em>weight</em> of this ordering constraint.
        /// </summary>
        public int Weight { 
            get => weight; 
        } 

        /// <summary>
        /// Gets the <em>priority</em> of this ordering constraint.
        /// </summary>
        public int Priority { 
            get => priority; 
        } 

        /// <summary>
        /// Gets the <em>type</em> of this ordering constraint.
        /// </summary>
        public OrderingConstraintType Type { 
            get => type; 
        }

        /// <summary>
        /// Gets the <em>minimum distance</em> for this ordering constraint.
        /// </summary>
        public int MinimumDistance { 
            get => minimumDistance; 
        } 
    } 
} 

namespace W3 {
    using System;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Tree;
    using zaldaNia.Utils;

    /// <summary>
    ///	Abstract base class to represent algorithms that calculate forces between 
    ///	{@link OrganicLayoutState.OrganicNodeInfo nodes}.
    ///	</summary>
    internal abstract class ForceCalculatorBase : QualityConfigurator {
        /// <summary>
        ///	Represents the weight that scales the forces.
        ///	</summary>
        private double edgePriorityWeight;

        /// <summary>
        ///	Getter of the property <tt>EdgePriorityWeight</tt>
        ///	</summary>
        /// <returns>
        ///	Returns the edge priority weight.
        ///	</returns>
        public double hgUU() {
            return edgePriorityWeight;
        }

        /// <summary>
        ///	Setter of the property <tt>EdgePriorityWeight</tt>
        ///	</summary>
        /// <remarks>
        ///	The weight must lie between 0 and 1.
        ///	</remarks>
        public void FgUn(double weight) {
            // Only weights from 0 to 1 inclusive are accepted. Anything outside that range throws
            // and leaves the current weight unchanged.
            if (weight < 0 || weight > 1) {
                throw new ArgumentException();
            }

            edgePriorityWeight = weight;
        }

        /// <summary>
        /// Maps a weight in [0, 1] linearly onto the range [1, 100]. For example, a weight of 0.5
        /// gives 1 + 99 * 0.5 = 50.5.
        /// </summary>
        protected double igUv() {
            double min = 1.0;
            double max = 100.0;

            // The clamping only matters if the field holds a value that did not pass through FgUn,
            // because the setter already restricts the range.
            if (edgePriorityWeight >= 1) {
                return max;
            } else if (edgePriorityWeight <= 0) {
                return min;
            } else {
                return min + (max - min) * edgePriorityWeight;
            }
        }
    }
}

/*
 * Holds a switch node, a second node, a distance, a second index and a direction; the constructor
 * sets them once and the getters only return them, with no checks on any value.
 */
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// Holds a switch node, a node, a distance, a second index and a direction.
    /// </summary>
    internal sealed class SwitchBorder
    {
        private readonly Node switchNode;
        private readonly Node node;
        private readonly int distance;
        private readonly int secondIndex;
        /// <summary>
        /// This direction is stored and returned unchanged, so it may be Invalid or null if the
        /// caller passed that.
        /// </summary>
        private readonly FourItemModelDirection thirdDimension;

        public SwitchBorder(Node sw, Node node, int i, int j, FourItemModelDirection thirdDimension)
        {
            switchNode = sw;
            this.node = node;
            distance = i;
            secondIndex = j;
            this.thirdDimension = thirdDimension;
        }

        public Node GetSwitch()
        {
            return switchNode;
        }

        public Node GetNode()
        {
            return node;
        }

        public int Distance {
            get {
                return distance;
            }
        }

        public int GetSecondIndex()
        {
            return secondIndex;
        }

        public FourItemModelDirection GetThirdDimension()
        {
            return thirdDimension;
        }
    }
}

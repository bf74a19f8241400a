/*
 * Orders nodes so that members of larger node groups come first, and passes ties to the comparer
 * returned by bgof when there is one. CreateGroupIndices sorts the substructure's NodeGroups list
 * in place by descending size and numbers the groups from 1. If a node appears in several groups,
 * the index of the later group wins. Example: group sizes 2, 5, 5 become the order 5, 5, 2, with
 * indices 1, 2, 3.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class NodeGroupComparer : NodeComparerBase<Node>
    {
        private readonly IMapper<Node, int> groupIndices;

        internal NodeGroupComparer(SubstructureBase substructure)
        {
            this.groupIndices = CreateGroupIndices(substructure);
        }

        internal static IMapper<Node, int> CreateGroupIndices(SubstructureBase substructure)
        {
            if (CollectionUtil.IsNullOrEmpty<NodeGroup>(substructure.NodeGroups))
            {
                // Returning null makes Compare treat every node as being in the same group.
                return null;
            }
            // This mutates substructure.NodeGroups, so other code reading that list afterwards
            // sees the sorted order.
            SortBySizeDescending(substructure.NodeGroups);
            IMapper<Node, int> indices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            int index = 1;
            foreach (NodeGroup group in substructure.NodeGroups)
            {
                foreach (Node node in group.GetNodes())
                {
                    indices[node] = index;
                }
                index++;
            }
            return indices;
        }

        private static void SortBySizeDescending(IList<NodeGroup> groups)
        {
            // Negating the comparison gives descending size; the stable sort keeps equal-sized
            // groups in their previous order.
            ListHelpers.StableSort<NodeGroup>(groups, (first, second) => -IEnumerableExtensions.Compare(first.GetNodeCount(), second.GetNodeCount()));
        }

        public override int Compare(Node first, Node second)
        {
            // A lower index means a larger group, so ascending index order puts nodes of large
            // groups first.
            int result = (this.groupIndices == null) ? 0 : IEnumerableExtensions.Compare(this.groupIndices[first], this.groupIndices[second]);
            if (result == 0 && base.bgof() != null)
            {
                return base.bgof().Compare(first, second);
            }
            return result;
        }
    }
}

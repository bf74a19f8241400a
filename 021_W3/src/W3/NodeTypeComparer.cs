/*
 * Orders nodes by how common their type is, so nodes of the most frequent type come first; ties go
 * to bgof's comparer. CreateTypeIndices buckets the nodes by type, records types in first-seen
 * order, and stably sorts them by descending bucket size. It then numbers the types from 1.
 * Example: node types A, B, A, C, B, A give counts 3, 2, 1 and indices A=1, B=2, C=3. Without a
 * type mapper, every node compares equal on type.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class NodeTypeComparer : NodeComparerBase<Node>
    {
        /// <summary>
        /// Key used for nodes whose type is null, so all of them share one bucket and one index.
        /// </summary>
        private static readonly object NullType = "NodeTypeComparator.NullType";
        private readonly IMapper<Node, int> typeIndices;

        internal NodeTypeComparer(LayoutGraph graph, IMapper<Node, object> nodeTypes)
        {
            this.typeIndices = CreateTypeIndices(graph, nodeTypes);
        }

        internal static IMapper<Node, int> CreateTypeIndices(LayoutGraph graph, IMapper<Node, object> nodeTypes)
        {
            if (nodeTypes == null)
            {
                return null;
            }
            List<object> types = new List<object>();
            Myk<object, YList<Node>> nodesByType = new Myk<object, YList<Node>>();
            foreach (Node node in graph.Nodes)
            {
                // Map keys cannot be null, so a null type is replaced by the shared key here.
                object type = nodeTypes[node] ?? NullType;
                YList<Node> nodes = nodesByType[type];
                // A null bucket means this type has not been seen yet; its first node starts a new
                // bucket and fixes the type's first-seen position.
                if (nodes != null)
                {
                    nodes.Add(node);
                }
                else
                {
                    types.Add(type);
                    nodesByType[type] = new YList<Node>(node);
                }
            }
            SortByFrequencyDescending(types, nodesByType);
            IMapper<Node, int> indices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            int index = 1;
            foreach (object type in types)
            {
                foreach (Node node in nodesByType[type])
                {
                    indices[node] = index;
                }
                index++;
            }
            return indices;
        }

        private static void SortByFrequencyDescending(IList<object> types, IDictionary<object, YList<Node>> nodesByType)
        {
            // Negated count comparison gives descending frequency; equal counts keep first-seen
            // order because the sort is stable.
            ListHelpers.StableSort<object>(types, (first, second) => -W3.IEnumerableExtensions.Compare(nodesByType[first].Count, nodesByType[second].Count));
        }

        public override int Compare(Node first, Node second)
        {
            // A lower index means a more frequent type, so those nodes order first.
            int result = (this.typeIndices == null) ? 0 : W3.IEnumerableExtensions.Compare(this.typeIndices[first], this.typeIndices[second]);
            if (result == 0 && base.bgof() != null)
            {
                return base.bgof().Compare(first, second);
            }
            return result;
        }
    }
}

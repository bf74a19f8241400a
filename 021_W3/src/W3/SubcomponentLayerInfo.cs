/*
 * Builds, for each node, the list of nodes it stands for, taking entries from node groups and from
 * label data stored in the graph context, and writes layer ranges for group nodes. Initialize must
 * run before GetNodes can return anything, and it does nothing unless layer or sequence index
 * result data is registered. GetNodes looks in the group mapping first and then in the label
 * mapping. FillNodeIndices writes into the int[] mapper that the context stores under s7hc.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using System;

namespace W3 {
    
    internal sealed class SubcomponentLayerInfo
    {
        /// <summary>
        /// Created only when a node with a group is found. Maps that node to a new list holding its
        /// group's nodes.
        /// </summary>
        private IMapper<Node, YList<Node>> groupNodes;

        /// <summary>
        /// Keyed by each label's fyqx. Holds the nodes of the groups found through oyq8, gathered
        /// across all labels.
        /// </summary>
        private IMapper<Node, YList<Node>> labelNodes;

        internal YList<Node> GetNodes(Node node) {
            if (groupNodes != null) {
                // A group entry hides any label entry for the same node. The result is null if
                // neither mapper exists or neither has an entry.
                YList<Node> result = groupNodes[node];
                if (result != null) {
                    return result;
                }
            }
            if (labelNodes != null) {
                return labelNodes[node];
            }
            return null;
        }

        internal void Initialize(
            LayoutGraph layoutGraph,
            IMapper<Node,NodeGroup> groups)
        {
            bool hasLayerInfo = layoutGraph.Context.GetItemData<int?>(HierarchicalLayout.LayerIndexResultDataKey) != null;
            bool hasSequenceInfo = layoutGraph.Context.GetItemData<int?>(HierarchicalLayout.SequenceIndexResultDataKey) != null;

            if (!hasLayerInfo && !hasSequenceInfo)
            {
                return;
            }

            foreach (var node in layoutGraph.Nodes)
            {
                NodeGroup wrapper = groups[node];
                if (wrapper != null)
                {
                    if (groupNodes == null)
                    {
                        groupNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Node>>();
                    }
                    groupNodes[node] = new YList<Node>(wrapper.GetNodes());
                }
            }

            SubcomponentStage.Jyqe[] originalLabels = GetLabelData(layoutGraph);
            if (originalLabels == null || originalLabels.Length == 0) {
                return;
            }

            foreach (var edgeLabel in originalLabels)
            {
                if (edgeLabel != null && edgeLabel.fyqx != null)
                {
                    var owningNode = edgeLabel.fyqx;
                    NodeGroup decoyNode = groups[edgeLabel.oyq8];
                    if (decoyNode != null)
                    {
                        if (labelNodes == null)
                        {
                            labelNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Node>>();
                        }
                        // Labels sharing one fyqx concatenate their lists with the newest group
                        // first. For example, [a,b] followed by [c] becomes [c,a,b].
                        if (labelNodes[owningNode] != null)
                        {
                            YList<Node> nodes = new YList<Node>(decoyNode.GetNodes());
                            nodes.AddAll(labelNodes[owningNode]);
                            labelNodes[owningNode] = nodes;
                        }
                        else
                        {
                            labelNodes[owningNode] = new YList<Node>(decoyNode.GetNodes());
                        }
                    }
                }
            }
        }

        internal void FillNodeIndices(
            LayoutGraph layoutGraph,
            GroupingSupport measures,
            bool morePortCandidates)
        {
            SubcomponentStage.Jyqe[] labels = GetLabelData(layoutGraph);
            IMapper<Node, int[]> indices = layoutGraph.Context.GetItemData<int[]>(SubcomponentStage.s7hc);
            // Because && binds tighter than ||, this returns when the indices mapper is missing,
            // or when there are neither groups nor labels.
            if (!measures.HasGroups && labels == null || indices == null) {
                return;
            }
            IMapper<Node, int[]> target = indices;
            foreach (Node node in layoutGraph.Nodes) {
                Node mapped = measures.GetOwnerGroupNode(node);
                // Only owner groups without an entry are filled, so existing ranges are kept. For
                // example, a group spanning layers 2 to 5 gets {2,5}.
                if (mapped != null && indices[mapped] == null) {
                    GroupTreeNode info = measures.GetGroupData(mapped);
                    target[mapped] = new int[]{
                info.fromLayer.Index,
                info.toLayer.Index
            };
                }
            }
        }

        private static SubcomponentStage.Jyqe[] GetLabelData(LayoutGraph layoutGraph)
        {
            return layoutGraph.Context.GetData<SubcomponentStage.Jyqe[]>(SubcomponentStage.I7Vy);
        }
    }
}

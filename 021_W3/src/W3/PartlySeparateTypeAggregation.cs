/*
 * Wraps another aggregation algorithm and, after it has run, regroups its result by node type.
 * bNJN is passed straight to the wrapped algorithm. kNoy runs the wrapped algorithm first and
 * returns false if it fails. When node type data exists and the policy's WXVu() is
 * SeparateAtLeaves, it builds an AggregationTree over the result and inserts an extra aggregation
 * level per node type wherever siblings have mixed types.
 */
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class PartlySeparateTypeAggregation : IAggregationAlgorithm
    {
        private readonly IAggregationAlgorithm core;

        public PartlySeparateTypeAggregation(IAggregationAlgorithm core)
        {
            this.core = core;
        }

        public bool bNJN(NodeAggregationSettings policy)
        {
            return this.core.bNJN(policy);
        }

        public bool kNoy(
          LayoutGraph graph,
          IMapper<Node, NodeAggregationInfo> aggregationInfos,
          NodeAggregationSettings policy)
        {
            IMapper<Node, object> itemData = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            // Without type data, or with any other policy, the wrapped result is returned
            // unchanged.
            if (itemData == null || policy.WXVu() != NodeTypePolicy.SeparateAtLeaves)
                return this.core.kNoy(graph, aggregationInfos, policy);
            if (!this.core.kNoy(graph, aggregationInfos, policy))
                return false;
            AggregationTree hierarchy = new AggregationTree(graph, aggregationInfos);
            foreach (Node node1 in hierarchy.DXUK().Nodes)
            {
                if (node1.OutDegree != 0)
                {
                    NodeAggregationInfo parentInfo = hierarchy.rXUn(node1);
                    YList<Node> yList1 = hierarchy.aXUc(node1);
                    // Groups the aXUc entries that have a non-virtual info by the type of their
                    // jXUv node; entries with no jXUv node or no type are ignored.
                    Myk<object, YList<Node>> dictionary = new Myk<object, YList<Node>>();
                    foreach (Node node2 in yList1)
                    {
                        NodeAggregationInfo nodeAggregationInfo = hierarchy.rXUn(node2);
                        if (nodeAggregationInfo != null && !nodeAggregationInfo.isVirtual)
                        {
                            Node immediateAggregator = hierarchy.jXUv(node2);
                            object nodeType = immediateAggregator == null ? null : itemData[immediateAggregator];
                            if (nodeType != null)
                            {
                                if (dictionary[nodeType] == null)
                                    dictionary[nodeType] = new YList<Node>();
                                dictionary[nodeType].Add(node2);
                            }
                        }
                    }
                    // With only one type present no extra level is needed; with two or more, each
                    // type gets a new NodeAggregationInfo whose parent is the rXUn info of the
                    // current tree node. The jXUv nodes of that group are attached to it.
                    if (dictionary.Keys.Count >= 2)
                    {
                        foreach (object key in dictionary.Keys)
                        {
                            YList<Node> yList2 = dictionary[key];
                            NodeAggregationInfo nodeAggregationInfo = new NodeAggregationInfo(parentInfo, true);
                            foreach (Node node2 in yList2)
                            {
                                Node immediateAggregator = hierarchy.jXUv(node2);
                                if (immediateAggregator != null)
                                    aggregationInfos[immediateAggregator].SetParentNodeAggregation(nodeAggregationInfo);
                            }
                        }
                    }
                }
            }
            // Called once after all parents have been reassigned.
            hierarchy.cXUq();
            return true;
        }

        public override string ToString()
        {
            return "PartlySeparateTypeAggregation{core=" + (this.core?.ToString() ?? "") + "}";
        }
    }
}

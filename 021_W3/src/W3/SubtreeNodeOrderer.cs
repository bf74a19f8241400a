using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Orders the nodes of a tree subtree by subtree. Leaves are appended in the
    /// order they are reached; the children of each inner tree node are ordered by
    /// the base ordering on the temporarily reduced graph.
    /// </summary>
    internal class SubtreeNodeOrderer : MinimumDegreeOrderer
    {
        private readonly LayoutGraph ggXJ;
        private readonly GroupVisitorTree ygXT;

        public SubtreeNodeOrderer(LayoutGraph aGraph, GroupVisitorTree aTree)
        {
            ggXJ = aGraph;
            ygXT = aTree;
        }


        public override void VNSM(YList<Node> nodes)
        {
            SuperNodeEdgeConnector structure =
                new SuperNodeEdgeConnector(ggXJ, ygXT);
            structure.Xg2r();
            structure.fg2M();

            YList<IVisitorNode> stack = new YList<IVisitorNode>();
            YList<Node> tmp = new YList<Node>();
            LayoutGraphHider aHider = new LayoutGraphHider(ggXJ);

            structure.Mg2P();
            // Depth-first: children are pushed from last to first, so they are popped in the order
            // the base ordering gives them.
            stack.Push(ygXT.ONDL());
            while (stack.tRP != 0)
            {
                GraphVisitorNode treeObj = (GraphVisitorNode)stack.Pop();
                if (treeObj.nNDE())
                {
                    nodes.AddLast(treeObj.ggdR());
                }
                else
                {
                    structure.Jg28(treeObj);
                    // The reduced graph for this tree node is ordered with the hider active; the
                    // hidden edges are brought back before the structure is restored, so each step
                    // sees a consistent graph.
                    aHider.HideMultiEdges();
                    tmp.Clear();

                    // sort the lists
                    DNSe(ggXJ);
                    base.VNSM(tmp);
                    ICursor<Node> tmpCursor = tmp.GetCursor();
                    tmpCursor.ToLast();
                    while (tmpCursor.Ok)
                    {
                        stack.Push(ygXT.tgdL(tmpCursor.Current));
                        tmpCursor.Previous();
                    }

                    aHider.UnhideEdges(aHider.HiddenEdges);
                    structure.ig2x(treeObj);
                }
            }

            // finish execution
            structure.Hg2O();
            structure.qg2G();
            structure.sg2e();
        }
    }
}

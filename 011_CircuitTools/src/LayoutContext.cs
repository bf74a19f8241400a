/*
 * The constructor passes the data provider to Attach before the graph, and leaves reductionStage
 * unassigned.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;

internal sealed partial class LayoutContext
{
    private LayoutGraph graph;
    private CircuitTools.Graphing.GraphDataProviderHelper dataProvider;
    private TreeReductionStage reductionStage;

    public LayoutContext(LayoutGraph graph, CircuitTools.Graphing.GraphDataProviderHelper dataProvider)
    {
        Attach(dataProvider);
        Attach(graph);
    }
}

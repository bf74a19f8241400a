using zaldaNia.Layout.Graph;

internal sealed partial class LayoutContext
{
    /// <summary>Sets the data provider.</summary>
    private void Attach(CircuitTools.Graphing.GraphDataProviderHelper provider) => dataProvider = provider;

    /// <summary>Sets the graph.</summary>
    private void Attach(LayoutGraph layoutGraph) => graph = layoutGraph;
}

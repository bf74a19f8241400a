using System.Reflection;
using CircuitTools.Graphing;
using CircuitTools.Graphing.Flowchart;
using Xunit;
using zaldaNia.Layout.Graph;

namespace Program.Tests.CircuitToolsTests;

[Collection("Layout graphs")]
public class RiserLayoutTests
{
    /// <summary>
    /// The riser layout as the riser command sets it up (project settings, the graph's data helper):
    /// two panels with their devices lie in one layout, every device below its panel, and the helper
    /// edges that tie the two parts together are gone again.
    /// </summary>
    [Fact]
    public void Every_device_lies_below_its_panel()
    {
        var graph = new LayoutGraph();
        var devicesByPanel = new List<(Node Panel, Node[] Devices)>();
        foreach (var count in new[] { 3, 2 })
        {
            var panel = graph.CreateNode();
            panel.Layout.Width = 60;
            panel.Layout.Height = 40;
            var devices = Enumerable.Range(0, count).Select(_ =>
            {
                var device = graph.CreateNode();
                device.Layout.Width = 30;
                device.Layout.Height = 20;
                graph.CreateEdge(panel, device);
                return device;
            }).ToArray();
            devicesByPanel.Add((panel, devices));
        }
        _ = new GraphDataProviderHelper(ref graph);

        new DirectHierarchicalLayouter().ApplyLayout(graph);

        Assert.Equal(5, graph.Edges.Count);
        foreach (var (panel, devices) in devicesByPanel)
            foreach (var device in devices)
                Assert.True(device.Layout.Y >= panel.Layout.Y + panel.Layout.Height,
                    $"device {device.Index} at {device.Layout.Y}, panel {panel.Index} ends at {panel.Layout.Y + panel.Layout.Height}");
    }

    /// <summary>Diagram-only placement moves a component to X = 0 and its edges' bends with it.</summary>
    [Fact]
    public void Moving_a_component_to_the_left_edge_takes_its_edge_bends_along()
    {
        var graph = new LayoutGraph();
        var panel = graph.CreateNode();
        var device = graph.CreateNode();
        panel.Layout.X = 100;
        device.Layout.X = 200;
        var edge = graph.CreateEdge(panel, device);
        graph.AddBend(edge, 150, 30);

        typeof(DirectHierarchicalLayouter).GetMethod("ApplyComponentGridPlacement", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { graph });

        Assert.Equal((0d, 100d), (panel.Layout.X, device.Layout.X));
        Assert.Equal((50d, 30d), (edge.Bends.First.X, edge.Bends.First.Y));
    }
}

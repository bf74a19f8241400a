/*
 * Checks that a TemporaryGroupInsertionStage can be reused on a second graph.
 * TwoNodesInAFixedTemporaryGroup builds two 30×30 nodes whose X positions are 200 apart, joins
 * them with an edge, and maps every node to one temporary group descriptor whose content layout is
 * fixed. The stage is applied to one such graph and then to a fresh one. The second graph must
 * still keep its nodes where they were placed.
 */
using Xunit;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class TemporaryGroupStageReuseTests
{
    private static (LayoutGraph graph, Node left, Node right) TwoNodesInAFixedTemporaryGroup()
    {
        var graph = new LayoutGraph();
        var left = graph.CreateNode();
        left.Layout.Width = 30;
        left.Layout.Height = 30;
        var right = graph.CreateNode();
        right.Layout.X = 200;
        right.Layout.Width = 30;
        right.Layout.Height = 30;
        graph.CreateEdge(left, right);
        var group = new TemporaryGroupDescriptor(null, RecursiveGroupLayout.FixContentLayout);
        // The item data maps every node to the same descriptor, so both nodes fall into one
        // temporary group.
        graph.Context.AddItemData(TemporaryGroupInsertionStage.TemporaryGroupDescriptorDataKey, n => group);
        return (graph, left, right);
    }

    [Fact]
    public void ReusedStageKeepsTheGroupLayoutOfTheNextGraph()
    {
        var stage = new TemporaryGroupInsertionStage(new RecursiveGroupLayout(new HierarchicalLayout()));
        // The first graph is discarded. It only puts the stage through one use before the graph
        // that is checked below.
        stage.ApplyLayout(TwoNodesInAFixedTemporaryGroup().graph);

        var (graph, left, right) = TwoNodesInAFixedTemporaryGroup();
        stage.ApplyLayout(graph);

        // The temporary group keeps its content fixed: the nodes stay side by side.
        Assert.Equal(left.Layout.Y, right.Layout.Y, 6);
        Assert.Equal(200, right.Layout.X - left.Layout.X, 6);
    }
}

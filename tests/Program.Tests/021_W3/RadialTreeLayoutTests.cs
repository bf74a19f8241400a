/*
 * Checks the radial tree layout with disk alignment and edge labels ignored. A root has three
 * 20×20 children, and one of those children has six 20×20 children of its own. All three of the
 * root's children must end up at the same distance from the root. Distance measures from centre to
 * centre, and the comparison uses three decimal places.
 */
using System;
using Xunit;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class RadialTreeLayoutTests
{
    private static Node Box(LayoutGraph graph)
    {
        var node = graph.CreateNode();
        node.Layout.Width = 20;
        node.Layout.Height = 20;
        return node;
    }

    [Fact]
    public void DiskAlignmentAlsoAlignsChildrenWhenEdgeLabelsAreIgnored()
    {
        var graph = new LayoutGraph();
        var root = Box(graph);
        var branch = Box(graph);
        var leaf = Box(graph);
        var otherLeaf = Box(graph);
        graph.CreateEdge(root, branch);
        graph.CreateEdge(root, leaf);
        graph.CreateEdge(root, otherLeaf);
        for (int i = 0; i < 6; i++)
        {
            // The six extra children make branch's subtree much larger than its siblings', so
            // equal distances show the alignment at work rather than just a symmetric tree.
            graph.CreateEdge(branch, Box(graph));
        }

        new RadialTreeLayout
        {
            ChildAlignmentPolicy = ChildAlignmentPolicy.Disk,
            EdgeLabelPlacement = EdgeLabelPlacement.Ignore
        }.ApplyLayout(graph);

        double Distance(Node node) => Math.Sqrt(
            Math.Pow(node.Layout.CenterX - root.Layout.CenterX, 2) + Math.Pow(node.Layout.CenterY - root.Layout.CenterY, 2));
        // The root's children are all the same size, so disk alignment puts them on one ring.
        Assert.Equal(Distance(branch), Distance(leaf), 3);
        Assert.Equal(Distance(branch), Distance(otherLeaf), 3);
    }
}

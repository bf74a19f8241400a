using System;
using zaldaNia.Algorithms;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// A layout stage that ensures minimum node sizes before the core layout is applied.
  /// </summary>
  public class MinimumNodeSizeStage : LayoutStageBase
  {
    private readonly double minimumWidth;
    private readonly double minimumHeight;

    /// <summary>
    /// Creates a new instance of <see cref="MinimumNodeSizeStage"/> with a specific
    /// minimum width and height for the nodes.
    /// </summary>
    /// <param name="coreLayout">The core layout algorithm to use.</param>
    /// <param name="minimumWidth">The minimum width to use for nodes.</param>
    /// <param name="minimumHeight">The minimum height to use for nodes.</param>
    public MinimumNodeSizeStage(
      [CanBeNull] ILayoutAlgorithm coreLayout = null,
      double minimumWidth = 1,
      double minimumHeight = 1
    ) : base(coreLayout)
    {
      this.minimumHeight = minimumHeight;
      this.minimumWidth = minimumWidth;
    }

    /// <summary>
    /// Inflates the to small nodes, runs the layout and resets the node sizes.
    /// </summary>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // Original sizes are stored only for nodes that get enlarged; the map is disposed at the
      // end.
      var originalNodeSizes = graph.CreateNodeDataMap<SizeD>();
      var nodesToConvert = new YList<Node>();
      foreach (var node in graph.Nodes)
      {
        var size = new SizeD(node.Layout.Width, node.Layout.Height);
        // A node is enlarged if either dimension is short, but only that dimension grows: a 0.5 x
        // 3 node with minimums 1 x 1 becomes 1 x 3.
        if (size.Width < minimumWidth || size.Height < minimumHeight)
        {
          originalNodeSizes[node] = size;
          var newHeight = Math.Max(minimumHeight, size.Height);
          node.Layout.SetSize(Math.Max(minimumWidth, size.Width), newHeight);
          nodesToConvert.Add(node);
        }
      }

      // apply the core layout
      ApplyCoreLayout(graph);
      // Only nodes that were enlarged are restored, so nodes already at or above both minimums
      // keep whatever size the core layout gave them.
      foreach (var node in nodesToConvert)
      {
        var prevSize = originalNodeSizes[node];
        // The center is read before the resize because SetSize keeps the upper-left corner;
        // restoring it keeps the node centered where the core layout placed its enlarged version.
        var center = node.Layout.Center;
        node.Layout.SetSize(prevSize.Width, prevSize.Height);
        node.Layout.SetCenter(center.X, center.Y);
      }
      graph.DisposeDataMap(originalNodeSizes);
    }
  }
}

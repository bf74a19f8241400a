// Missing from the first commit; written from its caller (SubcomponentInfo): gives a component's
// reference node a node label that covers the component's content, so that the layout of the
// rest of the graph keeps that area free; the caller removes the labels again afterwards.
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal sealed class ReferenceNodeLabelHelper
  {
    /// <summary>The labels added to the reference node: one over the content bounds, none for empty bounds.</summary>
    internal List<NodeLabel> w7og(LayoutGraph graph, Node referenceNode, RectD contentBounds)
    {
      var labels = new List<NodeLabel>();
      if (contentBounds.Width > 0 && contentBounds.Height > 0)
      {
        labels.Add(graph.AddLabel(referenceNode, new OrientedRectangle(contentBounds.X, contentBounds.Y + contentBounds.Height, contentBounds.Width, contentBounds.Height)));
      }
      return labels;
    }
  }
}

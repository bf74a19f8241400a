// Missing from the first commit; written from its caller (the chain substructure in SubstructureLayouts.cs).
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Mirrors a laid-out substructure across its centre, horizontally or (with LgGF(true))
  /// vertically, so that edges leaving its ends point away from it.
  /// </summary>
  internal class SubstructureMirror : SubstructureLayoutBase
  {
    private bool vertical;

    internal void LgGF(bool value)
    {
      vertical = value;
    }

    protected internal override void jNDn(LayoutGraph graph)
    {
      RectD bounds = LayoutGraphUtilities.GetBounds(graph, graph.Nodes, new Edge[0]);
      double centerX = bounds.X + bounds.Width * 0.5;
      double centerY = bounds.Y + bounds.Height * 0.5;
      foreach (Node node in graph.Nodes)
      {
        if (vertical)
        {
          node.Layout.SetCenter(node.Layout.CenterX, 2 * centerY - node.Layout.CenterY);
        }
        else
        {
          node.Layout.SetCenter(2 * centerX - node.Layout.CenterX, node.Layout.CenterY);
        }
      }
    }
  }
}

// Missing from the first commit; written from its callers (SeriesParallelLayout, its context, FW27,
// the group bounds of GroupPaddingPlacer and the monotonic routing stage): the group support of the
// series-parallel layout.
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Partial;
  using zaldaNia.Utils;

  /// <summary>
  /// The group support of a series-parallel run. A flat graph is decomposed and laid out as a whole
  /// and needs none of its steps. In a grouped graph each group's own nodes are decomposed on their
  /// own (children before parents, the root last), groups get no terminal nodes, and after the
  /// layout each group node is sized to enclose its children with the group padding.
  /// </summary>
  internal partial class SeriesParallelGroupSupport
  {
    private static readonly InsetsD DefaultGroupPadding = new InsetsD(15.0, 15.0, 15.0, 15.0);

    private readonly LayoutGraph graph;
    private readonly LayoutGraphGrouping grouping;
    private GroupBoundaryEdges boundaryEdges;

    internal SeriesParallelGroupSupport(LayoutGraph graph, SeriesParallelLayoutContext context)
    {
      this.graph = graph;
      grouping = GraphPathHelpers.IsFlat(graph) ? null : LayoutGraphGrouping.CreateReadOnlyView(graph);
    }

    internal LayoutGraphGrouping xWW5() => grouping;

    internal GroupBoundaryEdges hWWN()
    {
      if (boundaryEdges == null && grouping != null)
      {
        boundaryEdges = new GroupBoundaryEdges(grouping);
      }
      return boundaryEdges;
    }

    /// <summary>The group nodes below the root, each after all groups it contains.</summary>
    internal static YList<Node> GetGroupsBottomUp(LayoutGraphGrouping grouping)
    {
      YList<Node> groups = new YList<Node>();
      AddGroups(grouping, grouping.Root, groups);
      return groups;
    }

    private static void AddGroups(LayoutGraphGrouping grouping, Node parent, YList<Node> groups)
    {
      foreach (Node child in grouping.GetChildren(parent))
      {
        if (grouping.IsGroupNode(child))
        {
          AddGroups(grouping, child, groups);
          groups.Add(child);
        }
      }
    }

    /// <summary>Groups get no terminal nodes, so there is nothing to prepare.</summary>
    internal void yWdt(LayoutGraph graph, LayoutGraphGrouping grouping, GroupBoundaryEdges boundaryEdges, YList<Node> groups)
    {
    }

    /// <summary>The nodes decomposed for a group: its children that are no groups.</summary>
    internal YList<Node> QWdn(Node groupNode, LayoutGraphGrouping grouping)
    {
      YList<Node> nodes = new YList<Node>();
      foreach (Node child in grouping.GetChildren(groupNode))
      {
        if (!grouping.IsGroupNode(child))
        {
          nodes.Add(child);
        }
      }
      return nodes;
    }

    /// <summary>The terminal nodes of a group; groups have none.</summary>
    internal YList<Node> cWdU(Node groupNode) => null;

    /// <summary>Whether the node is a group's entry terminal; groups have none.</summary>
    internal bool NWdK(Node node) => false;

    /// <summary>Whether the node is a group's exit terminal; groups have none.</summary>
    internal bool HWdH(Node node) => false;

    /// <summary>The edge of the input graph an edge of the run stands for; edges are not replaced.</summary>
    internal Edge zWdk(Edge edge) => edge;

    /// <summary>The layouter of a decomposition node; no decomposition node stands for a group.</summary>
    internal ISeriesParallelPlacer dWdB(ISeriesParallelPlacer layouter, Node node) => layouter;

    /// <summary>Sizes each group node to enclose its children, inner groups first.</summary>
    internal void HWdz(LayoutGraph graph, SeriesParallelLayoutContext context)
    {
      if (grouping == null)
      {
        return;
      }
      IMapper<Node, InsetsD?> paddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
      foreach (Node group in GetGroupsBottomUp(grouping))
      {
        bool empty = true;
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        foreach (Node child in grouping.GetChildren(group))
        {
          RectD bounds = child.Layout.Bounds;
          if (empty)
          {
            minX = bounds.X;
            minY = bounds.Y;
            maxX = bounds.X + bounds.Width;
            maxY = bounds.Y + bounds.Height;
            empty = false;
          }
          else
          {
            minX = System.Math.Min(minX, bounds.X);
            minY = System.Math.Min(minY, bounds.Y);
            maxX = System.Math.Max(maxX, bounds.X + bounds.Width);
            maxY = System.Math.Max(maxY, bounds.Y + bounds.Height);
          }
        }
        if (empty)
        {
          continue;
        }
        InsetsD padding = paddings?[group] ?? DefaultGroupPadding;
        RectD rect = oWWd(graph, group, minX - padding.Left, minY - padding.Top,
          maxX - minX + padding.Left + padding.Right, maxY - minY + padding.Top + padding.Bottom);
        group.Layout.SetSize(rect.Width, rect.Height);
        group.Layout.SetLocation(rect.X, rect.Y);
      }
    }

    /// <summary>
    /// The rectangle of a group node around the given one: grown to the group's minimum size, if
    /// one is registered, around the same center.
    /// </summary>
    internal static RectD oWWd(LayoutGraph graph, Node groupNode, double x, double y, double width, double height)
    {
      SizeD? minimum = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey)?[groupNode];
      if (minimum.HasValue)
      {
        if (minimum.Value.Width > width)
        {
          x -= (minimum.Value.Width - width) / 2;
          width = minimum.Value.Width;
        }
        if (minimum.Value.Height > height)
        {
          y -= (minimum.Value.Height - height) / 2;
          height = minimum.Value.Height;
        }
      }
      return new RectD(x, y, width, height);
    }

    /// <summary>Groups are only read, so the graph needs no restoring.</summary>
    internal void WWda(LayoutGraph graph)
    {
    }

    /// <summary>Nothing is held beyond the run.</summary>
    internal void TWW2()
    {
      boundaryEdges = null;
    }

    /// <summary>Groups get no terminal nodes, so the decomposed graph keeps all its nodes.</summary>
    internal void RWds()
    {
    }

    /// <summary>No decomposition node stands for a group, so the tree needs no marks.</summary>
    internal void NWdV(LayoutGraph decomposition, Node root)
    {
    }

    /// <summary>No group terminal is placed, so there is nothing to remove after the labels.</summary>
    internal void QWd6()
    {
    }

    /// <summary>No group terminal edges exist whose order would have to be kept while sorting.</summary>
    internal void EWdC()
    {
    }

    /// <summary>See <see cref="EWdC"/>.</summary>
    internal void eWd4()
    {
    }
  }
}

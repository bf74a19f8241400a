// Missing from the first commit; written from its callers (SeriesParallelLayout picks SeriesComponentLayout for a
// series component and ParallelComponentLayout for a parallel one): the layouters of the composed components.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Lays out a series component: its parts are stacked from its source down to its target, each
  /// joint node between two parts, all centered on one vertical line and the minimum node distance
  /// apart.
  /// </summary>
  internal sealed class SeriesComponentLayout : ISeriesParallelPlacer
  {
    public SeriesParallelShape HNG5(Node node, SeriesParallelLayoutContext context)
    {
      LayoutGraph graph = context.GetGraph();
      double distance = context.GetMinimumNodeDistance();
      IMapper<Node, ComponentTerminals> terminals = node.Graph.Context.GetItemData(FW27.BW2Y);
      ComponentTerminals info = terminals[node];
      // The parts are put in order: each starts where the previous one ends.
      List<Node> parts = new List<Node>();
      for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
      {
        parts.Add(edge.Target);
      }
      List<Node> ordered = new List<Node>();
      Node start = info.GetSource();
      while (parts.Count > 0)
      {
        Node next = parts.Find(part => terminals[part].GetSource() == start) ?? parts[0];
        parts.Remove(next);
        ordered.Add(next);
        start = terminals[next].GetTarget();
      }

      SeriesParallelShape shape = new SeriesParallelShape();
      List<SeriesParallelShape> joints = new List<SeriesParallelShape>();
      List<Node> jointNodes = new List<Node>();
      double bottom = 0;
      for (int i = 0; i < ordered.Count; i++)
      {
        SeriesParallelShape part = context.CreateDefaultSubtreeShape(ordered[i]);
        ParallelComponentLayout.CenterOn(part, 0);
        part.BWXq(0, (i == 0 ? 0 : bottom + distance) - part.GetMinY());
        bottom = System.Math.Max(bottom, part.GetMaxY());
        shape.aWXv(part, true);
        if (i < ordered.Count - 1)
        {
          Node joint = terminals[ordered[i]].GetTarget();
          SeriesParallelShape jointShape = context.CreateNodeShape(joint);
          jointShape.PWXa(joint, graph);
          ParallelComponentLayout.CenterOn(jointShape, 0);
          jointShape.BWXq(0, bottom + distance - jointShape.GetMinY());
          bottom = jointShape.GetMaxY();
          joints.Add(jointShape);
          jointNodes.Add(joint);
        }
      }
      // The joints join the parts only once all parts are in, so their edges to both neighbours
      // run inside the shape.
      for (int i = 0; i < joints.Count; i++)
      {
        shape.PWXa(jointNodes[i], graph);
        shape.aWXv(joints[i], false);
      }
      if (node.InDegree == 0)
      {
        ParallelComponentLayout.PlaceTerminals(shape, info.GetSource(), info.GetTarget(), context);
      }
      return shape;
    }
  }

  /// <summary>
  /// Lays out a parallel component: its branches stand side by side, left to right in their order,
  /// their tops on one line and the minimum node distance apart.
  /// </summary>
  internal sealed class ParallelComponentLayout : ISeriesParallelPlacer
  {
    public SeriesParallelShape HNG5(Node node, SeriesParallelLayoutContext context)
    {
      double distance = context.GetMinimumNodeDistance();
      SeriesParallelShape shape = new SeriesParallelShape();
      double x = 0;
      for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
      {
        SeriesParallelShape branch = context.CreateDefaultSubtreeShape(edge.Target);
        double width = branch.GetMaxX() - branch.GetMinX();
        branch.BWXq(x - branch.GetMinX(), -branch.GetMinY());
        x += width + distance;
        shape.aWXv(branch, true);
      }
      if (node.InDegree == 0)
      {
        ComponentTerminals info = node.Graph.Context.GetItemData(FW27.BW2Y)[node];
        PlaceTerminals(shape, info.GetSource(), info.GetTarget(), context);
      }
      return shape;
    }

    /// <summary>Moves the shape so that the center of its core (or of its bounds) lies at x.</summary>
    internal static void CenterOn(SeriesParallelShape shape, double x)
    {
      SeriesParallelShape.ShapeBox core = shape.zW5x();
      double center = core != null ? core.GetCenterX() : (shape.GetMinX() + shape.GetMaxX()) / 2;
      shape.BWXq(x - center, 0);
    }

    /// <summary>
    /// Places the terminals of the whole graph: its source centered above the shape and its target
    /// centered below it, the minimum node distance away, and adds both to the shape.
    /// </summary>
    internal static void PlaceTerminals(SeriesParallelShape shape, Node source, Node target, SeriesParallelLayoutContext context)
    {
      LayoutGraph graph = context.GetGraph();
      double distance = context.GetMinimumNodeDistance();
      double center = (shape.GetMinX() + shape.GetMaxX()) / 2;
      SeriesParallelShape sourceShape = context.CreateNodeShape(source);
      sourceShape.PWXa(source, graph);
      CenterOn(sourceShape, center);
      sourceShape.BWXq(0, shape.GetMinY() - distance - sourceShape.GetMaxY());
      SeriesParallelShape targetShape = context.CreateNodeShape(target);
      targetShape.PWXa(target, graph);
      CenterOn(targetShape, center);
      targetShape.BWXq(0, shape.GetMaxY() + distance - targetShape.GetMinY());
      shape.PWXa(source, graph);
      shape.aWXv(sourceShape, false);
      shape.PWXa(target, graph);
      shape.aWXv(targetShape, false);
    }
  }
}

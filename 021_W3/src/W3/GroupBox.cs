// Missing from the first commit; written from its callers and subclasses.
// A group box of RgLJ: the nodes AguB are kept between a start corner (PguF) and an end corner
// (uguf) that the constraint solver moves; ugu4/fguz are the box size, jgR7/XgRX its left/top.
namespace W3
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class GroupBox
  {
    private readonly Node owner;
    private readonly LayoutGraph graph;
    private readonly BoxShape start;
    private readonly BoxShape end;
    internal readonly YList<Node> AguB;
    internal BoxShape sgu6;
    internal double jgR7;
    internal double XgRX;
    internal double ugu4;
    internal double fguz;
    internal bool FgRy;
    internal readonly bool VgR5;

    public GroupBox(Node owner, LayoutGraph graph, YList<Node> nodes, double x, double y, double width, double height, bool fixedSize)
      : this(graph, nodes, width, height)
    {
      this.owner = owner;
      FgRy = fixedSize;
      VgR5 = true;
      sgu6 = new BoxShape(this, new RectD(x, y, width, height));
      dgub(x, y, width, height);
    }

    public GroupBox(LayoutGraph graph, YList<Node> nodes, double width, double height)
    {
      this.graph = graph;
      AguB = nodes;
      ugu4 = width;
      fguz = height;
      start = new BoxShape(this, new RectD(0, 0, 0, 0));
      end = new BoxShape(this, new RectD(width, height, 0, 0));
    }

    internal BoxShape PguF() => start;

    internal BoxShape uguf() => end;

    internal Node rguc() => owner;

    /// <summary>Places the box: the corners at its top left and bottom right.</summary>
    internal void dgub(double x, double y, double width, double height)
    {
      jgR7 = x;
      XgRX = y;
      ugu4 = width;
      fguz = height;
      start.shapeBounds = new RectD(x, y, 0, 0);
      end.shapeBounds = new RectD(x + width, y + height, 0, 0);
      if (sgu6 != null)
      {
        sgu6.shapeBounds = new RectD(x, y, width, height);
      }
    }

    /// <summary>Reads the box's bounds back from its corners after the solver moved them.</summary>
    internal void Dgua(OrganicLayoutCore.OrganicNodeInfo[] infos)
    {
      jgR7 = start.shapeBounds.X;
      XgRX = start.shapeBounds.Y;
      if (!FgRy)
      {
        ugu4 = Math.Max(0, end.shapeBounds.X - jgR7);
        fguz = Math.Max(0, end.shapeBounds.Y - XgRX);
      }
    }

    /// <summary>A box without a place of its own wraps its nodes' current bounds.</summary>
    internal void ugu9(OrganicLayoutCore.OrganicNodeInfo[] infos)
    {
      RectD content = ContentBounds(infos);
      if (content.Width >= 0)
      {
        dgub(content.X, content.Y, Math.Max(ugu4, content.Width), Math.Max(fguz, content.Height));
      }
    }

    /// <summary>A placed box moves its nodes inside it (the simulation's centre sum is handed along).</summary>
    internal void kgut(OrganicLayoutCore.OrganicNodeInfo[] infos, OrganicLayoutCore.Vector3D centerSum)
    {
      foreach (Node node in AguB)
      {
        OrganicLayoutCore.OrganicNodeInfo info = infos[node.Index];
        double minX = jgR7 + info.RydP / 2, maxX = jgR7 + Math.Max(ugu4 - info.RydP / 2, info.RydP / 2);
        double minY = XgRX + info.VydO / 2, maxY = XgRX + Math.Max(fguz - info.VydO / 2, info.VydO / 2);
        info.AydM = Math.Clamp(info.AydM, minX, maxX);
        info.bydx = Math.Clamp(info.bydx, minY, maxY);
      }
    }

    /// <summary>Before a step, the corners of an unplaced box are set around its nodes.</summary>
    internal void SguI(OrganicLayoutCore.OrganicNodeInfo[] infos, OrganicLayoutCore.Vector3D centerSum)
    {
      ugu9(infos);
    }

    /// <summary>
    /// True when a fixed-size box can be released: the solver succeeded and its nodes fit in the
    /// box widened by the spacing factor.
    /// </summary>
    internal bool wguk(double spacingFactor, bool solverResult, OrganicLayoutCore.OrganicNodeInfo[] infos)
    {
      if (!solverResult)
      {
        return false;
      }
      RectD content = ContentBounds(infos);
      return content.Width <= ugu4 * Math.Max(1, spacingFactor) && content.Height <= fguz * Math.Max(1, spacingFactor);
    }

    private RectD ContentBounds(OrganicLayoutCore.OrganicNodeInfo[] infos)
    {
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (Node node in AguB)
      {
        OrganicLayoutCore.OrganicNodeInfo info = infos[node.Index];
        minX = Math.Min(minX, info.AydM - info.RydP / 2);
        minY = Math.Min(minY, info.bydx - info.VydO / 2);
        maxX = Math.Max(maxX, info.AydM + info.RydP / 2);
        maxY = Math.Max(maxY, info.bydx + info.VydO / 2);
      }
      return minX > maxX ? new RectD(0, 0, -1, -1) : new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>A shape of the box for the solver: a corner, or the placed box area.</summary>
    internal class BoxShape : ConstraintLayoutNodeBase
    {
      internal RectD shapeBounds;

      internal BoxShape(GroupBox box, RectD bounds) : base(box)
      {
        shapeBounds = bounds;
      }

      public override RectD CNwD() => shapeBounds;

      public override void CNwj(RectD bounds)
      {
        shapeBounds = bounds;
      }

      public override bool MNw8() => false;
    }
  }
}

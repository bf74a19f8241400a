// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Organic;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Circular;

  internal abstract partial class Bgih
  {
    internal abstract egSl kNDH();
    protected virtual HashSet<Node> aNDK() { return default; }
    protected virtual void iNDU(LayoutGraphHider hider, PointD center) { }
    protected virtual RectD nNDb() { return default; }
    protected internal virtual bool yNDa() { return default; }

    /// <summary>The group key of edges that carry no group id.</summary>
    internal static readonly object CgiI = new object();

    /// <summary>The nodes of the substructure and the graph that holds them.</summary>
    protected internal readonly YList<Node> mgiZ;
    protected internal readonly LayoutGraph Vgis;

    /// <summary>Whether a node of this substructure may also belong to another (nested) one.</summary>
    internal bool fgiC;

    /// <summary>Whether the edges at the substructure's endpoints are grouped.</summary>
    internal bool AgiB;

    /// <summary>The node that stands for the substructure in the enclosing layout, if any.</summary>
    internal Node MgS2;

    /// <summary>The edges that leave the substructure, if known.</summary>
    internal YList<Edge> agSg;

    protected Bgih(YList<Node> nodes, LayoutGraph graph)
    {
      mgiZ = nodes;
      Vgis = graph;
    }

    /// <summary>
    /// Lays the substructure out by itself with its own layout, around the centre its nodes had,
    /// and hides its nodes so that the enclosing layout leaves them in place.
    /// </summary>
    public virtual void OND9(LayoutGraphHider hider)
    {
      if (mgiZ.Count == 0)
      {
        return;
      }
      RectD before = LayoutGraphUtilities.GetBounds(Vgis, mgiZ, new Edge[0]);
      kNDH().VgSR(this);
      RectD after = LayoutGraphUtilities.GetBounds(Vgis, mgiZ, new Edge[0]);
      double dx = before.X + before.Width * 0.5 - (after.X + after.Width * 0.5);
      double dy = before.Y + before.Height * 0.5 - (after.Y + after.Height * 0.5);
      foreach (Node node in mgiZ)
      {
        node.Layout.SetCenter(node.Layout.CenterX + dx, node.Layout.CenterY + dy);
      }
      hider.HideNodes(mgiZ);
    }

    /// <summary>Shows the substructure's nodes (and their edges) again.</summary>
    public virtual void Restore(LayoutGraphHider hider)
    {
      hider.UnhideNodes(mgiZ, true);
    }

    /// <summary>The groups of the substructure's nodes that are placed together, in insertion order.</summary>
    internal readonly List<NodeGroup> agi6 = new List<NodeGroup>();
  }
}

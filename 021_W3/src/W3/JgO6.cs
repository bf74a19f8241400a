// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  internal abstract partial class JgO6
  {
    internal abstract List<Bgih> kNDw(LayoutGraph graph);
    public virtual void Restore() { }
    protected internal virtual object sNDJ(Node node) { return default; }

    /// <summary>The type tag shared by nodes that carry no node type.</summary>
    internal static readonly object kgry = new object();

    /// <summary>The organic layout that asked for the substructures.</summary>
    protected readonly OrganicLayout mgrm;

    /// <summary>Maps a node to the substructure it is merged into; may be null.</summary>
    protected readonly IMapper<Node, Bgih> nodeToSubstructure;

    /// <summary>The smallest number of nodes or paths that makes a substructure.</summary>
    protected int SgrY;

    protected JgO6(OrganicLayout layout, IMapper<Node, Bgih> nodeToSubstructure)
    {
      mgrm = layout;
      this.nodeToSubstructure = nodeToSubstructure;
    }

    /// <summary>
    /// Whether the node may become part of a substructure: a node that is already merged only
    /// when its substructure allows nesting.
    /// </summary>
    protected internal bool ygOC(Node node)
    {
      Bgih substructure = nodeToSubstructure == null ? null : nodeToSubstructure[node];
      return substructure == null || substructure.fgiC;
    }

    /// <summary>Whether the two nodes lie in the same layout grid cell (always, without a grid).</summary>
    internal bool BgrW(Node first, Node second)
    {
      IMapper<Node, zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor> cells = first.Graph.Context.GetItemData<zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor>(zaldaNia.Layout.Grid.LayoutGrid.LayoutGridCellDescriptorDataKey);
      if (cells == null)
      {
        return true;
      }
      zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor firstCell = cells[first];
      zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor secondCell = cells[second];
      return firstCell != null ? firstCell.Equals(secondCell) : secondCell == null;
    }
  }
}

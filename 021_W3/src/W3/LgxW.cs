// Missing from the first commit; written from its callers (RgLJ, cgxQ): the layout grid of an
// organic run. Each grid line is a helper node of the graph whose simulation info the layout keeps
// fixed; the cells hold the top-level nodes that have a fixed cell.
namespace W3
{
  using System.Linq;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;

  internal partial class LgxW
  {
    private readonly LayoutGraph graph;

    private readonly Node[] rowLines;

    private readonly Node[] columnLines;

    private OrganicLayoutCore.OrganicNodeInfo[] rowLineInfos;

    private OrganicLayoutCore.OrganicNodeInfo[] columnLineInfos;

    /// <summary>The rows of the layout grid.</summary>
    internal readonly LayoutGrid.Row[] egxo;

    /// <summary>The columns of the layout grid.</summary>
    internal readonly LayoutGrid.Column[] sgxG;

    /// <summary>The number of rows.</summary>
    internal readonly int VgxO;

    /// <summary>The number of columns.</summary>
    internal readonly int YgxP;

    /// <summary>The nodes placed in each cell, by row and column.</summary>
    internal readonly ArrayList<OrganicLayoutCore.OrganicNodeInfo>[][] Dgxx;

    /// <summary>The helper nodes that stand for the grid lines.</summary>
    internal readonly FYu<Node> BgxM = new FYu<Node>();

    private LgxW(LayoutGraph graph, LayoutGrid grid)
    {
      this.graph = graph;
      egxo = grid.Rows.ToArray();
      sgxG = grid.Columns.ToArray();
      VgxO = egxo.Length;
      YgxP = sgxG.Length;
      Dgxx = new ArrayList<OrganicLayoutCore.OrganicNodeInfo>[VgxO][];
      for (int i = 0; i < VgxO; i++)
      {
        Dgxx[i] = new ArrayList<OrganicLayoutCore.OrganicNodeInfo>[YgxP];
        for (int j = 0; j < YgxP; j++)
        {
          Dgxx[i][j] = new ArrayList<OrganicLayoutCore.OrganicNodeInfo>();
        }
      }
      rowLines = CreateLines(VgxO + 1);
      columnLines = CreateLines(YgxP + 1);
    }

    /// <summary>Creates the grid of the graph's layout grid, with one helper node per grid line.</summary>
    internal static LgxW jgx2(LayoutGraph graph)
    {
      return new LgxW(graph, GraphPathHelpers.GetLayoutGrid(graph));
    }

    private Node[] CreateLines(int count)
    {
      Node[] lines = new Node[count];
      for (int i = 0; i < count; i++)
      {
        lines[i] = graph.CreateNode(new RectD(0, 0, 0, 0));
        BgxM.Add(lines[i]);
      }
      return lines;
    }

    /// <summary>The line above row <paramref name="index" />; its y-coordinate is bydx.</summary>
    internal OrganicLayoutCore.OrganicNodeInfo LgxE(int index)
    {
      return rowLineInfos[index];
    }

    /// <summary>The line left of column <paramref name="index" />; its x-coordinate is AydM.</summary>
    internal OrganicLayoutCore.OrganicNodeInfo TgxA(int index)
    {
      return columnLineInfos[index];
    }

    /// <summary>
    /// Takes the line nodes' infos, puts every top-level node with a fixed cell into that cell,
    /// lays the rows and columns out one after another (each at least its minimum size and large
    /// enough for its padding and largest node), and places the nodes that still need a position
    /// at a random point of their cell.
    /// </summary>
    internal void agxX(OrganicLayoutCore.OrganicNodeInfo[] infos, RandomSource random, LayoutGraphGrouping grouping)
    {
      rowLineInfos = rowLines.Select(node => infos[node.Index]).ToArray();
      columnLineInfos = columnLines.Select(node => infos[node.Index]).ToArray();
      IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      double[] heights = new double[VgxO];
      double[] widths = new double[YgxP];
      for (int i = 0; i < VgxO; i++)
      {
        heights[i] = System.Math.Max(egxo[i].MinimumHeight, egxo[i].TopPadding + egxo[i].BottomPadding);
      }
      for (int j = 0; j < YgxP; j++)
      {
        widths[j] = System.Math.Max(sgxG[j].MinimumWidth, sgxG[j].LeftPadding + sgxG[j].RightPadding);
      }
      foreach (Node node in graph.Nodes)
      {
        LayoutGrid.CellDescriptor descriptor = cellDescriptors?[node];
        if (BgxM.JYr(node) || descriptor == null || descriptor.IsDynamic || (grouping != null && grouping.GetParent(node) != grouping.Root))
        {
          continue;
        }
        OrganicLayoutCore.OrganicNodeInfo info = infos[node.Index];
        int row = descriptor.Row.Index;
        int column = descriptor.Column.Index;
        info.eydn.FgLe = row;
        info.eydn.zgLM = column;
        Dgxx[row][column].Append(info);
        heights[row] = System.Math.Max(heights[row], egxo[row].TopPadding + egxo[row].BottomPadding + info.VydO);
        widths[column] = System.Math.Max(widths[column], sgxG[column].LeftPadding + sgxG[column].RightPadding + info.RydP);
      }
      double y = 0;
      for (int i = 0; i <= VgxO; i++)
      {
        rowLineInfos[i].bydx = y;
        y += i < VgxO ? heights[i] : 0;
      }
      double x = 0;
      for (int j = 0; j <= YgxP; j++)
      {
        columnLineInfos[j].AydM = x;
        x += j < YgxP ? widths[j] : 0;
      }
      for (int i = 0; i <= VgxO; i++)
      {
        rowLineInfos[i].AydM = x / 2;
      }
      for (int j = 0; j <= YgxP; j++)
      {
        columnLineInfos[j].bydx = y / 2;
      }
      for (int i = 0; i < VgxO; i++)
      {
        for (int j = 0; j < YgxP; j++)
        {
          ArrayList<OrganicLayoutCore.OrganicNodeInfo> cell = Dgxx[i][j];
          for (int k = 0; k < cell.Size(); k++)
          {
            OrganicLayoutCore.OrganicNodeInfo info = cell.Get(k);
            if (info.eydn.dgLx)
            {
              double left = columnLineInfos[j].AydM + sgxG[j].LeftPadding + info.RydP / 2;
              double right = columnLineInfos[j + 1].AydM - sgxG[j].RightPadding - info.RydP / 2;
              double top = rowLineInfos[i].bydx + egxo[i].TopPadding + info.VydO / 2;
              double bottom = rowLineInfos[i + 1].bydx - egxo[i].BottomPadding - info.VydO / 2;
              info.AydM = random.CRj(left, System.Math.Max(left, right));
              info.bydx = random.CRj(top, System.Math.Max(top, bottom));
            }
          }
        }
      }
    }

    /// <summary>Removes the grid line helper nodes from the graph again.</summary>
    internal void JgxY()
    {
      foreach (Node node in BgxM)
      {
        if (graph.Contains(node))
        {
          graph.Remove(node);
        }
      }
    }

    /// <summary>A cell of the grid: moving it moves its nodes (group nodes with their content).</summary>
    internal sealed class NodeGridCell : GridConstraintHelper.Cell
    {
      private readonly OrganicLayoutCore.Vector3D centerSum;

      private readonly LayoutGraphGrouping grouping;

      private readonly OrganicLayoutCore.OrganicNodeInfo[] infos;

      private readonly ArrayList<OrganicLayoutCore.OrganicNodeInfo> nodes = new ArrayList<OrganicLayoutCore.OrganicNodeInfo>();

      internal NodeGridCell(int row, int column, OrganicLayoutCore.Vector3D centerSum, LayoutGraphGrouping grouping, OrganicLayoutCore.OrganicNodeInfo[] infos) : base(row, column)
      {
        this.centerSum = centerSum;
        this.grouping = grouping;
        this.infos = infos;
      }

      /// <summary>Adds a node to the cell.</summary>
      internal void cyyV(OrganicLayoutCore.OrganicNodeInfo info)
      {
        nodes.Append(info);
      }

      public override bool Empty => nodes.IsEmpty();

      public override RectD CNwD()
      {
        if (nodes.IsEmpty())
        {
          return GetBounds();
        }
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int i = 0; i < nodes.Size(); i++)
        {
          OrganicLayoutCore.OrganicNodeInfo info = nodes.Get(i);
          minX = System.Math.Min(minX, info.AydM - info.RydP / 2);
          minY = System.Math.Min(minY, info.bydx - info.VydO / 2);
          maxX = System.Math.Max(maxX, info.AydM + info.RydP / 2);
          maxY = System.Math.Max(maxY, info.bydx + info.VydO / 2);
        }
        return new RectD(minX, minY, maxX - minX, maxY - minY);
      }

      public override void CNwj(RectD value)
      {
        RectD current = CNwD();
        double dx = value.X - current.X;
        double dy = value.Y - current.Y;
        base.CNwj(value);
        for (int i = 0; i < nodes.Size(); i++)
        {
          OrganicLayoutCore.OrganicNodeInfo info = nodes.Get(i);
          Move(info, dx, dy);
          if (grouping != null && grouping.IsGroupNode(info.mydY))
          {
            foreach (Node descendant in grouping.GetDescendants(info.mydY))
            {
              Move(infos[descendant.Index], dx, dy);
            }
          }
        }
      }

      private void Move(OrganicLayoutCore.OrganicNodeInfo info, double dx, double dy)
      {
        info.AydM += dx;
        info.bydx += dy;
        centerSum.Vyd7 += dx;
        centerSum.KydX += dy;
      }

      public override double ENwQ() => 0;

      public override double qNwG() => 0;

      public override double HNwo() => 0;

      public override double FNwi() => 0;

      public override object JNww() => null;
    }

    /// <summary>A grid line; its position is the position of the line's helper node.</summary>
    internal sealed class GridLineSeparator : GridConstraintHelper.Separator
    {
      private readonly OrganicLayoutCore.OrganicNodeInfo line;

      internal GridLineSeparator(int index, OrganicLayoutCore.OrganicNodeInfo line) : base(index)
      {
        this.line = line;
      }

      public override RectD CNwD() => new RectD(line.AydM, line.bydx, 0, 0);

      public override void CNwj(RectD value)
      {
        line.AydM = value.X + value.Width / 2;
        line.bydx = value.Y + value.Height / 2;
      }

      public override double ENwQ() => 0;

      public override double qNwG() => 0;

      public override double HNwo() => 0;

      public override double FNwi() => 0;

      public override object JNww() => null;
    }
  }
}

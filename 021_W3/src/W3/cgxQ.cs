/*
 * Places waypoints into the cells of a grid built on GridConstraintHelper and then has the base
 * solve the grid. The factory overrides build cells and separators from the routing data and from
 * router.AgmI, the LgxW grid whose boundary nodes LocateInGrid also reads. Rgxi is the entry
 * point: if any node has dgLx unset it calls SolveConstraints(false); otherwise it first gives
 * top-level waypoints that lack them a column and row index (FgLe, zgLM), and solves with true
 * only when none is left unplaced. Pgxw reads those same indices to find, for each boundary, the
 * waypoints reaching furthest toward it, and links them to separators and port candidates only
 * when their extents do not overlap.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
namespace W3
{
  internal class cgxQ : GridConstraintHelper
  {
    private readonly RgLJ.IOrbitContext routingData;
    private readonly RgLJ router;

    /// <summary>
    /// Forwards egxo and sgxG of the owner's AgmI grid to the base constructor; owner is kept
    /// because the separator factories and LocateInGrid read AgmI later.
    /// </summary>
    internal cgxQ(RgLJ.IOrbitContext data, RgLJ owner) : base(owner.AgmI.egxo, owner.AgmI.sgxG)
    {
      routingData = data;
      router = owner;
    }

    public override Cell CreateCell(int column, int row)
    {
      // Every cell gets the same three routing-data values; only column and row differ between
      // cells.
      return new LgxW.NodeGridCell(column, row, routingData.QNJz(), routingData.rNTd(), routingData.mNTW());
    }

    public override Separator CreateRowSeparator(int index)
    {
      // Each row separator wraps the boundary node LgxE returns for the same index.
      return new LgxW.GridLineSeparator(index, router.AgmI.LgxE(index));
    }

    public override Separator CreateColumnSeparator(int index)
    {
      // Each column separator wraps the boundary node TgxA returns for the same index.
      return new LgxW.GridLineSeparator(index, router.AgmI.TgxA(index));
    }

    public void Rgxi()
    {
      // A single node with dgLx unset makes the whole pass fall back to SolveConstraints(false), and no
      // waypoints are assigned.
      foreach (OrganicLayoutCore.OrganicNodeInfo node in routingData.mNTW())
      {
        if (!node.eydn.dgLx)
        {
          SolveConstraints(false);
          UpdateGrid();
          return;
        }
      }

      // When any waypoint stays unplaced the returned list is non-empty, and neither
      // SolveConstraints nor UpdateGrid runs in this call.
      if (AssignUnassignedWaypoints().IsEmpty())
      {
        SolveConstraints(true);
        UpdateGrid();
      }
    }

    /// <summary>
    /// Tries to assign row and column information to all unassigned waypoints
    /// (as of <see cref="M:W3.cgxQ.Rgxi" />). This is done by locating the waypoint inside
    /// the boundaries of columns and rows.
    /// </summary>
    /// <returns>a list of waypoints that could not be assigned</returns>
    private ArrayList<OrganicLayoutCore.OrganicNodeInfo> AssignUnassignedWaypoints()
    {
      ArrayList<OrganicLayoutCore.OrganicNodeInfo> buffer = new ArrayList<OrganicLayoutCore.OrganicNodeInfo>();
      foreach (OrganicLayoutCore.OrganicNodeInfo node in routingData.mNTW())
      {
        if (!node.RydS)
        {
          // Only nodes with RydS unset and at least one index still -1 are tried; nodes whose
          // parent is not the root are skipped and are not reported in the returned list either.
          if (node.eydn.FgLe == -1 || node.eydn.zgLM == -1)
          {
            if (IsTopLevel(node.mydY))
            {
              if (!LocateInGrid(node))
              {
                buffer.Append(node);
              }
            }
          }
        }
      }
      return buffer;
    }

    private bool IsTopLevel(zaldaNia.Layout.Graph.Node graphNode)
    {
      // A null rNTd() makes every node count as top-level. The casts to object force a reference
      // comparison, bypassing any overloaded == on the node type.
      return (routingData.rNTd() == null || 
              (object)routingData.rNTd().GetParent(graphNode) == (object)routingData.rNTd().Root); 
    }

    private bool LocateInGrid(OrganicLayoutCore.OrganicNodeInfo waypoint)
    {
      LgxW grid = router.AgmI;
      // Ranges are inclusive on both ends and the first match wins, so a waypoint on a shared
      // boundary takes the lower index: with LgxE x-values 0, 10, 20, a bydx of 10 lands in column
      // 0. LgxE(i + 1) is read for i up to VgxO - 1, so LgxE must accept the index VgxO.
      for (int i = 0; i < grid.VgxO; ++i)
      {
        OrganicLayoutCore.OrganicNodeInfo columnStart = grid.LgxE(i);
        OrganicLayoutCore.OrganicNodeInfo columnEnd = grid.LgxE(i + 1);
        if ((columnStart.bydx <= waypoint.bydx) && (waypoint.bydx <= columnEnd.bydx))
        {
          for (int i2 = 0; i2 < grid.YgxP; ++i2)
          {
            OrganicLayoutCore.OrganicNodeInfo rowStart = grid.TgxA(i2);
            OrganicLayoutCore.OrganicNodeInfo rowEnd = grid.TgxA(i2 + 1);
            if ((rowStart.AydM <= waypoint.AydM) && (waypoint.AydM <= rowEnd.AydM))
            {
              ((LgxW.NodeGridCell)GetCell(i, i2)).cyyV(waypoint);
              // The cast relies on GetCell returning a cell made by CreateCell; the waypoint is
              // added to that cell before its indices are written.
              waypoint.eydn.FgLe = i;
              waypoint.eydn.zgLM = i2;
              return true;
            }
          }
        }
      }
      // Reached when bydx or AydM lies outside every range; the waypoint's indices stay unchanged.
      return false;
    }

    internal void Pgxw(ArrayList<RgLJ.OrganicGraphNode> points)
    {
      // Each array has one slot per boundary, so zgLM must be below GetColumnCount() and FgLe
      // below RowCount, or the index + 1 writes go past the end.
      int columnCount = RowCount;
      int rowCount = GetColumnCount();
      RgLJ.OrganicGraphNode[] rowLower = new RgLJ.OrganicGraphNode[rowCount + 1];
      RgLJ.OrganicGraphNode[] rowUpper = new RgLJ.OrganicGraphNode[rowCount + 1];
      RgLJ.OrganicGraphNode[] columnLower = new RgLJ.OrganicGraphNode[columnCount + 1];
      RgLJ.OrganicGraphNode[] columnUpper = new RgLJ.OrganicGraphNode[columnCount + 1];
      for (int i = 0; i < points.Size(); i++)
      {
        RgLJ.OrganicGraphNode point = points.Get(i);

        OrganicLayoutCore.OrganicNodeInfo node = point.NodeInfo;
        // Only placed waypoints count here: RydS and dgLx both unset and both indices
        // non-negative.
        if (!(node.RydS) && !(node.eydn.dgLx))
        {
          int dummyX = node.eydn.FgLe;
          int dummyY = node.eydn.zgLM;
          if (dummyX >= 0 && dummyY >= 0)
          {
            var upperRowNode = rowUpper[dummyY + 1] != null ? rowUpper[dummyY + 1].NodeInfo : null;
            // Slot y + 1 keeps the waypoint in row y with the largest bottom edge AydM + RydP/2,
            // and slot y the one with the smallest top edge AydM - RydP/2. Example: AydM 50 and
            // RydP 10 in row 2 offer 55 to rowUpper[3] and 45 to rowLower[2]. On ties the earlier
            // point stays.
            if (upperRowNode == null || upperRowNode.AydM + upperRowNode.RydP * 0.5 < node.AydM + node.RydP * 0.5)
            {
              rowUpper[dummyY + 1] = point;
            }
            var lowerRowNode = rowLower[dummyY] != null ? rowLower[dummyY].NodeInfo : null;
            if (lowerRowNode == null || lowerRowNode.AydM - lowerRowNode.RydP * 0.5 > node.AydM - node.RydP * 0.5)
            {
              rowLower[dummyY] = point;
            }
            var upperColumnNode = columnUpper[dummyX + 1] != null ? columnUpper[dummyX + 1].NodeInfo : null;
            // The same extremes for x, using bydx and VydO in column FgLe.
            if (upperColumnNode == null || upperColumnNode.bydx + upperColumnNode.VydO * 0.5 < node.bydx + node.VydO * 0.5)
            {
              columnUpper[dummyX + 1] = point;
            }
            var lowerColumnNode = columnLower[dummyX] != null ? columnLower[dummyX].NodeInfo : null;
            if (lowerColumnNode == null || lowerColumnNode.bydx - lowerColumnNode.VydO * 0.5 > node.bydx - node.VydO * 0.5)
            {
              columnLower[dummyX] = point;
            }
          }
        }
      }

      // If any of the four arrays has overlapping extents, no separator is linked and no port
      // candidate is added.
      if (IsMonotonic(rowLower, true) && IsMonotonic(rowUpper, true) && IsMonotonic(columnLower, false) && IsMonotonic(columnUpper, false))
      {
        // The same waypoint can be the extreme of both a row and a column, or of both sides of one
        // boundary. The set keeps it from being added to portCandidates twice.
        var processed = new System.Collections.Generic.HashSet<RgLJ.OrganicGraphNode>();
        // The x-extreme arrays go to rowSeparators and the y-extreme arrays to columnSeparators. A
        // predecessor is the waypoint reaching furthest toward the boundary from the lower-index
        // side, and a successor the one reaching furthest from the higher side. Either may be
        // null, and boundary 0 always has a null predecessor.
        for (int i = 0; i < columnCount + 1; i++)
        {
          var column = rowSeparators[i];
          column.predecessor = columnUpper[i];
          column.successor = columnLower[i];
          AddBoundaryWaypoint(columnUpper[i], processed);
          AddBoundaryWaypoint(columnLower[i], processed);
        }
        for (int i = 0; i < rowCount + 1; i++)
        {
          var row = columnSeparators[i];
          row.predecessor = rowUpper[i];
          row.successor = rowLower[i];
          AddBoundaryWaypoint(rowUpper[i], processed);
          AddBoundaryWaypoint(rowLower[i], processed);
        }
      }
    }

    private void AddBoundaryWaypoint(RgLJ.OrganicGraphNode point, System.Collections.Generic.HashSet<RgLJ.OrganicGraphNode> processed)
    {
      // Null slots, left where a cell had no placed waypoint, are skipped.
      if (point != null && !processed.Contains(point))
      {
        processed.Add(point);
        portCandidates.Append(new PortCandidatePlaceholder(point));
      }
    }

    private bool IsMonotonic(RgLJ.OrganicGraphNode[] waypoints, bool isColumn)
    {
      // Null entries are skipped, so each filled slot is compared with the previous filled one.
      RgLJ.OrganicGraphNode lastNode = null;
      for (int i = 0; i < waypoints.Length; i++)
      {
        RgLJ.OrganicGraphNode node = waypoints[i];
        if (lastNode != null && node != null)
        {
          var currentY = node.NodeInfo.AydM;
          var lastY = lastNode.NodeInfo.AydM;
          // With isColumn true the y extents must not overlap: a previous node with AydM 10 and
          // RydP 4 ends at 12, so a current node with AydM 13 and RydP 4, starting at 11, fails.
          // Edges that only touch pass.
          if (isColumn && currentY - node.NodeInfo.RydP / 2.0 < lastY + lastNode.NodeInfo.RydP / 2.0)
          {
            return false;
          }
          var currentX = node.NodeInfo.bydx;
          var lastX = lastNode.NodeInfo.bydx;

          // With isColumn false the same check runs on x, using bydx and VydO.
          if (!isColumn && currentX - node.NodeInfo.VydO / 2.0 < lastX + lastNode.NodeInfo.VydO / 2.0)
          {
            return false;
          }
        }
        if (node != null)
        {
          lastNode = node;
        }
      }
      return true;
    }
  }
}

/*
 * Charges an extra cost during path search when a step moves a route back away from its target in
 * layout-grid rows or columns. Initialize looks up the layout grid, and
 * InitializeCurrentPathRequest reads the per-edge reentrance cost and decides whether the check
 * runs. CalculateAllCosts then calls IsReentrance, which compares the grid indices that
 * GridCellPartitioner stored on the source, target, origin and entered cells.
 */
using zaldaNia.Layout.Grid;

namespace zaldaNia.Layout.Router
{
	internal sealed class GridCellReentranceExtension : PathSearchExtension
	{
		private double reentranceCost;

		private bool reentranceCostEnabled;

		private LayoutGrid layoutGrid;

		protected internal override void CleanUp()
		{
			base.CleanUp();
			this.layoutGrid = null;
		}

		protected internal override void Initialize(PathSearchConfiguration configuration)
		{
			base.Initialize(configuration);
			this.layoutGrid = W3.GraphPathHelpers.GetLayoutGrid(configuration.Graph);
		}

		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			this.reentranceCost = base.Context.CurrentEdgeDescriptor.EdgeRouterCosts.LayoutGridCellReentranceCost;
			// This must run after Initialize, because the flag depends on layoutGrid; a cost of
			// zero or less turns the check off for this edge.
			this.reentranceCostEnabled = (this.layoutGrid != null && this.reentranceCost > 0.0);
		}

		internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell origin, OrthogonalInterval[] xintervals, EdgeCellInfo[] path, double[] g, double[] costs)
		{
			double num = 0.0;
			// Entrances without an EnterDirection are never charged.
			if (this.reentranceCostEnabled && entrance.EnterDirection != null && this.IsReentrance(entrance, origin))
			{
				num = this.reentranceCost;
			}
			if (num > 0.0)
			{
				// Every entry of g is set to the same cost; when no reentrance is found, g is left
				// unchanged, and costs is not written here.
				W3.ArrayOps.SetAll(g, num);
			}
		}

		private bool IsReentrance(CellEntrance entrance, PartitionCell origin)
		{
			// Only the first source cell and the first target cell are used as reference points.
			PartitionCell sourceCell = base.Context.GetSourceCell(0);
			int num = GridCellReentranceExtension.GetRowIndex(sourceCell);
			int num2 = GridCellReentranceExtension.GetColumnIndex(sourceCell);
			PartitionCell targetCell = base.Context.GetTargetCell(0);
			int num3 = GridCellReentranceExtension.GetRowIndex(targetCell);
			int num4 = GridCellReentranceExtension.GetColumnIndex(targetCell);
			PartitionCell cell = entrance.Cell;
			// If the source row index is below the target's, stepping to a smaller row turns back:
			// with source row 2, target row 5, origin row 4 and entered row 3, this returns true.
			if (num < num3 && GridCellReentranceExtension.GetRowIndex(origin) > GridCellReentranceExtension.GetRowIndex(cell))
			{
				return true;
			}
			if (num > num3 && GridCellReentranceExtension.GetRowIndex(origin) < GridCellReentranceExtension.GetRowIndex(cell))
			{
				return true;
			}
			// When source and target share a row, moving further from that row on either side also
			// counts: with shared row 3, origin row 4 and entered row 5, this returns true.
			if (num == num3 && GridCellReentranceExtension.GetRowIndex(cell) > num3 && GridCellReentranceExtension.GetRowIndex(cell) > GridCellReentranceExtension.GetRowIndex(origin))
			{
				return true;
			}
			if (num == num3 && GridCellReentranceExtension.GetRowIndex(cell) < num3 && GridCellReentranceExtension.GetRowIndex(cell) < GridCellReentranceExtension.GetRowIndex(origin))
			{
				return true;
			}
			// Columns are checked with the same four rules as rows.
			if (num2 < num4 && GridCellReentranceExtension.GetColumnIndex(origin) > GridCellReentranceExtension.GetColumnIndex(cell))
			{
				return true;
			}
			if (num2 > num4 && GridCellReentranceExtension.GetColumnIndex(origin) < GridCellReentranceExtension.GetColumnIndex(cell))
			{
				return true;
			}
			if (num2 == num4 && GridCellReentranceExtension.GetColumnIndex(cell) > num4 && GridCellReentranceExtension.GetColumnIndex(cell) > GridCellReentranceExtension.GetColumnIndex(origin))
			{
				return true;
			}
			if (num2 == num4 && GridCellReentranceExtension.GetColumnIndex(cell) < num4 && GridCellReentranceExtension.GetColumnIndex(cell) < GridCellReentranceExtension.GetColumnIndex(origin))
			{
				return true;
			}
			return false;
		}

		private static int GetRowIndex(PartitionCell cell)
		{
			GridCellPartitioner.CellData cellData = cell.GetContextData<GridCellPartitioner.CellData>(PartitionCell.LayoutGridInfoKey);
			// Cells without grid data report -1 and so compare as lying before row 0; with source,
			// target and origin all in row 3, entering such a cell returns true.
			if (cellData == null)
			{
				return -1;
			}
			return cellData.RowIndex;
		}

		private static int GetColumnIndex(PartitionCell cell)
		{
			GridCellPartitioner.CellData cellData = cell.GetContextData<GridCellPartitioner.CellData>(PartitionCell.LayoutGridInfoKey);
			if (cellData == null)
			{
				return -1;
			}
			return cellData.ColumnIndex;
		}
	}
}

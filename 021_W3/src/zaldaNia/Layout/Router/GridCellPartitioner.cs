/*
 * Splits the routing area into one rectangle per layout-grid cell and attaches row and column
 * indices to the partition cells built from them. PreparePartition sorts columns and rows by
 * position and makes them contiguous. It then passes each cell rectangle, together with a
 * CellData, to this.CWSD().kWSM. OnCellFinalized copies CellData found on a cell's obstacles into
 * the cell's context data under LayoutGridInfoKey, and OnCellUnlocked removes it again.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Router
{
	internal sealed class GridCellPartitioner : PartitionExtensionBase
	{
		public override void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition configurationCallback)
		{
			base.PreparePartition(configuration, configurationCallback);
			LayoutGrid layoutGrid = GraphPathHelpers.GetLayoutGrid(configuration.Graph);
			// Without a layout grid, the partition stays as the base class prepared it.
			if (layoutGrid == null)
			{
				return;
			}
			YList<LayoutGrid.Column> yList = layoutGrid.GetColumns();
			YList<LayoutGrid.Row> yList2 = layoutGrid.GetRows();
			// Sorting first makes the running indices num2 and num follow ascending position order
			// rather than the order in which the grid returns its lists.
			yList.Sort(new Comparison<LayoutGrid.Column>(GridCellPartitioner.CompareColumnsByPosition));
			yList2.Sort(new Comparison<LayoutGrid.Row>(GridCellPartitioner.CompareRowsByPosition));
			LayoutGrid.Column column = null;
			int num = 0;
			int num2 = 0;
			foreach (LayoutGrid.Column column2 in yList)
			{
				// Each column after the first starts where the previous one ends, which closes
				// gaps and overlaps: a column at 0 with width 50, followed by one at 60 with width
				// 40, gives the second an x of 50 and width 40, and its Position is rewritten to
				// 50.
				double num3 = (column != null) ? (column.Position + column.Width) : column2.Position;
				double width = column2.Width;
				LayoutGrid.Row row = null;
				foreach (LayoutGrid.Row row2 in yList2)
				{
					// Rows are made contiguous the same way; this pass repeats for every column
					// but yields the same y values after the first column has rewritten the rows.
					double num4 = (row != null) ? (row.Position + row.Height) : row2.Position;
					double height = row2.Height;
					LayoutGrid.CellDescriptor cd = layoutGrid.CreateCellDescriptor(row2, column2);
					this.CWSD().kWSM(new RectD(num3, num4, width, height), new GridCellPartitioner.CellData(cd, num2, num));
					row2.Position = num4;
					row2.Height = height;
					row = row2;
					num++;
				}
				column2.Position = num3;
				column2.Width = width;
				column = column2;
				num2++;
				// The row index restarts for each column, so every CellData carries a column and
				// row index that both count from 0.
				num = 0;
			}
		}

		public override void OnCellFinalized(PartitionCell cell)
		{
			foreach (RoutingObstacle routingObstacle in this.CWSD().GetObstacles(cell))
			{
				// Only obstacle data of type CellData is copied; other obstacles on the cell are
				// ignored.
				if (routingObstacle.Data is GridCellPartitioner.CellData)
				{
					cell.SetContextData<GridCellPartitioner.CellData>(PartitionCell.LayoutGridInfoKey, (GridCellPartitioner.CellData)routingObstacle.Data);
				}
			}
		}

		public override void OnCellUnlocked(PartitionCell cell)
		{
			cell.RemoveContextData<GridCellPartitioner.CellData>(PartitionCell.LayoutGridInfoKey);
		}

		/// <summary>
		/// Orders by ascending Position and returns 0 for equal positions; CompareRowsByPosition
		/// applies the same rule to rows.
		/// </summary>
		private static int CompareColumnsByPosition(LayoutGrid.Column column1, LayoutGrid.Column column2)
		{
			double position = column1.Position;
			double position2 = column2.Position;
			if (position < position2)
			{
				return -1;
			}
			if (position > position2)
			{
				return 1;
			}
			return 0;
		}

		private static int CompareRowsByPosition(LayoutGrid.Row row1, LayoutGrid.Row row2)
		{
			double position = row1.Position;
			double position2 = row2.Position;
			if (position < position2)
			{
				return -1;
			}
			if (position > position2)
			{
				return 1;
			}
			return 0;
		}

		internal sealed class CellData
		{
			internal CellData(LayoutGrid.CellDescriptor descriptor, int columnIndex, int rowIndex)
			{
				this.Descriptor = descriptor;
				this.ColumnIndex = columnIndex;
				this.RowIndex = rowIndex;
			}

			internal readonly int RowIndex;

			internal readonly int ColumnIndex;

			internal readonly LayoutGrid.CellDescriptor Descriptor;
		}
	}
}

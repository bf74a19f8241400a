/*
 * Runs the core layout of a graph whose nodes sit in grid cells by translating that grid into an
 * inner grid, whose rows and columns are swapped or reversed to match the installed orientation,
 * and then copying the computed positions and sizes back. ApplyLayoutImpl drives each run: it
 * temporarily rewrites grouping and cell descriptor data, builds the inner grid with
 * CreateInnerGrid, and hides group nodes that span cells. It then brackets the core layout with
 * StitchColumns and ApplyStitchedColumns, which fold columns without fixed cells into their
 * neighbours and later lay them out again. Orientation, the row and column mappings and the
 * stitching maps are instance fields written early in a run and read by later steps, so those
 * steps depend on this call order. The temporary grouping, descriptor and column data changes are
 * undone before a run returns, and the side-effect flag is cleared on both normal exits.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// This <see cref="LayoutStageBase"/> lays out the graph on an inner <see cref="LayoutGrid"/> that is adapted to
    /// the layout orientation and transfers the resulting column and row geometry back to the original grid.
    /// </summary>
    internal class GridSizingStage : LayoutStageBase
    {
      /// <summary>
      /// A map of columns of the inner <see cref="LayoutGrid"/> to the stitched columns that replace them.
      /// </summary>
      DefaultingHashMap<LayoutGrid.Column, LayoutGrid.Column> stitchedColumnMap;


      /// <summary>
      /// A map of stitched columns to the columns that were merged into them.
      /// </summary>
      DefaultingHashMap<LayoutGrid.Column, YList<LayoutGrid.Column>> mergedColumnsMap;


      /// <summary>
      /// The columns behind the last stitched column. These will be assigned their minimum widths after
      /// running the core layout.
      /// </summary>
      YList<LayoutGrid.Column> trailingColumns = null;


      /// <summary>
      /// The last column of the inner grid that was replaced by a stitched column.
      /// </summary>
      LayoutGrid.Column lastStitchedColumn;


      /// <summary>
      /// The actual grid.
      /// </summary>
      LayoutGrid originalGrid;


      /// <summary>
      /// Restores the column data of the hierarchical layout core if it already existed before the columns
      /// were stitched.
      /// </summary>
      RestoreToken columnDataRestoreToken;


      /// <summary>
      /// Flag value of the orientation.
      /// </summary>
      LayoutOrientation orientation;


      /// <summary>
      /// A flag to indicate if the columns order has been reverted by <see cref="OrientationStage"/>.
      /// </summary>
      bool revertsColumns;


      /// <summary>
      /// A map of rows of the original <see cref="LayoutGrid"/> to the rows or columns of the inner grid.
      /// </summary>
      DefaultingHashMap<LayoutGrid.Row, IComparable> rowMapping;


      /// <summary>
      /// A map of columns of the original <see cref="LayoutGrid"/> to the columns or rows of the inner grid.
      /// </summary>
      DefaultingHashMap<LayoutGrid.Column, IComparable> columnMapping;


      /// <summary>
      /// Avoid side effects. If set, the computed geometry is not transferred to the columns, rows and the nodes
      /// of spanning cells. The flag is reset after each layout run.
      /// </summary>
      bool avoidSideEffects;


      /// <summary>
      /// Creates a new instance of a <see cref="GridSizingStage"/>.
      /// </summary>
      public GridSizingStage() : base(null) { }


      /// <summary>
      /// Determines if the node is a group node whose children are all spanning group nodes.
      /// </summary>
      private static bool HasOnlySpanningGroupChildren(Node a, LayoutGraphGrouping b,
        IMapper<Node, LayoutGrid.CellDescriptor> c)
      {
        // A node that is not a group node never qualifies, so the caller then judges it by its own
        // cell alone.
        if (!b.IsGroupNode(a))
        {
          return false;
        }

        // A group with no children passes the loop and yields true; when the mapper c is null
        // every child fails the check, so any group with at least one child yields false.
        foreach (Node d in b.GetChildren(a))
        {
          LayoutGrid.CellDescriptor e = c?[d];
          if (!(b.IsGroupNode(d) && e != null && e.IsSpanning))
          {
            return false;
          }
        }

        return true;
      }


      #region Overwritten methods.
      /// <summary>
      /// Overwritten <see cref="LayoutStageBase.ApplyLayoutImpl"/> implementation to perform a
      /// layout calculation on the given <see cref="LayoutGraph"/>.
      /// </summary>
      /// <param name="graph">Represents the graph to be layout. This is a value passed from the Layout framework,
      /// and should not be <see langword="null"/>.</param>
      protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
      {
        LayoutGrid a = GraphPathHelpers.GetLayoutGrid(graph);

        // With no grid there is nothing to translate, so the core layout runs directly on the
        // graph, and the flag is cleared here because the reset at the end of the method is
        // skipped.
        if (a == null)
        {
          CoreLayout.ApplyLayout(graph);
          this.avoidSideEffects = false;
          return;
        }

        // The token returned here is restored last, after the descriptor mapper is put back, so
        // whatever this call changes lasts for the whole run.
        RestoreToken restoreToken1 = LayoutGrid.HandleBadCellDescriptors(graph);
        this.originalGrid = a;

        // mapper1 captures the descriptor data before AssignGridCells runs and is registered again
        // near the end, which makes every later rewrite of this data key temporary.
        IMapper<Node, LayoutGrid.CellDescriptor> mapper1 = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
        i7fV.AssignGridCells(graph);
        // Read again after AssignGridCells, so the classification below sees the descriptors as
        // that call leaves them.
        IMapper<Node, LayoutGrid.CellDescriptor> mapper2 = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
        // spanningCellDefined turns true for any unmarked node with a fixed spanning cell;
        // dynamicCellsOnly stays true only while no unmarked node has a fixed cell, which includes
        // a graph without any descriptors.
        bool spanningCellDefined = false;
        bool dynamicCellsOnly = true;

        LayoutGraphGrouping layoutGraphGrouping1 = LayoutGraphGrouping.CreateReadOnlyView(graph);
        // mapper3 marks the nodes that remain group nodes in the temporary grouping built below;
        // unmarked group nodes are treated as ordinary nodes with their own cells.
        IMapper<Node, bool> mapper3 = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
        foreach (Node node in graph.Nodes)
        {
          LayoutGrid.CellDescriptor cell = mapper2?[node];
          bool isGroupNode = layoutGraphGrouping1.IsGroupNode(node);
          // Because && binds tighter than ||, a group node is kept either when it has its own
          // fixed spanning cell or when at least one child is not a spanning group node. Example:
          // a group whose two children are spanning group nodes, with a single fixed cell of its
          // own, is not kept and falls into the else branch as an ordinary fixed node.
          if (isGroupNode && cell != null && !cell.IsDynamic && cell.IsSpanning || isGroupNode &&
            !HasOnlySpanningGroupChildren(node, layoutGraphGrouping1, mapper2))
          {
            mapper3[node] = true;
          }
          else if (cell != null && !cell.IsDynamic)
          {
            if (cell.IsSpanning)
            {
              spanningCellDefined = true;
            }

            dynamicCellsOnly = false;
          }
        }

        // Kept groups stay group nodes and every node keeps its original parent; this grouping is
        // restored after the spanning-group replacement made later has been undone.
        LayoutGraphGrouping temp5 = LayoutGraphGrouping.ReplaceGrouping(graph,
          node => mapper3[node], node => layoutGraphGrouping1.GetParent(node));
        if (!graph.IsEmpty)
        {
          {
            // Column and row reordering is skipped as soon as one spanning cell was seen;
            // otherwise the grid's own flags decide.
            if (!spanningCellDefined && a.OptimizeColumnOrder)
            {
              a.OptimizeColumns(graph);
            }

            if (!spanningCellDefined && a.OptimizeRowOrder)
            {
              a.OptimizeRows(graph);
            }

            // default1 exists only when no unmarked node has a fixed cell; in that case nodes with
            // a dynamic or missing cell are all put into the single cell at row 0, column 0.
            LayoutGrid.CellDescriptor default1 = dynamicCellsOnly ? a.CreateCellDescriptor(0, 0) : null;

            // Unmarked nodes with a fixed cell keep it; kept groups keep their fixed cell only if
            // it is spanning and get null otherwise. Nodes with a dynamic or missing cell get
            // default1 if unmarked and null if kept, so dynamic cells are dropped whenever some
            // fixed cell exists.
            IMapper<Node, LayoutGrid.CellDescriptor> temp7 = Mappers.FromDelegate<Node, LayoutGrid.CellDescriptor>(node =>
            {
              LayoutGrid.CellDescriptor cell = mapper2?[node];
              if (cell != null && !cell.IsDynamic)
              {
                return !mapper3[node] || cell.IsSpanning ? cell : null;
              }
              else
              {
                return !mapper3[node] ? default1 : null;
              }
            }, null);
            // Replaces the descriptor data for the rest of the run; CreateInnerGrid reads this
            // filtered view, and mapper1 is registered again near the end.
            graph.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey, temp7);
          }
        }

        // Besides the grid, this sets orientation, revertsColumns and both mappings that
        // TransferGeometryToOriginalGrid relies on, and replaces the descriptor data again with
        // cells of the inner grid.
        LayoutGrid innerGrid = this.CreateInnerGrid(graph, a);


        YList<Node> dataNodes = new YList<Node>();
        LayoutGraphGrouping layoutGraphGrouping2;
        // dataNodes receives the group nodes that have a fixed spanning cell; they are hidden
        // during the core layout and sized afterwards from the cells they cover.
        layoutGraphGrouping2 = ReplaceSpanningGroups(graph, dataNodes);

        LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
        layoutGraphHider.HideNodes(dataNodes);
        // If hiding left no nodes, stitching and the core layout are skipped and the inner grid
        // only gets minimum sizes, so the transfer below still has positions to copy.
        if (graph.Nodes.Count > 0)
        {
          // StitchColumns must come first because it registers per-node column data under the
          // hierarchical core's column key before the core layout runs; ApplyStitchedColumns must
          // follow to undo that data and lay the inner grid columns out again.
          this.StitchColumns(innerGrid, graph);
          CoreLayout.ApplyLayout(graph);
          this.ApplyStitchedColumns(graph, innerGrid);
        }
        else if (!this.avoidSideEffects)
        {
          this.AssignMinimumSizes(innerGrid);
        }


        // The spanning group nodes are among the hidden ones, so they are brought back before
        // being sized below.
        layoutGraphHider.UnhideAll();


        if (!this.avoidSideEffects)
        {
          // The descriptor data now holds the inner grid cells written by CreateInnerGrid, so the
          // bounds below are in inner grid coordinates.
          IMapper<Node, LayoutGrid.CellDescriptor> mapper = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
          foreach (Node node in dataNodes)
          {
            LayoutGrid.CellDescriptor cell = mapper[node];

            // Starting from the extreme values lets the first cell set the bounds, and the node
            // becomes the bounding box of all its cells. Example: columns at 0 (width 50) and 50
            // (width 30) with one row at 10 (height 20) give size 80 by 20 at location (0, 10).
            double d = double.MaxValue;
            double e = double.MaxValue;
            double f = double.MinValue;
            double g = double.MinValue;
            foreach (LayoutGrid.Cell cell2 in cell.Cells)
            {
              LayoutGrid.Column column = cell2.Column;
              d = Math.Min(d, column.Position);
              f = Math.Max(f, column.Position + column.Width);
              LayoutGrid.Row row = cell2.Row;
              e = Math.Min(e, row.Position);
              g = Math.Max(g, row.Position + row.Height);
            }

            node.Layout.SetSize(f - d, g - e);
            node.Layout.SetLocation(d, e);
          }


          // Every edge touching a spanning group node has its path reset after the node was moved
          // and resized.
          foreach (Node node1 in dataNodes)
          {
            foreach (Edge e in node1.Edges)
            {
              e.ResetPath(true);
            }
          }


          // Runs only while side effects are allowed; with the flag set the original grid keeps
          // the geometry it had before the run.
          this.TransferGeometryToOriginalGrid();
        }

        // The two grouping replacements are undone in reverse order of creation, then the
        // descriptor data, then the token taken at the start.
        layoutGraphGrouping2?.Restore();

        // restores the temporarily modified layout graph grouping structure.
        temp5?.Restore();

        graph.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey, mapper1);

        if (restoreToken1 != null)
        {
          restoreToken1.Restore();
        }

        // Cleared after every completed run, so SetAvoidSideEffects affects a single run.
        this.avoidSideEffects = false;
      }
      #endregion


      /// <summary>
      /// Copies inner grid geometry onto the original grid through columnMapping and rowMapping,
      /// casting each value to Row or Column according to the orientation CreateInnerGrid used.
      /// Where a mapping reversed the order, the far edge of the inner item is written as the
      /// position. Example: with TopToBottom and revertsColumns, an inner column at 100 with width
      /// 40 gives the original column position 140 and width 40. For an orientation other than
      /// these four, nothing is copied.
      /// </summary>
      private void TransferGeometryToOriginalGrid()
      {
        if (orientation == LayoutOrientation.TopToBottom)
        {
          foreach (LayoutGrid.Column column in originalGrid.GetColumns())
          {
            LayoutGrid.Column column2 = (LayoutGrid.Column) columnMapping[column];
            if (revertsColumns)
            {
              column.Position = (column2.Position + column2.Width);
            }
            else
            {
              column.Position = (column2.Position);
            }

            column.Width = (column2.Width);
          }

          foreach (LayoutGrid.Row row in originalGrid.GetRows())
          {
            LayoutGrid.Row row2 = (LayoutGrid.Row) rowMapping[row];
            row.Position = (row2.Position);
            row.Height = (row2.Height);
          }
        }
        else if (orientation == LayoutOrientation.LeftToRight)
        {
          // Original columns became inner rows for this orientation, so a column's width comes
          // from the row height and its position from the row's start.
          foreach (LayoutGrid.Column column in originalGrid.GetColumns())
          {
            LayoutGrid.Row row = (LayoutGrid.Row) columnMapping[column];
            column.Position = (row.Position);
            column.Width = (row.Height);
          }

          foreach (LayoutGrid.Row row in originalGrid.GetRows())
          {
            LayoutGrid.Column column = (LayoutGrid.Column) rowMapping[row];
            // Here the unmirrored case takes the far edge, matching CreateInnerGrid, which
            // reverses the row order for LeftToRight exactly when revertsColumns is false.
            if (revertsColumns)
            {
              row.Position = (column.Position);
            }
            else
            {
              row.Position = (column.Position + column.Width);
            }

            row.Height = (column.Width);
          }
        }
        else if (orientation == LayoutOrientation.RightToLeft)
        {
          // Columns were mapped to inner rows in reversed order, so the far edge of the row is the
          // position in every case.
          foreach (LayoutGrid.Column column in originalGrid.GetColumns())
          {
            LayoutGrid.Row row = (LayoutGrid.Row) columnMapping[column];
            column.Position = (row.Position + row.Height);
            column.Width = (row.Height);
          }

          foreach (LayoutGrid.Row row in originalGrid.GetRows())
          {
            LayoutGrid.Column column = (LayoutGrid.Column) rowMapping[row];
            if (revertsColumns)
            {
              row.Position = (column.Position + column.Width);
            }
            else
            {
              row.Position = (column.Position);
            }

            row.Height = (column.Width);
          }
        }
        else if (orientation == LayoutOrientation.BottomToTop)
        {
          // The far edge is used when columns are not mirrored, matching the reversed index
          // CreateInnerGrid chooses for BottomToTop in that case.
          foreach (LayoutGrid.Column column in originalGrid.GetColumns())
          {
            LayoutGrid.Column column2 = (LayoutGrid.Column) columnMapping[column];
            if (revertsColumns)
            {
              column.Position = (column2.Position);
            }
            else
            {
              column.Position = (column2.Position + column2.Width);
            }

            column.Width = (column2.Width);
          }

          foreach (LayoutGrid.Row row in originalGrid.GetRows())
          {
            // Rows were reversed for BottomToTop regardless of mirroring, so the row's far edge is
            // always the position.
            LayoutGrid.Row row2 = (LayoutGrid.Row) rowMapping[row];
            row.Position = (row2.Position + row2.Height);
            row.Height = (row2.Height);
          }
        }
      }


      /// <summary>
      /// Creates an inner layout grid whose rows and columns are derived from the given grid according to the
      /// layout orientation and registers cell descriptors of the inner grid for all nodes of the graph.
      /// </summary>
      LayoutGrid CreateInnerGrid([NotNull] LayoutGraph a, LayoutGrid b)
      {
        // Without an installed OrientationStage the translation falls back to TopToBottom with no
        // mirroring.
        OrientationStage orientationStage = OrientationStage.GetInstalledStage(a);
        this.orientation = orientationStage != null ? orientationStage.Orientation : LayoutOrientation.TopToBottom;
        this.revertsColumns = orientationStage != null && orientationStage.IsMirrored(orientationStage.Orientation);

        // Fresh maps for each run; a value may be a Row or a Column depending on orientation, so
        // every read of them casts.
        this.rowMapping = new DefaultingHashMap<LayoutGrid.Row, IComparable>();
        this.columnMapping = new DefaultingHashMap<LayoutGrid.Column, IComparable>();

        IMapper<Node, LayoutGrid.CellDescriptor> mapper = a.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);

        // Internal grid that contains the actual nodes that should be placed w.r.t. given grid.
        LayoutGrid innerGrid = null;

        // mapper2 collects the inner grid descriptors; a node with no descriptor in the current
        // data gets no entry.
        IMapper<Node, LayoutGrid.CellDescriptor> mapper2 = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.CellDescriptor>();

        //     DIRECTIONS:
        // TOP_TO_BOTTOM (default)
        // - columns: left to right
        // - rows: top to bottom

        // LEFT_TO_RIGHT
        // - rows: left to right
        // - columns: top to bottom

        // RIGHT_TO_LEFT
        // - rows: right to left
        // - columns: top to bottom

        // BOTTOM_TO_TOP
        // - columns: left to right
        // - rows: bottom to top
        if (this.orientation == LayoutOrientation.TopToBottom)
        {
          // num is the last column index and mirrors indices. Example: with 4 columns and
          // revertsColumns set, original column 0 maps to inner column 3.
          int num = b.GetColumns().Count - 1;
          innerGrid = new LayoutGrid(b.GetRows().Count, b.GetColumns().Count, 0.0, 0.0, 0.0, 0.0);
          foreach (LayoutGrid.Column column in b.GetColumns())
          {
            LayoutGrid.Column column2;
            if (this.revertsColumns)
            {
              column2 = innerGrid.GetColumn(num - column.Index);
              // A mirrored column also swaps its left and right paddings, so each padding follows
              // the flipped order.
              column2.RightPadding = (column.LeftPadding);
              column2.LeftPadding = (column.RightPadding);
            }
            else
            {
              column2 = innerGrid.GetColumn(column.Index);
              column2.RightPadding = (column.RightPadding);
              column2.LeftPadding = (column.LeftPadding);
            }

            // IndexFixed, minimum width and tightness carry over unchanged in every branch of this
            // method.
            column2.IndexFixed = (column.IndexFixed);
            column2.MinimumWidth = (column.MinimumWidth);
            column2.Tightness = (column.Tightness);
            this.columnMapping[column] = column2;
          }

          foreach (LayoutGrid.Row row2 in b.GetRows())
          {
            LayoutGrid.Row row = innerGrid.GetRow(row2.Index);
            row.IndexFixed = (row2.IndexFixed);
            row.MinimumHeight = (row2.MinimumHeight);
            row.TopPadding = (row2.TopPadding);
            row.BottomPadding = (row2.BottomPadding);
            row.Tightness = (row2.Tightness);
            this.rowMapping[row2] = row;
          }

          // Each descriptor is rebuilt on the inner grid: dynamic stays dynamic, a spanning cell
          // becomes a span over the mapped rows and columns, and a single cell maps to one inner
          // cell.
          foreach (Node node in a.Nodes)
          {
            LayoutGrid.CellDescriptor cell = mapper?[node];
            if (cell != null)
            {
              if (cell.IsDynamic)
              {
                mapper2[node] = innerGrid.CreateDynamicCellDescriptor();
              }
              else if (cell.IsSpanning)
              {
                FYu<LayoutGrid.Column> columnSet = new FYu<LayoutGrid.Column>();
                YList<LayoutGrid.Column> columns = new YList<LayoutGrid.Column>();
                FYu<LayoutGrid.Row> rowSet = new FYu<LayoutGrid.Row>();
                YList<LayoutGrid.Row> rows = new YList<LayoutGrid.Row>();
                foreach (LayoutGrid.Cell cell2 in cell.Cells)
                {
                  LayoutGrid.Row item = (LayoutGrid.Row) this.rowMapping[cell2.Row];
                  if (!rowSet.JYr(item))
                  {
                    rowSet.hYP(item);
                    rows.Add(item);
                  }

                  LayoutGrid.Column item2 = (LayoutGrid.Column) this.columnMapping[cell2.Column];
                  if (!columnSet.JYr(item2))
                  {
                    columnSet.hYP(item2);
                    columns.Add(item2);
                  }
                }

                // Because the span is built from the mapped rows and columns, a spanning cell
                // covers the translated region of the same original cells.
                LayoutGrid.CellDescriptor descriptor2 = innerGrid.CreateCellSpanDescriptor(rows, columns);
                mapper2[node] = descriptor2;
              }
              else
              {
                LayoutGrid.Row row3 = (LayoutGrid.Row) this.rowMapping[cell.Row];
                LayoutGrid.Column column3 = (LayoutGrid.Column) this.columnMapping[cell.Column];
                LayoutGrid.CellDescriptor descriptor3 = innerGrid.CreateCellDescriptor(row3, column3);
                mapper2[node] = descriptor3;
              }
            }
          }
        }
        else if (this.orientation == LayoutOrientation.LeftToRight)
        {
          // Rows and columns are swapped: the inner grid has one row per original column and one
          // column per original row.
          innerGrid = new LayoutGrid(b.GetColumns().Count, b.GetRows().Count, 0.0, 0.0, 0.0, 0.0);
          int num3;
          foreach (LayoutGrid.Column column4 in b.GetColumns())
          {
            // Original column i becomes inner row i; width limits become height limits and left
            // and right paddings become top and bottom paddings.
            LayoutGrid.Row row4 = innerGrid.GetRow(column4.Index);
            row4.IndexFixed = (column4.IndexFixed);
            row4.MinimumHeight = (column4.MinimumWidth);
            row4.TopPadding = (column4.LeftPadding);
            row4.BottomPadding = (column4.RightPadding);
            row4.Tightness = (column4.Tightness);
            this.columnMapping[column4] = row4;
          }

          {
            // Original rows become inner columns; the unmirrored case reverses their order and the
            // mirrored case keeps it, with paddings crossed to match. Example: with 3 rows and
            // revertsColumns false, row 0 becomes inner column 2.
            num3 = b.GetRows().Count - 1;
            foreach (LayoutGrid.Row row2 in b.GetRows())
            {
              LayoutGrid.Column column3;
              if (revertsColumns)
              {
                column3 = innerGrid.GetColumn(row2.Index);
                column3.RightPadding = (row2.BottomPadding);
                column3.LeftPadding = (row2.TopPadding);
              }
              else
              {
                column3 = innerGrid.GetColumn(num3 - row2.Index);
                column3.RightPadding = (row2.TopPadding);
                column3.LeftPadding = (row2.BottomPadding);
              }

              column3.IndexFixed = (row2.IndexFixed);
              column3.MinimumWidth = (row2.MinimumHeight);
              column3.Tightness = (row2.Tightness);
              this.rowMapping[row2] = column3;
            }

            foreach (Node node2 in a.Nodes)
            {
              LayoutGrid.CellDescriptor cell2 = mapper?[node2];
              if (cell2 != null)
              {
                if (cell2.IsDynamic)
                {
                  mapper2[node2] = innerGrid.CreateDynamicCellDescriptor();
                }
                else if (cell2.IsSpanning)
                {
                  FYu<LayoutGrid.Column> columnSet2 = new FYu<LayoutGrid.Column>();
                  YList<LayoutGrid.Column> columns2 = new YList<LayoutGrid.Column>();
                  FYu<LayoutGrid.Row> rowSet2 = new FYu<LayoutGrid.Row>();
                  YList<LayoutGrid.Row> rows2 = new YList<LayoutGrid.Row>();
                  foreach (LayoutGrid.Cell cell in cell2.Cells)
                  {
                    // The swap shows here: an original column is looked up in columnMapping to get
                    // an inner row, and an original row in rowMapping to get an inner column.
                    LayoutGrid.Row item3 = (LayoutGrid.Row) this.columnMapping[cell.Column];
                    if (!rowSet2.JYr(item3))
                    {
                      rowSet2.hYP(item3);
                      rows2.Add(item3);
                    }

                    LayoutGrid.Column item4 = (LayoutGrid.Column) this.rowMapping[cell.Row];
                    if (!columnSet2.JYr(item4))
                    {
                      columnSet2.hYP(item4);
                      columns2.Add(item4);
                    }
                  }

                  LayoutGrid.CellDescriptor descriptor5 = innerGrid.CreateCellSpanDescriptor(rows2, columns2);
                  mapper2[node2] = descriptor5;
                }
                else
                {
                  LayoutGrid.Row row5 = (LayoutGrid.Row) this.columnMapping[cell2.Column];
                  LayoutGrid.Column column5 = (LayoutGrid.Column) this.rowMapping[cell2.Row];
                  LayoutGrid.CellDescriptor descriptor6 = innerGrid.CreateCellDescriptor(row5, column5);
                  mapper2[node2] = descriptor6;
                }
              }
            }
          }
        }
        else if (this.orientation == LayoutOrientation.RightToLeft)
        {
          // Same swap as LeftToRight, but original columns fill inner rows from the last index
          // down. Example: with 5 columns, column 0 becomes inner row 4 and its right padding
          // becomes the top padding.
          innerGrid = new LayoutGrid(b.GetColumns().Count, b.GetRows().Count, 0.0, 0.0, 0.0, 0.0);
          int num5 = b.GetColumns().Count - 1;
          int num6;
          foreach (LayoutGrid.Column column6 in b.GetColumns())
          {
            LayoutGrid.Row row6 = innerGrid.GetRow(num5 - column6.Index);
            row6.IndexFixed = (column6.IndexFixed);
            row6.MinimumHeight = (column6.MinimumWidth);
            row6.TopPadding = (column6.RightPadding);
            row6.BottomPadding = (column6.LeftPadding);
            row6.Tightness = (column6.Tightness);
            this.columnMapping[column6] = row6;
          }

          {
            // Here the mirrored case reverses the rows and the unmirrored case keeps their order,
            // the opposite of LeftToRight.
            num6 = b.GetRows().Count - 1;
            foreach (LayoutGrid.Row row2 in b.GetRows())
            {
              LayoutGrid.Column column4;
              if (revertsColumns)
              {
                column4 = innerGrid.GetColumn(num6 - row2.Index);
                column4.RightPadding = (row2.TopPadding);
                column4.LeftPadding = (row2.BottomPadding);
              }
              else
              {
                column4 = innerGrid.GetColumn(row2.Index);
                column4.RightPadding = (row2.BottomPadding);
                column4.LeftPadding = (row2.TopPadding);
              }

              column4.IndexFixed = (row2.IndexFixed);
              column4.MinimumWidth = (row2.MinimumHeight);
              column4.Tightness = (row2.Tightness);
              this.rowMapping[row2] = column4;
            }

            foreach (Node node3 in a.Nodes)
            {
              LayoutGrid.CellDescriptor cell3 = mapper?[node3];
              if (cell3 != null)
              {
                if (cell3.IsDynamic)
                {
                  mapper2[node3] = innerGrid.CreateDynamicCellDescriptor();
                }
                else if (cell3.IsSpanning)
                {
                  FYu<LayoutGrid.Column> columnSet3 = new FYu<LayoutGrid.Column>();
                  YList<LayoutGrid.Column> columns3 = new YList<LayoutGrid.Column>();
                  FYu<LayoutGrid.Row> rowSet3 = new FYu<LayoutGrid.Row>();
                  YList<LayoutGrid.Row> rows3 = new YList<LayoutGrid.Row>();
                  foreach (LayoutGrid.Cell cell4 in cell3.Cells)
                  {
                    LayoutGrid.Row item5 = (LayoutGrid.Row) this.columnMapping[cell4.Column];
                    if (!rowSet3.JYr(item5))
                    {
                      rowSet3.hYP(item5);
                      rows3.Add(item5);
                    }

                    LayoutGrid.Column item6 = (LayoutGrid.Column) this.rowMapping[cell4.Row];
                    if (!columnSet3.JYr(item6))
                    {
                      columnSet3.hYP(item6);
                      columns3.Add(item6);
                    }
                  }

                  LayoutGrid.CellDescriptor descriptor7 = innerGrid.CreateCellSpanDescriptor(rows3, columns3);
                  mapper2[node3] = descriptor7;
                }
                else
                {
                  LayoutGrid.Row row7 = (LayoutGrid.Row) this.columnMapping[cell3.Column];
                  LayoutGrid.Column column7 = (LayoutGrid.Column) this.rowMapping[cell3.Row];
                  LayoutGrid.CellDescriptor descriptor8 = innerGrid.CreateCellDescriptor(row7, column7);
                  mapper2[node3] = descriptor8;
                }
              }
            }
          }
        }
        else if (this.orientation == LayoutOrientation.BottomToTop)
        {
          // Dimensions match TopToBottom, but column mirroring is inverted: the unmirrored case
          // reverses the columns and swaps their paddings.
          innerGrid = new LayoutGrid(b.GetRows().Count, b.GetColumns().Count, 0.0, 0.0, 0.0, 0.0);
          int num7 = b.GetColumns().Count - 1;
          int num8;
          foreach (LayoutGrid.Column column8 in b.GetColumns())
          {
            LayoutGrid.Column column9 = null;
            if (this.revertsColumns)
            {
              column9 = innerGrid.GetColumn(column8.Index);
              column9.RightPadding = (column8.RightPadding);
              column9.LeftPadding = (column8.LeftPadding);
            }
            else
            {
              column9 = innerGrid.GetColumn(num7 - column8.Index);
              column9.RightPadding = (column8.LeftPadding);
              column9.LeftPadding = (column8.RightPadding);
            }

            column9.IndexFixed = (column8.IndexFixed);
            column9.MinimumWidth = (column8.MinimumWidth);
            column9.Tightness = (column8.Tightness);
            this.columnMapping[column8] = column9;
          }

          {
            // Rows are reversed in every case with top and bottom paddings swapped. Example: with
            // 3 rows, original row 2 becomes inner row 0.
            num8 = b.GetRows().Count - 1;
            foreach (LayoutGrid.Row row8 in b.GetRows())
            {
              LayoutGrid.Row row = innerGrid.GetRow(num8 - row8.Index);
              row.IndexFixed = (row8.IndexFixed);
              row.MinimumHeight = (row8.MinimumHeight);
              row.TopPadding = (row8.BottomPadding);
              row.BottomPadding = (row8.TopPadding);
              row.Tightness = (row8.Tightness);
              this.rowMapping[row8] = row;
            }

            foreach (Node node4 in a.Nodes)
            {
              LayoutGrid.CellDescriptor cell4 = mapper?[node4];
              if (cell4 != null)
              {
                if (cell4.IsDynamic)
                {
                  mapper2[node4] = innerGrid.CreateDynamicCellDescriptor();
                }
                else if (cell4.IsSpanning)
                {
                  FYu<LayoutGrid.Column> columnSet4 = new FYu<LayoutGrid.Column>();
                  YList<LayoutGrid.Column> columns4 = new YList<LayoutGrid.Column>();
                  FYu<LayoutGrid.Row> rowSet4 = new FYu<LayoutGrid.Row>();
                  YList<LayoutGrid.Row> rows4 = new YList<LayoutGrid.Row>();
                  foreach (LayoutGrid.Cell cell in cell4.Cells)
                  {
                    LayoutGrid.Row item7 = (LayoutGrid.Row) this.rowMapping[cell.Row];
                    if (!rowSet4.JYr(item7))
                    {
                      rowSet4.hYP(item7);
                      rows4.Add(item7);
                    }

                    LayoutGrid.Column item8 = (LayoutGrid.Column) this.columnMapping[cell.Column];
                    if (!columnSet4.JYr(item8))
                    {
                      columnSet4.hYP(item8);
                      columns4.Add(item8);
                    }
                  }

                  LayoutGrid.CellDescriptor descriptor9 = innerGrid.CreateCellSpanDescriptor(rows4, columns4);
                  mapper2[node4] = descriptor9;
                }
                else
                {
                  LayoutGrid.Row row9 = (LayoutGrid.Row) this.rowMapping[cell4.Row];
                  LayoutGrid.Column column10 = (LayoutGrid.Column) this.columnMapping[cell4.Column];
                  LayoutGrid.CellDescriptor descriptor10 = innerGrid.CreateCellDescriptor(row9, column10);
                  mapper2[node4] = descriptor10;
                }
              }
            }
          }
        }

        // From here on, every read of this data key during the run sees inner grid cells;
        // ApplyLayoutImpl later registers mapper1 again.
        a.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey, mapper2);
        return innerGrid;
      }


      /// <summary>
      /// Replaces the columns that contain fixed cells by stitched columns. Columns without fixed cells are merged
      /// into the padding and minimum width of the following stitched column, or into the right side of the last
      /// one.
      /// </summary>
      private void StitchColumns(LayoutGrid a, LayoutGraph b)
      {
        // The table is indexed by inner column, then row, and holds only fixed cells of non-group
        // nodes; building it throws if two different descriptors claim one cell.
        LayoutGrid.CellDescriptor[][] array = CreateCellTable(b, a);

        // Stitching state from an earlier run is discarded so ApplyStitchedColumns only sees this
        // run's columns.
        this.stitchedColumnMap = new DefaultingHashMap<LayoutGrid.Column, LayoutGrid.Column>();
        this.mergedColumnsMap = new DefaultingHashMap<LayoutGrid.Column, YList<LayoutGrid.Column>>();


        StitchedColumnFactory factory = new StitchedColumnFactory();
        this.trailingColumns = null;
        this.columnDataRestoreToken = null;

        LayoutGraphGrouping displayGrouping = LayoutGraphGrouping.CreateReadOnlyView(b);

        // The columns passed to hYP below, the cell columns of fixed cells held by non-group nodes
        // or by non-spanning group nodes, are the ones the JYr checks later treat as stitch
        // targets.
        FYu<LayoutGrid.Column> expandableColumns = new FYu<LayoutGrid.Column>();
        expandableColumns.hYP(null);

        IMapper<Node, LayoutGrid.CellDescriptor> mapper = b.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
        foreach (Node node in b.Nodes)
        {
          LayoutGrid.CellDescriptor cell = mapper?[node];
          if (cell != null && !cell.IsDynamic)
          {
            if (!displayGrouping.IsGroupNode(node) || !cell.IsSpanning)
            {
              expandableColumns.hYP(cell.Column);
            }
          }
        }

        DefaultingHashMap<LayoutGrid.Column, LayoutGrid.Column> originalColumns = new DefaultingHashMap<LayoutGrid.Column, LayoutGrid.Column>();
        {
          YList<LayoutGrid.Column> columns = a.GetColumns();
          if (columns != null && columns.tRP != 0)
          {
            ListHelpers.StableSort<LayoutGrid.Column>(columns);
            IForwardIterator<LayoutGrid.Column> enumeratorColumns = columns.hRY();
            while (enumeratorColumns.HasNext)
            {
              // Each pass collects a run of non-target columns into mergedColumns with their
              // summed minimum width num, stopping at the next target column or at the end of the
              // list.
              YList<LayoutGrid.Column> mergedColumns = new YList<LayoutGrid.Column>();
              double num = 0.0;
              LayoutGrid.Column column = enumeratorColumns.Next();
              while (!expandableColumns.JYr(column))
              {
                num += column.MinimumWidth;
                mergedColumns.Add(column);
                if (!enumeratorColumns.HasNext)
                {
                  break;
                }

                column = enumeratorColumns.Next();
              }

              // A run ending at a target yields a new stitched column that absorbs the run on its
              // left. Example: A (minimum 20) and B (minimum 30) followed by target C with left
              // padding 5 and minimum 50 give a stitched column with left padding 55 and minimum
              // width 100, recorded with merged list [A, B].
              if (expandableColumns.JYr(column))
              {
                LayoutGrid.Column column2 = factory.CreateColumn(column);
                column2.LeftPadding += num;
                column2.MinimumWidth += num;
                mergedColumnsMap[column2] = mergedColumns;
                stitchedColumnMap[column] = column2;
                originalColumns[column2] = column;
                lastStitchedColumn = column;
              }
              else
              {
                // A run that reaches the end without a target becomes trailingColumns and widens
                // the last stitched column on its right instead; this requires an earlier pass to
                // have set lastStitchedColumn.
                trailingColumns = mergedColumns;
                LayoutGrid.Column temp6 = stitchedColumnMap[lastStitchedColumn];
                temp6.RightPadding = temp6.RightPadding + num;
                temp6.MinimumWidth = temp6.MinimumWidth + num;
              }
            }

            // Spans are set only after every stitched column exists, because GetColumnSpans
            // translates each cell's columns through stitchedColumnMap.
            foreach (LayoutGrid.Column c in factory.GetColumns())
            {
              LayoutGrid.Column.ColumnSpan[] columnSpans = GetColumnSpans(originalColumns[c], stitchedColumnMap, array);
              c.SetSpans(columnSpans);
            }

            // Each non-group node with a fixed cell is pointed at the stitched column that
            // replaces its cell's column.
            IMapper<Node, LayoutGrid.Column> columnBackupMap1 = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.Column>();
            foreach (Node node in b.Nodes)
            {
              LayoutGrid.CellDescriptor cell = mapper?[node];
              if (cell != null && !cell.IsDynamic)
              {
                if (!displayGrouping.IsGroupNode(node))
                {
                  columnBackupMap1[node] = stitchedColumnMap[cell.Column];
                }
              }
            }

            // Existing column data is overridden through a token kept in columnDataRestoreToken;
            // otherwise the data is added and later removed. ApplyStitchedColumns undoes either
            // case.
            if (b.Context.GetItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey) != null)
            {
              this.columnDataRestoreToken = b.Context.MapItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey,
                columnBackupMap1);
            }
            else
            {
              b.Context.AddItemData(HierarchicalLayoutCore.ColumnDataKey, columnBackupMap1);
            }
          }
        }
      }
      /// <summary>
      /// Builds one span per row for column a: for each descriptor in that column of the table, the
      /// leftmost and rightmost of its columns that pass the VY7 check on b are translated to
      /// stitched column indices. Rows without a descriptor keep a null entry. Example: a
      /// descriptor covering inner columns 2 and 4 whose stitched counterparts have indices 1 and 2
      /// yields ColumnSpan(1, 2).
      /// </summary>
      private static LayoutGrid.Column.ColumnSpan[] GetColumnSpans(LayoutGrid.Column a, DefaultingHashMap<LayoutGrid.Column, LayoutGrid.Column> b, LayoutGrid.CellDescriptor[][] c)
      {
        int num = a.Index;
        // c is indexed by column first, so c[num] holds one entry per row of the grid.
        LayoutGrid.CellDescriptor[] array = c[num];
        LayoutGrid.Column.ColumnSpan[] array2 = new LayoutGrid.Column.ColumnSpan[array.Length];
        for (int i = 0; i < array.Length; i++)
        {
          LayoutGrid.CellDescriptor cellDescriptor = array[i];
          if (cellDescriptor != null)
          {
            LayoutGrid.Column column = null;
            LayoutGrid.Column column2 = null;
            foreach (LayoutGrid.Cell cell in cellDescriptor.Cells)
            {
              LayoutGrid.Column column3 = cell.Column;
              if (b.VY7(column3))
              {
                if (column == null || column.Index > column3.Index)
                {
                  column = column3;
                }

                if (column2 == null || column2.Index < column3.Index)
                {
                  column2 = column3;
                }
              }
            }

            LayoutGrid.Column column4 = b[column];
            LayoutGrid.Column column5 = b[column2];
            array2[i] = new LayoutGrid.Column.ColumnSpan(column4.Index, column5.Index);
          }
        }

        return array2;
      }


      /// <summary>
      /// Undoes the column data from StitchColumns and, unless side effects are avoided, lays the
      /// inner grid columns out again from the geometry the core layout gave the stitched columns.
      /// </summary>
      private void ApplyStitchedColumns(LayoutGraph a, LayoutGrid b)
      {
        if (b == null)
        {
          return;
        }

        // The column data is undone before the side-effect check, so it is removed even when no
        // geometry is written.
        if (this.columnDataRestoreToken != null)
        {
          this.columnDataRestoreToken.Restore();
        }
        else
        {
          a.Context.Remove<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey);
        }

        if (this.avoidSideEffects)
        {
          return;
        }

        YList<LayoutGrid.Column> columns = b.GetColumns();
        if (columns != null)
        {
          foreach (LayoutGrid.Column column in columns)
          {
            // Only stitch targets have an entry here; merged columns are positioned through their
            // stitched column's list instead.
            LayoutGrid.Column column2 = stitchedColumnMap[column];
            if (column2 != null)
            {
              // Merged columns are laid left to right at their minimum widths from the stitched
              // column's start, and the target column takes the remaining width. Example: a
              // stitched column at 100 with width 120 and merged widths 20 and 30 places them at
              // 100 and 120 and the target at 150 with width 70.
              double num = column2.Position;
              double num2 = 0.0;
              YList<LayoutGrid.Column> temp3 = mergedColumnsMap[column2];
              if (temp3 != null)
              {
                foreach (LayoutGrid.Column column3 in temp3)
                {
                  column3.Position = num;
                  column3.Width = column3.MinimumWidth;
                  num2 += column3.Width;
                  num += column3.Width;
                }
              }

              column.Position = num;
              column.Width = column2.Width - num2;
            }
          }

          // Trailing columns are placed right to left from the right edge of the last target
          // column, each at its minimum width, and that column shrinks to end where they begin.
          // Example: a target at 150 with width 70 and trailing minimums 10 then 15 put the
          // 15-wide column at 205, the 10-wide one at 195, and cut the target's width to 45.
          if (trailingColumns != null)
          {
            double num3 = lastStitchedColumn.Position + lastStitchedColumn.Width;
            // Reverse changes trailingColumns in place, so the field keeps the reversed order
            // afterwards.
            trailingColumns.Reverse();
            foreach (LayoutGrid.Column column4 in trailingColumns)
            {
              num3 -= column4.MinimumWidth;
              column4.Position = num3;
              column4.Width = column4.MinimumWidth;
            }

            lastStitchedColumn.Width = (num3 - lastStitchedColumn.Position);
          }
        }
      }


      /// <summary>
      /// Gives each column and row its minimum size and stacks them from 0 in index order; column
      /// minimums 10 and 20 give column starts 0 and 10. ApplyLayoutImpl uses this when no node is
      /// left for the core layout.
      /// </summary>
      private void AssignMinimumSizes(LayoutGrid a)
      {
        double num = 0.0;
        for (int i = 0; i < a.GetColumns().Count; i++)
        {
          LayoutGrid.Column column = a.GetColumn(i);
          column.Position = (num);
          column.Width = (column.MinimumWidth);
          num += column.Width;
        }

        double num2 = 0.0;
        for (int i = 0; i < a.GetRows().Count; i++)
        {
          LayoutGrid.Row row = a.GetRow(i);
          row.Position = (num2);
          row.Height = (row.MinimumHeight);
          num2 += row.Height;
        }
      }


      /// <summary>
      /// Collects the group nodes of spanning cells and temporarily assigns every other node to its nearest
      /// ancestor that is not a spanning group node.<br/>
      /// <b>This might result in completely different group assignments!</b>
      /// </summary>
      private LayoutGraphGrouping ReplaceSpanningGroups(LayoutGraph a, YList<Node> b)
      {
        // Returns null and leaves b empty when there is no grid or no descriptor data.
        if (GraphPathHelpers.HasLayoutGrid(a))
        {
          IMapper<Node, LayoutGrid.CellDescriptor> mapper = a.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
          if (mapper != null)
          {
            LayoutGraphGrouping layoutGraphGrouping = LayoutGraphGrouping.CreateReadOnlyView(a);
            IMapper<Node, Node> mapper2 = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            foreach (Node node in a.Nodes)
            {
              LayoutGrid.CellDescriptor cell = mapper[node];
              // Every node except a group node with a fixed spanning cell gets a new parent; those
              // spanning group nodes go into b instead.
              if (!layoutGraphGrouping.IsGroupNode(node) || cell == null || cell.IsDynamic ||
              !cell.IsSpanning)
              {
                Node parent = layoutGraphGrouping.GetParent(node);
                // The walk climbs past each ancestor whose cell is spanning and stops at the first
                // one with no cell or a non-spanning cell, or at the root, which yields null.
                // Example: node n inside spanning group s inside plain group g ends up with parent
                // g.
                for (
                  LayoutGrid.CellDescriptor temp5 = parent == null ? null : mapper[parent];
                  temp5 != null && temp5.IsSpanning;
                  temp5 = parent == null ? null : mapper[parent])
                {
                  parent = layoutGraphGrouping.GetParent(parent);
                }

                mapper2[node] = parent;
              }
              else
              {
                b.Add(node);
              }
            }

            // Which nodes count as groups is unchanged; only parents are replaced, and the caller
            // restores the returned grouping.
            return LayoutGraphGrouping.ReplaceGrouping(a, layoutGraphGrouping.IsGroupNode,
              node => mapper2[node]);
          }
        }

        return null;
      }


      /// <summary>
      /// Creates the table of cell descriptors per column and row for the specified grid and graph.
      /// </summary>
      /// <param name="graph">the graph whose nodes are assigned to cells</param>
      /// <param name="grid">the grid the table is created for</param>
      /// <returns>the table, or <see langword="null"/> if there is no grid</returns>
      private static LayoutGrid.CellDescriptor[][] CreateCellTable(LayoutGraph graph, LayoutGrid grid)
      {
        if (grid == null)
        {
          return null;
        }

        LayoutGraphGrouping layoutGraphGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        // Sized columns by rows, so entries are read as array[column][row].
        LayoutGrid.CellDescriptor[][] array = ArrayOps.NewJaggedArray<LayoutGrid.CellDescriptor>(grid.GetColumns().Count, grid.GetRows().Count);
        IMapper<Node, LayoutGrid.CellDescriptor> mapper = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
        foreach (Node node in graph.Nodes)
        {
          LayoutGrid.CellDescriptor cellDescriptor = (mapper != null) ? mapper[node] : null;
          // Group nodes and dynamic cells are left out, so their cells stay null in the table.
          if (cellDescriptor != null && !cellDescriptor.IsDynamic && !layoutGraphGrouping.IsGroupNode(node))
          {
            foreach (LayoutGrid.Cell cell in cellDescriptor.Cells)
            {
              LayoutGrid.CellDescriptor temp3 = array[cell.Column.Index][cell.Row.Index];
              // The same descriptor reaching a cell twice is accepted; a different one in an
              // occupied cell raises ArgumentException.
              if (temp3 == null)
              {
                array[cell.Column.Index][cell.Row.Index] = cellDescriptor;
              }
              else if (!temp3.Equals(cellDescriptor))
              {
                throw new ArgumentException("Grid assignment is not valid!");
              }
            }
          }
        }

        return array;
      }


      internal bool IsAvoidingSideEffects() => this.avoidSideEffects;

      /// <summary>
      /// The flag suppresses the geometry writes for one run only, since ApplyLayoutImpl clears it
      /// at the end of each run.
      /// </summary>
      internal void SetAvoidSideEffects(bool a) => this.avoidSideEffects = a;


      /// <summary>
      /// Creates the stitched columns for one StitchColumns call; their indices count up from 0 in
      /// creation order, and GetColumnSpans uses those indices as span bounds.
      /// </summary>
      private sealed class StitchedColumnFactory
      {
        private readonly List<LayoutGrid.Column> columns;
        private readonly ICollection<LayoutGrid.Column> readOnlyColumns;

        /// <summary>
        /// Initializes a new instance of the <see cref="StitchedColumnFactory"/> class.
        /// </summary>
        internal StitchedColumnFactory()
        {
          this.columns = new List<LayoutGrid.Column>();
          readOnlyColumns = ListHelpers.h7g<LayoutGrid.Column>(columns);
        }


        /// <summary>
        /// Copies minimum width, paddings and tightness from the given column; IndexFixed, position
        /// and width are not copied.
        /// </summary>
        internal LayoutGrid.Column CreateColumn(LayoutGrid.Column a)
        {
          LayoutGrid.Column column = new LayoutGrid.Column(this.columns.Count)
            {
              MinimumWidth = a.MinimumWidth,
              LeftPadding = a.LeftPadding,
              RightPadding = a.RightPadding,
              Tightness = a.Tightness
            }
            ;
          this.columns.Add(column);
          return column;
        }


        internal ICollection<LayoutGrid.Column> GetColumns()
        {
          return readOnlyColumns;
        }
      }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Grid
{
    /// <summary>
    /// The grid data for the grid based layouts
    /// </summary>
    /// <typeparam name="TNode">The node type of the graph</typeparam>
    /// <typeparam name="TEdge">The edge type of the graph</typeparam>
    /// <typeparam name="TNodeLabel">The node label type of the graph</typeparam>
    /// <typeparam name="TEdgeLabel">The edge label type of the graph</typeparam>
    public sealed class LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class
        where TEdge : class
        where TNodeLabel : class
        where TEdgeLabel : class
    {
        private ItemMapping<TNode, LayoutGrid.CellDescriptor> layoutGridCellDescriptorsCore;
        private LayoutGrid gridCore;
        private ItemMapping<TNode, int> rowIndicesCore;
        private ItemMapping<TNode, int> columnIndicesCore;
        #region Properties

        /// <summary>
        /// The data holding the <see cref="LayoutGrid.CellDescriptor"/> for each node.
        /// If this property is not defined, the <see cref="RowIndices"/>, <see cref="ColumnIndices"/> and <see cref="Grid"/> properties are queried.
        /// If they are both not defined, no grid constraints are set.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, LayoutGrid.CellDescriptor> LayoutGridCellDescriptors
        {
            get
            {
                return layoutGridCellDescriptorsCore ??
                       (layoutGridCellDescriptorsCore = new ItemMapping<TNode, LayoutGrid.CellDescriptor>(null));
            }
            set
            {
                layoutGridCellDescriptorsCore = value;
            }
        }

        /// <summary>
        /// The grid describing the size of the rows and columns.
        /// </summary>
        [NotNull]
        public LayoutGrid Grid
        {
            get
            {
                return gridCore ??
                       (gridCore = new LayoutGrid(0, 0, 0d, 0d, 0d, 0d));
            }
            set
            {
                gridCore = value;
            }
        }

        /// <summary>
        /// Contains the row indices for each node. If this is not defined but LayoutGridCellDescriptors is, those cell descriptors
        /// will be used instead to determine the node's row.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, int> RowIndices
        {
            get
            {
                return rowIndicesCore ?? (rowIndicesCore = new ItemMapping<TNode, int>(0));
            }
            set
            {
                rowIndicesCore = value;
            }
        }

        /// <summary>
        /// Contains the column indices for each node. If this is not defined but LayoutGridCellDescriptors is, those cell descriptors
        /// will be used instead to determine the node's column.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, int> ColumnIndices
        {
            get
            {
                return columnIndicesCore ?? (columnIndicesCore = new ItemMapping<TNode, int>(0));
            }
            set
            {
                columnIndicesCore = value;
            }
        }

        #endregion
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // Explicit cell descriptors take precedence; row and column indices and Grid are only
            // read when no descriptor mapping was assigned or lazily created by the getter.
            if (layoutGridCellDescriptorsCore != null)
            {
                LoadData(layoutDataGraph, LayoutGrid.LayoutGridCellDescriptorDataKey, layoutGridCellDescriptorsCore.CreateMapping());
            }
            else
            {
                // The backing fields are read, not the properties, so that an index mapping never
                // touched stays null instead of being created by the getter.
                var rowIndices = rowIndicesCore?.CreateMapping();
                var columnIndices = columnIndicesCore?.CreateMapping();

                // With neither index mapping defined, no cell descriptor data is registered, so
                // the layout runs without grid constraints.
                if (rowIndices == null && columnIndices == null)
                {
                    return;
                }

                // A missing index mapping is treated as every node in index 0, e.g. only
                // ColumnIndices set yields a single row.
                if (rowIndices == null)
                {
                    rowIndices = Mappers.FromConstant<TNode, int>(0);
                }

                if (columnIndices == null)
                {
                    columnIndices = Mappers.FromConstant<TNode, int>(0);
                }

                // Passes the backing field so a Grid that was never assigned gives null and a
                // fresh grid is sized from the indices alone.
                var grid = CreateGrid(layoutDataGraph.Nodes, rowIndices, columnIndices, gridCore);

                LoadData(layoutDataGraph, LayoutGrid.LayoutGridCellDescriptorDataKey, new LayoutGridCellDescriptorMapper(grid, rowIndices, columnIndices));
            }

        }

        /// <summary>
        /// Creates a grid from the ranges of the rowIndices/columnIndices mappers or adds missing columns/rows to the passed in LayoutGrid, if it is not null.
        /// </summary>
        /// <param name="nodes">The nodes to consider</param>
        /// <param name="rowIndices">Mapper from node to a row index</param>
        /// <param name="columnIndices">Mapper from node to a column index</param>
        /// <param name="layoutGrid">An optional LayoutGrid to take rows and columns from</param>
        /// <returns>A layout grid containing all the rows and columns describable by the indices of the given mappers.</returns>
        private static LayoutGrid CreateGrid(IEnumerable<TNode> nodes, [NotNull] IMapper<TNode, int> rowIndices, [NotNull] IMapper<TNode, int> columnIndices, [CanBeNull] LayoutGrid layoutGrid)
        {
            // Starting at -1 makes an empty node set produce a grid with zero rows and zero
            // columns.
            var maxRow = -1;
            var maxColumn = -1;
            foreach (var node in nodes)
            {
                maxRow = Math.Max(maxRow, rowIndices[node]);
                maxColumn = Math.Max(maxColumn, columnIndices[node]);
            }

            if (layoutGrid == null)
            {
                // Counts are maximum index plus one, e.g. row indices 0, 2 and 5 give 6 rows;
                // unused rows in between still exist.
                return new LayoutGrid(maxRow + 1, maxColumn + 1, 0, 0, 0, 0);
            }
            else
            {
                // Only appends rows beyond those already present; an existing grid larger than
                // needed keeps all its rows and sizes.
                for (var i = layoutGrid.Rows.Count(); i < maxRow + 1; i++)
                {
                    layoutGrid.AddRow(0, 0);
                }

                for (var i = layoutGrid.Columns.Count(); i < maxColumn + 1; i++)
                {
                    layoutGrid.AddColumn(0, 0);
                }

                return layoutGrid;
            }
        }

        /// <summary>
        /// Read-only mapper that derives each node's cell descriptor from its row and column index.
        /// </summary>
        private sealed class LayoutGridCellDescriptorMapper : IMapper<TNode, LayoutGrid.CellDescriptor>
        {
            private readonly LayoutGrid grid;
            private readonly IMapper<TNode, int> columnIndices;
            private readonly IMapper<TNode, int> rowIndices;
            /// <summary>
            /// Caches one descriptor per (row, column) pair so nodes with equal indices share the
            /// same descriptor instance.
            /// </summary>
            private readonly IDictionary<KeyValuePair<int, int>, LayoutGrid.CellDescriptor> dictionary = new Dictionary<KeyValuePair<int, int>, LayoutGrid.CellDescriptor>();
            public LayoutGridCellDescriptorMapper(LayoutGrid grid, IMapper<TNode, int> rowIndices, IMapper<TNode, int> columnIndices)
            {
                this.grid = grid;
                this.rowIndices = rowIndices;
                this.columnIndices = columnIndices;
            }

            public LayoutGrid.CellDescriptor this[TNode item]
            {
                get
                {
                    var row = rowIndices[item];
                    var column = columnIndices[item];
                    var key = new KeyValuePair<int, int>(row, column);
                    if (!dictionary.TryGetValue(key, out var cellDescriptor))
                    {
                        cellDescriptor = grid.CreateCellDescriptor(row, column);
                        dictionary[key] = cellDescriptor;
                    }

                    return cellDescriptor;
                }
                // The mapping is computed from the index mappers, so assigning a descriptor
                // directly is rejected.
                set => throw new NotSupportedException();
            }
        }
    }
}

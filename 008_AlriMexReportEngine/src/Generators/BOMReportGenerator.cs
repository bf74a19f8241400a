using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using AlriMex.ReportEngine.Core;
using AlriMex.ReportEngine.Configuration;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

namespace AlriMex.ReportEngine.Generators
{
    /// <summary>
    /// Generates Bill of Materials reports from AssemblyConfiguration SQL queries
    /// </summary>
    public class BOMReportGenerator
    {
        private readonly WorkingDbModel _context;
        private readonly ProjectCache _projectCache;
        private readonly ReportDataProvider _dataProvider;
        private readonly ReportColumnResolver _columnResolver;

        public BOMReportGenerator(WorkingDbModel context, ProjectCache cache)
        {
            _context = context;
            _projectCache = cache;
            _dataProvider = new ReportDataProvider(context, cache);
            _columnResolver = new ReportColumnResolver(cache);
        }

        /// <summary>
        /// Generate DataTable from legacy SQL column definitions
        /// </summary>
        /// <param name="legacyColumns">Legacy SQL-style columns (for backward compatibility)</param>
        /// <param name="includeExistingParts">Include parts marked as "existing"</param>
        /// <param name="handleFilter">Optional filter for specific entity handles</param>
        /// <param name="drawingId">Optional drawing ID filter  </param>
        /// <returns>DataTable with BOM data</returns>
        public DataTable GenerateFromLegacySettings(
            IEnumerable<LegacyReportColumn> legacyColumns,
            bool includeExistingParts = false,
            List<string> handleFilter = null,
            Guid? drawingId = null)
        {
            // Convert legacy columns to new column definitions
            var columns = legacyColumns.Select(ConvertLegacyColumn).ToList();

            // Create report options
            var options = new ReportOptions
            {
                ReportType = ReportType.BOM,
                Columns = columns,
                IncludeExistingParts = includeExistingParts,
                GroupByColumns = true, // Always group for BOM
                HandleFilter = handleFilter,
                DrawingId = drawingId
            };

            // Generate data table using the standard method
            var dataTable = _dataProvider.GenerateDataTable(options);

            // Apply sorting based on column definitions
            dataTable = _dataProvider.ApplySorting(dataTable, columns);

            return dataTable;
        }

        /// <summary>
        /// Generate DataTable from modern column definitions
        /// </summary>
        /// <param name="options">Report options with optional BOM-specific settings</param>
        /// <returns>DataTable with BOM data</returns>
        public DataTable Generate(BOMReportOptions options)
        {
            var reportOptions = new ReportOptions
            {
                ReportType = ReportType.BOM,
                Columns = options.Columns,
                IncludeExistingParts = options.IncludeExistingParts,
                GroupByColumns = true,
                HandleFilter = options.HandleFilter,
                DrawingId = options.DrawingId
            };

            var dataTable = _dataProvider.GenerateDataTable(reportOptions);

            // Apply sorting
            dataTable = _dataProvider.ApplySorting(dataTable, options.Columns);

            // Append assembly components if requested
            if (options.IncludeAssemblyComponents && options.PlaceAssemblyComponentsLast)
            {
                // A null parent list returns components of every assembly that passes the filters.
                var assemblyParts = GenerateAssemblyParts(options, null);
                // ImportRow copies values only into columns the target already has, so the main
                // table's column layout wins.
                AppendTables(dataTable, assemblyParts);
            }

            return dataTable;
        }

        /// <summary>
        /// Generate BOM data for sub-parts (used when assembly components need separate section)
        /// </summary>
        public DataTable GenerateAssemblyParts(BOMReportOptions options, List<Guid> parentDeviceIds)
        {
            // Get nested assembly configurations
            var nestedConfigs = GetAssemblyConfigurations(options, parentDeviceIds);

            // Generate device labels
            var labelCache = GenerateLabelCache(nestedConfigs);

            // Create report row contexts
            var rows = nestedConfigs.Select(asmConfig =>
                ReportRowContext.FromAssemblyConfig(asmConfig, asmConfig.EntitiesTable, labelCache.GetValueOrDefault((asmConfig.DrawingId, asmConfig.EntityHandle)))
            ).ToList();

            // Generate DataTable
            return GenerateDataTableFromContexts(rows, options);
        }

        /// <summary>
        /// Gets assembly parts as separate tables grouped by parent device ID
        /// </summary>
        public Dictionary<Guid, DataTable> GetAssemblyPartsByDevice(BOMReportOptions options, List<Guid> parentDeviceIds)
        {
            var result = new Dictionary<Guid, DataTable>();

            // Get ALL assembly configurations (nested) as flat list
            var nestedConfigs = GetAssemblyConfigurations(options, parentDeviceIds);

            // Generate device labels
            var labelCache = GenerateLabelCache(nestedConfigs);

            // Group by parent device ID
            var groupedConfigs = nestedConfigs.GroupBy(ac => ac.AssemblyDeviceId);

            foreach (var group in groupedConfigs)
            {
                // Generate DataTable for this parent's components
                var componentRows = group.Select(asmConfig =>
                    ReportRowContext.FromAssemblyConfig(asmConfig, asmConfig.EntitiesTable, labelCache.GetValueOrDefault((asmConfig.DrawingId, asmConfig.EntityHandle)))
                ).ToList();
                var dataTable = GenerateDataTableFromContexts(componentRows, options);
                // Each group key is distinct, so no entry is overwritten; parents with no
                // surviving sub-parts get no entry.
                result[group.Key] = dataTable;
            }

            return result;
        }

        #region Private Methods

        /// <summary>
        /// Gets assembly configurations based on options (returns flat list, not nested structure)
        /// </summary>
        private List<AssemblyConfiguration> GetAssemblyConfigurations(BOMReportOptions options, List<Guid> parentDeviceIds)
        {
            // Sub-part device data and its manufacturer, category, product line and block are
            // loaded eagerly because row contexts read them after the query has run.
            var query = _context.AssemblyConfigurations
                .Include(ac => ac.EntitiesTable)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Manufacturer)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Category_CategoryGuid)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.ProductLine)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.DefaultBlockDefinition_BlockId)
                .Include(ac => ac.DeviceTable_AssemblyDeviceId)
                .AsNoTracking()
                .Where(ac => ac.EntitiesTable != null
                          && (ac.EntitiesTable.IsMissing != true)
                          && (ac.EntitiesTable.IsErased != true));

            // Filter by existing status
            if (!options.IncludeExistingParts)
            {
                // Same null rule: parts with no IsExisting value count as new and stay in the
                // report.
                query = query.Where(ac => ac.EntitiesTable.IsExisting != true);
            }

            // Filter by parent device IDs if provided
            if (parentDeviceIds != null && parentDeviceIds.Any())
            {
                // Empty or null parent list means no parent restriction, so every assembly's
                // sub-parts are returned.
                query = query.Where(ac => parentDeviceIds.Contains(ac.AssemblyDeviceId));
            }

            // Filter sub-part devices to only include valid ones
            query = query.Where(ac =>
                ac.DeviceTable_SubPartDeviceId != null &&
                ac.DeviceTable_SubPartDeviceId.ExcludeFromReport != true
            );

            // Restrict to the given drawing if specified
            if (options.DrawingId.HasValue)
            {
                var drawingId = options.DrawingId.Value;
                query = query.Where(ac => ac.DrawingId == drawingId);
            }

            // Apply handle filter if specified
            if (options.HandleFilter != null && options.HandleFilter.Any())
            {
                // The drawing and handle filters each narrow the query independently.
                var handles = options.HandleFilter;
                query = query.Where(ac => handles.Contains(ac.EntityHandle));
            }

            // The filters run in the database; parentDeviceIds and HandleFilter are sent as IN
            // lists.
            return query.ToList();
        }

        /// <summary>
        /// Generates device label cache for assembly configurations
        /// </summary>
        private Dictionary<(Guid DrawingId, string EntityHandle), DeviceLabelData> GenerateLabelCache(
            List<AssemblyConfiguration> assemblyConfigurations)
        {
            var cache = new Dictionary<(Guid, string), DeviceLabelData>();
            // Without a project cache the label lookup is empty, and row contexts must cope with
            // missing labels.
            if (_projectCache == null)
            {
                return cache; // Return empty cache if no EntityCache
            }

            foreach (var config in assemblyConfigurations)
            {
                var key = (config.DrawingId, config.EntityHandle);
                // Several sub-parts of one entity share a key, so labels are generated once per
                // drawing and handle.
                if (!cache.ContainsKey(key))
                {
                    var labels = _projectCache.DeviceLabels.GenerateDeviceLabels(
                        config.DrawingId,
                        config.EntityHandle
                    );
                    cache[key] = labels;
                }
            }

            return cache;
        }

        /// <summary>
        /// Generates DataTable from contexts with BOM-specific grouping
        /// </summary>
        private DataTable GenerateDataTableFromContexts(
            List<ReportRowContext> rows,
            BOMReportOptions options)
        {
            // Columns without a computation form the grouping key
            var groupingColumns = options.Columns.Where(c => !c.Computation.HasValue).ToList();

            // Create column structure
            var dataTable = CreateDataTableColumns(options.Columns);
            // Added here rather than in CreateDataTableColumns, so main-report tables lack this
            // column; appended assembly rows lose its value on import.
            dataTable.Columns.Add("_AssemblyDeviceId", typeof(string));

            // Group rows and calculate aggregations
            var groupedRows = rows.GroupBy(r => string.Join("|",
                groupingColumns.Select(c => _columnResolver.ResolveValue(c, r)?.ToString() ?? string.Empty)));

            foreach (var group in groupedRows)
            {
                var firstRow = group.First();
                var dataRow = dataTable.NewRow();

                // Populate regular columns
                foreach (var colDef in options.Columns)
                {
                    var columnName = GetColumnName(colDef);
                    object value;

                    if (colDef.Computation.HasValue)
                    {
                        // A Count column holds the group size: three identical sub-parts give one
                        // row with "3". Any other computation type is written as an empty string.
                        value = colDef.Computation.Value == ComputationType.Count
                            ? group.Count() // Use count of grouped rows for COUNT columns
                            : null;
                    }
                    else
                    {
                        // Non-computed columns are identical across the group by construction, so
                        // the first row stands for all of them.
                        value = _columnResolver.ResolveValue(colDef, firstRow);
                    }

                    // Two definitions sharing a display name map to one column, so the later value
                    // overwrites the earlier one in the same row.
                    if (dataTable.Columns.Contains(columnName))
                    {
                        dataRow[columnName] = value?.ToString() ?? string.Empty;
                    }
                }

                // Add internal columns for post-processing
                dataRow["_DeviceID"] = firstRow.Device?.DeviceId.ToString() ?? string.Empty;
                // The group takes the parent of its first row only; identical sub-parts under
                // different parents are merged into one row carrying a single parent ID.
                dataRow["_AssemblyDeviceId"] = firstRow.AssemblyConfig?.AssemblyDeviceId.ToString() ?? string.Empty;
                // Rows without a category sort with report order 0.
                dataRow["_ReportOrder"] = firstRow.Category?.CategoryReportOrder ?? 0;

                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        private DataTable CreateDataTableColumns(IEnumerable<ColumnDefinition> columns)
        {
            var dataTable = new DataTable();

            // Add columns in the definition order
            foreach (var col in columns)
            {
                var columnName = GetColumnName(col);
                // Duplicate names become a single column, keeping the first definition's position.
                if (!dataTable.Columns.Contains(columnName))
                {
                    dataTable.Columns.Add(columnName, typeof(string));
                }
            }

            // Always add internal columns for post-processing
            if (!dataTable.Columns.Contains("_DeviceID"))
            {
                dataTable.Columns.Add("_DeviceID", typeof(string));
            }
            if (!dataTable.Columns.Contains("_ReportOrder"))
            {
                dataTable.Columns.Add("_ReportOrder", typeof(int));
            }

            return dataTable;
        }

        private ColumnDefinition ConvertLegacyColumn(LegacyReportColumn legacy)
        {
            // A null query name is parsed as empty, and the original null is still kept in
            // LegacySqlName.
            var column = ReportColumnMapping.ParseSqlColumnName(legacy.QueryColumnName ?? string.Empty);
            column.DisplayName = legacy.ColumnName ?? string.Empty;
            column.LegacySqlName = legacy.QueryColumnName;
            column.SortAscending = legacy.SortAscending;
            column.Width = legacy.ColumnWidth;
            return column;
        }

        private string GetColumnName(ColumnDefinition col)
        {
            // Display name wins; a column without one is keyed by its property name.
            return !string.IsNullOrEmpty(col.DisplayName) ? col.DisplayName : col.PropertyName;
        }

        private void AppendTables(DataTable target, DataTable source)
        {
            foreach (DataRow row in source.Rows)
            {
                target.ImportRow(row);
            }
        }

        #endregion
    }
}

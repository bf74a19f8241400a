/*
 * Builds legend report tables, either from legacy column settings or from full options, with
 * ReportDataProvider supplying and sorting the main-part rows. Assembly sub-parts are loaded from
 * AssemblyConfigurations with their entity and device data. They are filtered by existence, parent
 * device, legend exclusion, drawing and handles, and paired with cached device labels keyed by
 * drawing and entity handle. They are then collapsed into one row per distinct combination of
 * non-count column values, with count columns holding the group size. Hidden columns carry the
 * device guid, assembly guid and category sort order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.ReportEngine.Configuration;
using AlriMex.ReportEngine.Core;
using Microsoft.EntityFrameworkCore;

namespace AlriMex.ReportEngine.Generators
{
    /// <summary>
    /// Generates Legend/EntityList reports with grouping, multiple columns, and assembly traversal
    /// </summary>
    public class LegendReportGenerator
    {
        /// <summary>
        /// Used only for the AssemblyConfigurations query; main-part rows go through _dataProvider.
        /// </summary>
        private readonly WorkingDbModel _context;
        /// <summary>
        /// May be null; BuildAssemblyPartDeviceLabelsByKey then returns no labels.
        /// </summary>
        private readonly ProjectCache _cache;
        private readonly ReportDataProvider _dataProvider;
        private readonly ReportColumnResolver _columnResolver;

        /// <summary>
        /// The provider and resolver are built from the same context and cache, so main rows and
        /// sub-part rows resolve values against the same data.
        /// </summary>
        public LegendReportGenerator(WorkingDbModel context, ProjectCache cache)
        {
            _context = context;
            _cache = cache;
            _dataProvider = new ReportDataProvider(context, cache);
            _columnResolver = new ReportColumnResolver(cache);
        }

        /// <summary>
        /// Generate a legend report from legacy ColumnSetting_Legend data
        /// </summary>
        public DataTable GenerateFromLegacySettings(
            IEnumerable<LegacyReportColumn> legacyColumns,
            bool includeExistingParts = false,
            List<string>? handleFilter = null,
            Guid? drawingId = null)
        {
            // Each legacy column is parsed from its SQL column name, then takes the legacy display
            // name, sort direction and width.
            var columns = legacyColumns.Select(LegacyToColumnDefinition).ToList();

            var options = new ReportOptions
            {
                ReportType = ReportType.Legend,
                Columns = columns,
                IncludeExistingParts = includeExistingParts,
                GroupByColumns = true,
                HandleFilter = handleFilter,
                DrawingId = drawingId
            };

            // Sorting uses the converted columns, so legacy SortAscending values decide the order.
            var dataTable = _dataProvider.GenerateDataTable(options);
            return _dataProvider.ApplySorting(dataTable, columns);
        }

        /// <summary>
        /// Generate a legend report with full control over options
        /// </summary>
        public DataTable Generate(LegendReportOptions options)
        {
            // GroupByColumns is fixed to true here whatever the caller's options hold.
            var reportOptions = new ReportOptions
            {
                ReportType = ReportType.Legend,
                Columns = options.Columns,
                IncludeExistingParts = options.IncludeExistingParts,
                GroupByColumns = true,
                HandleFilter = options.HandleFilter,
                DrawingId = options.DrawingId
            };

            var result = _dataProvider.GenerateDataTable(reportOptions);

            // Apply category-specific sorting
            result = _dataProvider.ApplySorting(result, options.Columns);

            // If adding assembly components at the end
            if (options.IncludeAssemblyComponents && options.PlaceAssemblyComponentsLast)
            {
                // Add sub-parts after main parts
                var subParts = GenerateAssemblyParts(options, null);
                // Passing null parent ids brings in sub-parts of every assembly in scope. They are
                // appended after sorting, so they stay below the main rows in their own grouped
                // order.
                MergeDataTables(result, subParts);
            }

            return result;
        }

        /// <summary>
        /// Generate assembly parts line items from (sub)assemblies
        /// </summary>
        public DataTable GenerateAssemblyParts(
            LegendReportOptions options, 
            List<Guid>? parentDeviceIds)
        {
            // In this mode handles are not checked against a drawing, so the result covers every
            // drawing unless a drawing id is given.
            var assemblyParts = GetAssemblyConfigurations(options, parentDeviceIds);
            // Labels are computed once per distinct drawing and handle pair before the rows are
            // projected; pairs without labels get null LabelData.
            var deviceLabelsByKey = BuildAssemblyPartDeviceLabelsByKey(assemblyParts);

            // Convert to ReportRowContext
            var rowContexts = assemblyParts.Select(ac => new ReportRowContext
            {
                AssemblyConfig = ac,
                Device = ac.DeviceTable_SubPartDeviceId,
                Category = ac.DeviceTable_SubPartDeviceId?.Category_CategoryGuid,
                LabelData = deviceLabelsByKey.TryGetValue((ac.DrawingId, ac.EntityHandle), out var labels)
                    ? labels
                    : null
            }).ToList();

            return GenerateDataTable(rowContexts, options);
        }

        /// <summary>
        /// Get DataTables for each assembly separately (for assemblies list mode)
        /// </summary>
        public Dictionary<Guid, DataTable> GetAssemblyPartsByDevice(
            LegendReportOptions options,
            List<Guid>? parentDeviceIds)
        {
            // Maps each assembly device id to a table holding only that assembly's grouped
            // sub-part rows.
            var result = new Dictionary<Guid, DataTable>();
            var assemblyParts = GetAssemblyConfigurations(options, parentDeviceIds);
            var deviceLabelsByKey = BuildAssemblyPartDeviceLabelsByKey(assemblyParts);

            // Group by assembly device
            var grouped = assemblyParts.GroupBy(ac => ac.AssemblyDeviceId);

            // Grouping by AssemblyDeviceId alone means parts of the same assembly device from
            // different drawings end up in one table.
            foreach (var group in grouped)
            {
                var rowContexts = group.Select(ac => new ReportRowContext
                {
                    AssemblyConfig = ac,
                    Device = ac.DeviceTable_SubPartDeviceId,
                    Category = ac.DeviceTable_SubPartDeviceId?.Category_CategoryGuid,
                    LabelData = deviceLabelsByKey.TryGetValue((ac.DrawingId, ac.EntityHandle), out var labels)
                        ? labels
                        : null
                }).ToList();

                var table = GenerateDataTable(rowContexts, options);
                result[group.Key] = table;
            }

            return result;
        }

        private List<AssemblyConfiguration> GetAssemblyConfigurations(
            LegendReportOptions options,
            List<Guid>? parentDeviceIds)
        {
            // Eager-loads the sub-part device with its manufacturer, category, product line and
            // default block, which the column resolver reads. The `!= true` tests keep rows whose
            // IsMissing or IsErased flag is null.
            var query = _context.AssemblyConfigurations
                .Include(ac => ac.EntitiesTable)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)!.ThenInclude(d => d!.Manufacturer)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)!.ThenInclude(d => d!.Category_CategoryGuid)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)!.ThenInclude(d => d!.ProductLine)
                .Include(ac => ac.DeviceTable_SubPartDeviceId)!.ThenInclude(d => d!.DefaultBlockDefinition_BlockId)
                .Include(ac => ac.DeviceTable_AssemblyDeviceId)
                .AsNoTracking()
                .Where(ac => ac.EntitiesTable != null && ac.EntitiesTable.IsMissing != true && ac.EntitiesTable.IsErased != true);

            // Exclude existing parts
            if (!options.IncludeExistingParts)
            {
                // A null IsExisting counts as not existing, so those rows stay.
                query = query.Where(ac => ac.EntitiesTable.IsExisting != true);
            }

            // Filter by specific parent devices if provided
            if (parentDeviceIds != null && parentDeviceIds.Any())
            {
                // An empty list behaves like null and adds no parent filter.
                query = query.Where(ac => parentDeviceIds.Contains(ac.AssemblyDeviceId));
            }

            // Filter out sub-parts excluded from legend
            query = query.Where(ac => ac.DeviceTable_SubPartDeviceId != null
                && ac.DeviceTable_SubPartDeviceId.ExcludeFromLegend != true);

            // A handle filter is applied only together with a drawing id. For example,
            // HandleFilter ["A1"] with no DrawingId adds neither a drawing nor a handle
            // restriction.
            if (options.HandleFilter != null && options.HandleFilter.Any())
            {
                if (options.DrawingId.HasValue)
                {
                    query = query.Where(ac =>
                        ac.DrawingId == options.DrawingId &&
                        options.HandleFilter.Contains(ac.EntityHandle));
                }
            }
            else if (options.DrawingId.HasValue)
            {
                // With no handles, a drawing id limits rows to that drawing alone.
                query = query.Where(ac => ac.DrawingId == options.DrawingId);
            }

            // The query runs here; the results are detached because of AsNoTracking.
            return query.ToList();
        }

        private Dictionary<(Guid DrawingId, string EntityHandle), DeviceLabelData> BuildAssemblyPartDeviceLabelsByKey(
            List<AssemblyConfiguration> assemblyParts)
        {
            // Keyed by drawing id plus handle, because the same handle can occur in several
            // drawings.
            var deviceLabelsByKey = new Dictionary<(Guid DrawingId, string EntityHandle), DeviceLabelData>();
            // Without a cache the map stays empty and every row context gets null LabelData.
            if (_cache == null)
                return deviceLabelsByKey;

            foreach (var assemblyPart in assemblyParts)
            {
                var key = (assemblyPart.DrawingId, assemblyPart.EntityHandle);
                // Several sub-parts can share an entity; their labels are generated only once.
                if (deviceLabelsByKey.ContainsKey(key))
                    continue;

                var labels = _cache.DeviceLabels.GenerateDeviceLabels(assemblyPart.DrawingId, assemblyPart.EntityHandle);
                deviceLabelsByKey[key] = labels;
            }

            return deviceLabelsByKey;
        }

        /// <summary>
        /// Generate DataTable from row contexts
        /// </summary>
        private DataTable GenerateDataTable(List<ReportRowContext> rowContexts, LegendReportOptions options)
        {
            // Count columns are outputs of grouping, so they are left out of the grouping key.
            var visibleColumns = options.Columns.Where(c => c.Computation != ComputationType.Count).ToList();

            // Duplicate display names collapse into one column; the hidden _DeviceGuid and
            // _CategorySortOrder columns are added as well.
            var dataTable = CreateDataTableStructure(options.Columns);
            dataTable.Columns.Add("_AssemblyGuid", typeof(string));

            // Group rows by grouping key
            var groups = rowContexts.GroupBy(row =>
            {
                // Each row's key joins its visible column values with "|", using "NULL" for nulls.
                // Values "Pump" and null give "Pump|NULL". With no visible columns, DefaultIfEmpty
                // makes every key "NULL", so all rows form one group.
                return string.Join("|",
                    visibleColumns.Select(c => _columnResolver.ResolveValue(c, row)?.ToString() ?? "NULL")
                           .DefaultIfEmpty("NULL"));
            });

            foreach (var group in groups)
            {
                // Rows in a group agree on every non-count column, so the first row supplies those
                // values; the hidden guids and sort order also come from it alone.
                var firstRow = group.First();
                var dataRow = dataTable.NewRow();

                // Fill columns first
                foreach (var col in options.Columns)
                {
                    // When two columns share a name, the later column's value overwrites the
                    // earlier one in the same cell.
                    var columnName = GetColumnName(col);

                    object? value;

                    // Handle computed columns
                    if (col.Computation.HasValue)
                    {
                        // Count gets the group's row count; any other computation type yields
                        // null, written as an empty string.
                        value = col.Computation == ComputationType.Count ? (object?)group.Count() : null;
                    }
                    else
                    {
                        value = _columnResolver.ResolveValue(col, firstRow);
                    }

                    // Always true because the structure was built from these same columns; the
                    // guard only protects against a name mismatch.
                    if (dataTable.Columns.Contains(columnName))
                    {
                        // Every visible cell is stored as a string, since the structure types all
                        // report columns as string.
                        dataRow[columnName] = value?.ToString() ?? string.Empty;
                    }
                }

                // Fill hidden columns from the first row of the group
                dataRow["_DeviceGuid"] = firstRow.Device?.DeviceId.ToString() ?? string.Empty;
                dataRow["_AssemblyGuid"] = firstRow.AssemblyConfig?.AssemblyDeviceId.ToString() ?? string.Empty;
                // Stored as int for ordering; rows without a category sort with order 0.
                dataRow["_CategorySortOrder"] = firstRow.Category?.CategoryReportOrder ?? 0;

                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        /// <summary>
        /// Create DataTable structure from column definitions
        /// </summary>
        private DataTable CreateDataTableStructure(IEnumerable<ColumnDefinition> columns)
        {
            // Report columns come first in definition order, followed by the hidden helper
            // columns.
            var dataTable = new DataTable();

            foreach (var col in columns)
            {
                var columnName = GetColumnName(col);
                // Skipping existing names keeps Add from throwing on duplicate display names.
                if (!dataTable.Columns.Contains(columnName))
                {
                    dataTable.Columns.Add(columnName, typeof(string));
                }
            }

            // Add hidden columns for sorting
            if (!dataTable.Columns.Contains("_DeviceGuid"))
                dataTable.Columns.Add("_DeviceGuid", typeof(string));
            // Kept as int so the sort order is numeric rather than text.
            if (!dataTable.Columns.Contains("_CategorySortOrder"))
                dataTable.Columns.Add("_CategorySortOrder", typeof(int));

            return dataTable;
        }

        /// <summary>
        /// Convert legacy column definition to new format
        /// </summary>
        private ColumnDefinition LegacyToColumnDefinition(LegacyReportColumn legacy)
        {
            // A null query name is parsed as an empty string rather than passed as null.
            var parsed = ReportColumnMapping.ParseSqlColumnName(legacy.QueryColumnName ?? string.Empty);
            
            // Override with legacy display name
            parsed.DisplayName = legacy.ColumnName ?? string.Empty;
            // Keeps the original SQL name alongside the parsed definition.
            parsed.LegacySqlName = legacy.QueryColumnName;
            parsed.SortAscending = legacy.SortAscending;
            parsed.Width = legacy.ColumnWidth;

            return parsed;
        }

        /// <summary>
        /// Get display column name
        /// </summary>
        private string GetColumnName(ColumnDefinition col)
        {
            // An empty display name falls back to PropertyName, matching the names
            // CreateDataTableStructure used.
            if (!string.IsNullOrEmpty(col.DisplayName))
                return col.DisplayName;

            return col.PropertyName;
        }

        /// <summary>
        /// Merge two DataTables (for appending sub-parts)
        /// </summary>
        private void MergeDataTables(DataTable target, DataTable source)
        {
            foreach (DataRow row in source.Rows)
            {
                // ImportRow copies each row's values and row state into target, so source is left
                // unchanged and the copied rows follow the existing ones.
                target.ImportRow(row);
            }
        }
    }
}

using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.ReportEngine.Configuration;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AlriMex.ReportEngine.Core;

/// <summary>
/// Provides report data by querying the database and applying filters, computations, and sorting.
/// </summary>
public partial class ReportDataProvider
{
    private readonly WorkingDbModel workingDb;
    private readonly ProjectCache cache;
    private readonly ReportColumnResolver columnResolver;

    public ReportDataProvider(WorkingDbModel context, ProjectCache cache)
    {
        workingDb = context;
        this.cache = cache;
        columnResolver = new ReportColumnResolver(cache);
    }

    /// <summary>
    /// Generates report data based on the specified options.
    /// </summary>
    /// <param name="options">The report options.</param>
    /// <returns>A collection of report rows.</returns>
    public IEnumerable<ReportRow> GenerateData(ReportOptions options)
    {
        var entities = LoadEntities(options);
        var deviceLabelsCache = BuildDeviceLabels(entities, options.Columns);

        // ToList fixes the contexts once, so the lazy label lookups and the aggregate computations
        // each run over this one list.
        var rowContexts = entities.Select(entity =>
        {
            // Generate or retrieve device label
            DeviceLabelData deviceLabelData = null;
            // Entities without a device never receive label data, even if it was loaded in advance
            // for them.
            if (entity.DeviceTable != null)
            {
                var deviceKey = (entity.DrawingId, entity.EntityHandle);
                if (!deviceLabelsCache.TryGetValue(deviceKey, out deviceLabelData))
                {
                    deviceLabelData = cache.DeviceLabels.GenerateDeviceLabels(
                        entity.DrawingId,
                        entity.EntityHandle);
                    deviceLabelsCache[deviceKey] = deviceLabelData;
                }
            }

            return new ReportRowContext
            {
                Entity = entity,
                Device = entity.DeviceTable,
                Category = entity.DeviceTable?.Category_CategoryGuid,
                ProductLine = entity.DeviceTable?.ProductLine,
                Manufacturer = entity.DeviceTable?.Manufacturer,
                BlockDefinition = entity.DeviceTable?.DefaultBlockDefinition_BlockId,
                LabelData = deviceLabelData
            };
        }).ToList();

        // Apply grouping if enabled
        if (options.GroupByColumns)
        {
            return EnumerateRows(rowContexts, options);
        }

        // The result is lazy; columns are resolved only when the caller enumerates it.
        return rowContexts.Select(rowContext => BuildRow(rowContext, options.Columns));
    }

    /// <summary>
    /// Generates a DataTable with report data.
    /// </summary>
    /// <param name="options">The report options.</param>
    /// <returns>A DataTable containing the report data.</returns>
    public DataTable GenerateDataTable(ReportOptions options)
    {
        var rows = GenerateData(options).ToList();

        return ToDataTable(rows, options.Columns);
    }

    private List<EntitiesTable> LoadEntities(ReportOptions options)
    {
        var query = workingDb.EntitiesTables
            .Include(e => e.DeviceTable)
                .ThenInclude(d => d.Manufacturer)
            .Include(e => e.DeviceTable)
                .ThenInclude(d => d.Category_CategoryGuid)
            .Include(e => e.DeviceTable)
                .ThenInclude(d => d.ProductLine)
            .Include(e => e.DeviceTable)
                .ThenInclude(d => d.DefaultBlockDefinition_BlockId)
            .AsNoTracking();

        // Apply filters
        query = ApplyFilters(query, options);

        return query.ToList();
    }

    /// <summary>
    /// Preloads device labels for all entities that have associated devices,
    /// using the ProjectCache.DeviceLabels service with internal caching.
    /// </summary>
    /// <param name="entities">The entities to preload labels for.</param>
    /// <param name="columns">The column definitions to determine required label types.</param>
    /// <returns>Dictionary keyed by (DrawingId, EntityHandle) with device label data.</returns>
    private Dictionary<(Guid, string), DeviceLabelData> BuildDeviceLabels(
        IEnumerable<EntitiesTable> entities,
        IEnumerable<ColumnDefinition> columns)
    {
        var deviceLabelsCache = new Dictionary<(Guid, string), DeviceLabelData>();

        // Labels are loaded in advance only if some column asks for a label type; otherwise the
        // dictionary stays empty and GenerateData fills labels lazily for entities that have a
        // device.
        if (cache == null || !columns.Any(c => c.Source == ColumnSource.Cache))
        {
            return deviceLabelsCache;
        }

        foreach (var entity in entities)
        {
            var key = (entity.DrawingId, entity.EntityHandle);

            // Entities with the same drawing and handle pair share one label lookup.
            if (!deviceLabelsCache.ContainsKey(key))
            {
                var labelData = cache.DeviceLabels.GenerateDeviceLabels(
                    entity.DrawingId,
                    entity.EntityHandle);
                deviceLabelsCache[key] = labelData;
            }
        }

        return deviceLabelsCache;
    }

    private IQueryable<EntitiesTable> ApplyFilters(IQueryable<EntitiesTable> query, ReportOptions options)
    {
        // Apply basic filters
        query = query.Where(e => e.IsMissing == false || e.IsMissing == null);
        query = query.Where(e => e.IsErased == false || e.IsErased == null);

        if (!options.IncludeExistingParts)
        {
            query = query.Where(e => e.IsExisting == false || e.IsExisting == null);
        }

        // Apply report type filters
        if (options.ReportType == ReportType.Legend)
        {
            // Legend and BOM reports drop entities with no device row; other report types keep
            // them and get null device fields.
            query = query.Where(e => e.DeviceTable != null &&
                                    (e.DeviceTable.ExcludeFromLegend == false || e.DeviceTable.ExcludeFromLegend == null));
        }
        else if (options.ReportType == ReportType.BOM)
        {
            query = query.Where(e => e.DeviceTable != null &&
                                    (e.DeviceTable.ExcludeFromReport == false || e.DeviceTable.ExcludeFromReport == null));
        }

        // Apply drawing filter
        if (options.HandleFilter != null && options.HandleFilter.Any())
        {
            // The handle filter also restricts results to the single DrawingId in the options;
            // without a handle list, a DrawingId alone restricts them to that drawing.
            query = query.Where(e => e.DrawingId == options.DrawingId &&
                                    options.HandleFilter.Contains(e.EntityHandle));
        }
        else if (options.DrawingId.HasValue)
        {
            query = query.Where(e => e.DrawingId == options.DrawingId);
        }

        return query;
    }

    private IEnumerable<ReportRow> EnumerateRows(List<ReportRowContext> rows, ReportOptions options)
    {
        var groupColumns = options.Columns.Where(c => !c.Computation.HasValue).ToList();
        var groups = rows.GroupBy(context => string.Join("\u0001",
            groupColumns.Select(c => columnResolver.ResolveValue(c, context)?.ToString() ?? string.Empty)));

        return groups.Select(group =>
        {
            var groupRows = group.ToList();
            var rowContext = groupRows[0];
            var row = new ReportRow();

            foreach (var column in options.Columns)
            {
                var value = columnResolver.ResolveValue(column, rowContext);

                // Apply computations if specified
                if (column.Computation.HasValue)
                {
                    // When a computation is set, the resolved value is replaced by one figure for
                    // the group; for Count that is the number of entities in the group.
                    value = ComputeAggregate(column, groupRows);
                }

                var columnName = GetColumnName(column);
                row.Values[columnName] = value;
            }

            // Add metadata columns
            row.Values["ۧDeviceID"] = rowContext.Device?.DeviceId;
            row.Values["ۧEntityDrawingGuid"] = rowContext.Entity?.DrawingId;
            row.Values["ۧEntityHandle"] = rowContext.Entity?.EntityHandle;
            // Rows with no category sort with order 0.
            row.Values["ۧCategoryReportOrder"] = rowContext.Category?.CategoryReportOrder ?? 0;

            return row;
        });
    }

    private object ComputeAggregate(ColumnDefinition column, List<ReportRowContext> rows)
    {
        return column.Computation switch
        {
            ComputationType.Count => rows.Count,
            ComputationType.Sum => 0,
            ComputationType.Average => 0,
            ComputationType.Min => null,
            ComputationType.Max => null,
            _ => null
        };
    }

    private ReportRow BuildRow(ReportRowContext context, IEnumerable<ColumnDefinition> columns)
    {
        var row = new ReportRow();

        foreach (var column in columns)
        {
            var value = columnResolver.ResolveValue(column, context);
            var columnName = GetColumnName(column);
            row.Values[columnName] = value;
        }

        // Add metadata columns
        row.Values["ۧDeviceID"] = context.Device?.DeviceId;
        row.Values["ۧEntityDrawingGuid"] = context.Entity?.DrawingId;
        row.Values["ۧEntityHandle"] = context.Entity?.EntityHandle;
        row.Values["ۧCategoryReportOrder"] = context.Category?.CategoryReportOrder ?? 0;

        return row;
    }

    private string GetColumnName(ColumnDefinition column)
    {
        // Falls back to PropertyName when no display name is given, so the same definition always
        // maps to the same key in the row and the table.
        return !string.IsNullOrEmpty(column.DisplayName) ? column.DisplayName : column.PropertyName;
    }

    private DataTable ToDataTable(List<ReportRow> rows, IEnumerable<ColumnDefinition> columns)
    {
        var table = new DataTable();

        // Add columns based on column definitions
        foreach (var column in columns)
        {
            var columnName = GetColumnName(column);
            // Two columns that resolve to the same display name share one table column, and the
            // later value overwrites the earlier one in both the row dictionary and the table.
            if (!table.Columns.Contains(columnName))
            {
                table.Columns.Add(columnName, typeof(string));
            }
        }

        // Add metadata columns
        if (!table.Columns.Contains("ۧDeviceID"))
            table.Columns.Add("ۧDeviceID", typeof(string));
        if (!table.Columns.Contains("ۧCategoryReportOrder"))
            table.Columns.Add("ۧCategoryReportOrder", typeof(int));

        // Add rows
        foreach (var reportRow in rows)
        {
            var dataRow = table.NewRow();

            foreach (var column in columns)
            {
                var columnName = GetColumnName(column);
                if (reportRow.Values.TryGetValue(columnName, out var value))
                {
                    // All configured columns are stored as text, with null written as an empty
                    // string.
                    dataRow[columnName] = value?.ToString() ?? string.Empty;
                }
            }

            if (reportRow.Values.TryGetValue("ۧDeviceID", out var deviceId))
            {
                dataRow["ۧDeviceID"] = deviceId?.ToString() ?? string.Empty;
            }

            if (reportRow.Values.TryGetValue("ۧCategoryReportOrder", out var categoryOrder))
            {
                // Only a boxed int is kept; any other value, including null, becomes 0 so the
                // int-typed column always holds a number for sorting.
                dataRow["ۧCategoryReportOrder"] = categoryOrder is int order ? order : 0;
            }

            table.Rows.Add(dataRow);
        }

        return table;
    }

    /// <summary>
    /// Applies sorting to the DataTable based on column definitions.
    /// </summary>
    /// <param name="table">The DataTable to sort.</param>
    /// <param name="columns">The column definitions defining sort order.</param>
    /// <returns>A sorted DataTable.</returns>
    public DataTable ApplySorting(DataTable table, IEnumerable<ColumnDefinition> columns)
    {
        var sortColumns = columns
            .Where(c => c.SortOrder != int.MaxValue)
            .OrderBy(c => c.SortOrder)
            .Select(c => GetColumnName(c))
            .ToList();

        // Returns the table unchanged only when nothing is configured and the category order
        // column is missing, since sorting on that column would then fail.
        if (!sortColumns.Any() && !table.Columns.Contains("ۧCategoryReportOrder"))
        {
            return table;
        }

        // Build sort string: first by category order, then by defined columns
        var sortString = "ۧCategoryReportOrder ASC";
        foreach (var col in sortColumns)
        {
            if (table.Columns.Contains(col))
            {
                sortString += $", [{col}] ASC";
            }
        }

        table.DefaultView.Sort = sortString;
        // ToTable copies the rows in view order, so callers get a new table rather than the one
        // passed in.
        return table.DefaultView.ToTable();
    }
}

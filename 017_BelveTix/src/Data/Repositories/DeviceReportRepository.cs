/*
 * Builds device report rows from the working database, for both placed devices and assembly
 * sub-part records. Each public method first narrows an EF Core query with the report options and
 * loads the results untracked. It then fetches label data once per drawing and entity handle.
 * Matching records are grouped by their joined column values into one row each, with the group
 * size as the quantity. Column values come from a query-column expression resolved by reflection
 * against the entity, its device, related tables or the label data. The two list methods then sort
 * rows by category report order and by the columns marked for ascending sort.
 */
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.EntityCache.Core;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlriMex.ReportEngine.Configuration;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// EF Core repository for querying and resolving device report rows from the working database.
    /// </summary>
    public partial class DeviceReportRepository : IDeviceReportRepository
    {      


        public DeviceReportRepository()
        {   
   
        }

        /// <summary>
        /// Queries device rows matching the supplied report options and materialises them
        /// into report rows. Devices are loaded with their category, manufacturer, product line
        /// and default block definition; label data is resolved through ProjectCache.
        /// Entities with identical column values are grouped into one row carrying their count.
        /// </summary>
        /// <param name="db">Working-database context.</param>
        /// <param name="projectCache">Project cache used to resolve device labels per entity.</param>
        /// <param name="options">Filter, drawing scope, and report-column selection for the current run.</param>
        /// <returns>The grouped <see cref="DeviceReportRow"/> list, sorted by category report order and filter columns.</returns>
        public List<DeviceReportRow> GetDevicesForReport(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions options)
        {
            // The device and its manufacturer, category, product line and default block are loaded
            // eagerly, because row building reads them through reflection after the query has run.
            // AsNoTracking fits because the rows are only read.
            var query = db.EntitiesTables
                .Include(e => e.DeviceTable)
                    .ThenInclude(d => d.Manufacturer)
                .Include(e => e.DeviceTable)
                    .ThenInclude(d => d.Category_CategoryGuid)
                .Include(e => e.DeviceTable)
                    .ThenInclude(d => d.ProductLine)
                .Include(e => e.DeviceTable)
                    .ThenInclude(d => d.DefaultBlockDefinition_BlockId)
                .AsNoTracking();

            query = ApplyOptionsToQuery(query, options);
            
            // Grouping has to happen in memory after this point, since the group key depends on
            // reflection and on label data from the project cache.
            var entities = query.ToList();
            
            // Labels are resolved once per entity before grouping, so both the key builder and the
            // row builder look up the same cached data.
            var labelsByDevice = ResolveDeviceLabels(entities, projectCache);

            // Entities whose non-quantity column values join to the same string fall into one
            // group. For example, three entities keyed "X|Y" become one row whose quantity column
            // is 3.
            var rows = entities
                .GroupBy(e => ResolveEntityValue(e, projectCache, labelsByDevice, options.ReportColumns))
                .Select(g => ResolveRowFromLabelData(g, projectCache, labelsByDevice, options.ReportColumns))
                .ToList();

            // Despite the name, this step only orders the rows and does not remove any.
            var filtered = ApplyColumnFilters(rows, options.ReportColumns);
            return filtered;
        }

        /// <summary>
        /// Queries AssemblyConfiguration rows (sub-part composition records) matching the supplied
        /// report options and materialises them into report rows. The linked entity's device and the
        /// sub-part device are loaded with their manufacturer, category and product line; the sub-part
        /// device also with its default block definition. Label data is resolved through ProjectCache,
        /// the same per-entity strategy used by the top-level device query.
        /// </summary>
        /// <param name="db">Working-database context.</param>
        /// <param name="projectCache">Project cache used to resolve device labels per entity.</param>
        /// <param name="options">Filter, drawing scope, and report-column selection for the current run.</param>
        /// <returns>The grouped <see cref="DeviceReportRow"/> list, sorted by category report order and filter columns.</returns>
        public List<DeviceReportRow> GetAssemblyComponentsForReport(WorkingDbModel db, ProjectCache projectCache, DeviceReportQueryOptions options)
        {
            // Each assembly record is loaded with two devices. One is the device of the linked
            // entity. The other is the sub-part device, and that one supplies the column values
            // for each row.
            var query = db.AssemblyConfigurations
                .Include(a => a.EntitiesTable)
                    .ThenInclude(e => e.DeviceTable)
                        .ThenInclude(d => d.Manufacturer)
                .Include(a => a.EntitiesTable)
                    .ThenInclude(e => e.DeviceTable)
                        .ThenInclude(d => d.Category_CategoryGuid)
                .Include(a => a.EntitiesTable)
                    .ThenInclude(e => e.DeviceTable)
                        .ThenInclude(d => d.ProductLine)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.DefaultBlockDefinition_BlockId)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Manufacturer)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Category_CategoryGuid)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.ProductLine)
                .AsNoTracking();

            query = ApplyAssemblyComponentOptionsToQuery(query, options);

            var assemblies = query.ToList();
            // The entity and the sub-part device are paired so that the grouping key and the row
            // builder read device columns from the sub-part rather than from the entity's own
            // device.
            var entities = assemblies.Select(a => new
            {
                EntitiesTable = a.EntitiesTable,
                DeviceTable = a.DeviceTable_SubPartDeviceId,
                Assembly = a
            }).ToList();

            // Only non-null linked entities are passed on for label lookup. Entities sharing a
            // drawing and handle are skipped by the label resolver even if Distinct keeps separate
            // instances.
            var entityList = entities.Select(x => x.EntitiesTable).Where(e => e != null).Cast<EntitiesTable>().Distinct().ToList();
            var labelsByDevice = ResolveDeviceLabels(entityList, projectCache);

            // The object-typed row builder overload is chosen here, because the groups hold
            // anonymous pairs rather than entities.
            var rows = entities
                .GroupBy(x => ResolveEntityValue(x.EntitiesTable, x.DeviceTable, projectCache, labelsByDevice, options.ReportColumns))
                .Select(g => ResolveRowFromLabelData(g, projectCache, labelsByDevice, options.ReportColumns))
                .ToList();

            var filtered = ApplyColumnFilters(rows, options.ReportColumns);
            return filtered;
        }

        /// <summary>
        /// Runs the same per-component selection as <see cref="GetAssemblyComponentsForReport"/> but
        /// keyed by assembly <c>DeviceId</c> and containing only the component rows whose parent
        /// assembly device is in <paramref name="deviceIds"/>.
        /// </summary>
        public Dictionary<string, List<DeviceReportRow>> GetAssemblyComponentsByDeviceIdForReport(
            WorkingDbModel db,
            ProjectCache projectCache,
            DeviceReportQueryOptions options,
            List<string> deviceIds)
        {
            // An empty id list returns an empty dictionary without querying the database.
            if (!deviceIds.Any())
            {
                return new Dictionary<string, List<DeviceReportRow>>();
            }

            // This load is lighter than the one in the list method. The linked entity's device is
            // included without its related tables, because columns are read from the sub-part
            // device.
            var query = db.AssemblyConfigurations
                .Include(a => a.EntitiesTable)
                    .ThenInclude(e => e.DeviceTable)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Manufacturer)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.Category_CategoryGuid)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.ProductLine)
                .Include(a => a.DeviceTable_SubPartDeviceId)
                    .ThenInclude(d => d.DefaultBlockDefinition_BlockId)
                .Include(a => a.DeviceTable_AssemblyDeviceId)
                .AsNoTracking();

            query = ApplyAssemblyComponentOptionsToQuery(query, options);

            // DeviceIds for which no components exist on this drawing are simply omitted from the result.
            var allowedDeviceIds = deviceIds.ToList();
            // Ids are matched on the string form of AssemblyDeviceId, so callers must pass ids in
            // that form. Records without an assembly device are dropped.
            query = query.Where(a =>
                a.AssemblyDeviceId != null
                && allowedDeviceIds.Contains(a.AssemblyDeviceId.ToString()));

            var assemblies = query.ToList();
            // Labels are resolved once for all assemblies before the per-device split, so every
            // group reads from the same dictionary.
            var entities = assemblies.Select(a => a.EntitiesTable).Where(e => e != null).Cast<EntitiesTable>().Distinct().ToList();
            var labelsByDevice = ResolveDeviceLabels(entities, projectCache);

            var result = new Dictionary<string, List<DeviceReportRow>>();
            // Each group becomes one dictionary entry keyed by the string form of its assembly
            // device id. Its rows are grouped like the list method's rows but are not passed
            // through the sort step, so they keep grouping order.
            foreach (var group in assemblies.GroupBy(a => a.AssemblyDeviceId))
            {
                var id = group.Key.ToString();
                var rows = group
                    .Select(a => new
                    {
                        EntitiesTable = a.EntitiesTable,
                        DeviceTable = a.DeviceTable_SubPartDeviceId,
                        Assembly = a
                    })
                    .GroupBy(e => ResolveEntityValue(e.EntitiesTable, e.DeviceTable, projectCache, labelsByDevice, options.ReportColumns))
                    .Select(g => ResolveRowFromLabelData(g, projectCache, labelsByDevice, options.ReportColumns))
                    .ToList();
                result[id] = rows;
            }

            return result;
        }

        /// <summary>
        /// Applies the same hide/filter rules as <see cref="ApplyOptionsToQuery"/> but
        /// against an <see cref="AssemblyConfiguration"/> base, reading the existing, missing
        /// and erased flags from the linked <see cref="EntitiesTable"/>.
        /// </summary>
        private IQueryable<AssemblyConfiguration> ApplyAssemblyComponentOptionsToQuery(IQueryable<AssemblyConfiguration> query, DeviceReportQueryOptions options)
        {
            // Every later predicate dereferences the linked entity, so records without one are
            // removed first.
            query = query.Where(a => a.EntitiesTable != null);

            if (!options.IncludeExistingParts)
            {
                // A null flag counts as false, so entities with an unset existing flag stay in the
                // report.
                query = query.Where(a => a.EntitiesTable.IsExisting == null || a.EntitiesTable.IsExisting == false);
            }

            if (options.EnforceExcludeFromLegend)
            {
                // Legend exclusion is read from the sub-part device, not from the linked entity's
                // device. A missing sub-part device does not exclude the record.
                query = query.Where(a =>
                    a.DeviceTable_SubPartDeviceId == null ||
                    a.DeviceTable_SubPartDeviceId.ExcludeFromLegend == null ||
                    a.DeviceTable_SubPartDeviceId.ExcludeFromLegend == false);
            }

            // Missing and erased entities are always removed, regardless of options. Null flags
            // again count as false.
            query = query.Where(a =>
                (a.EntitiesTable.IsMissing == null || a.EntitiesTable.IsMissing == false) &&
                (a.EntitiesTable.IsErased == null || a.EntitiesTable.IsErased == false));

            // The drawing and handle restriction applies only when a non-empty handle list and a
            // non-empty drawing id are both given. Otherwise records from every drawing pass.
            if (options.HandlesList != null && options.HandlesList.Any() && options.DrawingGuid != Guid.Empty)
            {
                query = query.Where(a =>
                    a.DrawingId == options.DrawingGuid &&
                    options.HandlesList.Contains(a.EntityHandle));
            }

            return query;
        }

        /// <summary>
        /// Applies the hide rules to a plain entity query. Existing parts are hidden unless
        /// requested, legend exclusion is read from the entity's own device, missing and erased
        /// entities are always dropped, and a drawing plus handle filter applies only when both are
        /// supplied.
        /// </summary>
        private IQueryable<EntitiesTable> ApplyOptionsToQuery(IQueryable<EntitiesTable> query, DeviceReportQueryOptions options)
        {
            if (!options.IncludeExistingParts)
            {
                query = query.Where(e => e.IsExisting == null || e.IsExisting == false);
            }
            if (options.EnforceExcludeFromLegend)
            {
                query = query.Where(e => e.DeviceTable == null || 
                    e.DeviceTable.ExcludeFromLegend == null || 
                    e.DeviceTable.ExcludeFromLegend == false);
            }

            query = query.Where(e => 
                (e.IsMissing == null || e.IsMissing == false) && 
                (e.IsErased == null || e.IsErased == false));

            if (options.HandlesList != null && options.HandlesList.Any() && options.DrawingGuid != Guid.Empty)
            {
                query = query.Where(e => 
                    e.DrawingId == options.DrawingGuid && 
                    options.HandlesList.Contains(e.EntityHandle));
            }

            return query;
        }

        /// <summary>
        /// Builds a lookup from drawing id and entity handle to the label data produced by the
        /// project cache. The cache is called once per distinct key, and repeated entities reuse
        /// the first result.
        /// </summary>
        private Dictionary<(Guid DrawingId, string EntityHandle), DeviceLabelData> ResolveDeviceLabels(
            List<EntitiesTable> entities, 
            ProjectCache projectCache)
        {
            var labelsByDevice = new Dictionary<(Guid, string), DeviceLabelData>();
            
            foreach (var entity in entities)
            {
                var key = (entity.DrawingId, entity.EntityHandle);
                if (!labelsByDevice.ContainsKey(key))
                {
                    var deviceLabelData = projectCache.DeviceLabels.GenerateDeviceLabels(entity.DrawingId, entity.EntityHandle);
                    labelsByDevice[key] = deviceLabelData;
                }
            }

            return labelsByDevice;
        }

        /// <summary>
        /// Builds the grouping key for a plain entity by joining every report column's value with
        /// the configured separator. The construction-count column, the crossfeed column and any
        /// column whose name starts with the quantity prefix are skipped, so per-group counts
        /// cannot split groups. A count of 1 is passed because the quantity is not yet known.
        /// </summary>
        private string ResolveEntityValue(
            EntitiesTable entity,
            ProjectCache projectCache,
            Dictionary<(Guid, string), DeviceLabelData> labelsByDevice,
            List<ReportColumn> reportColumns)
        {
            var device = entity.DeviceTable;
            var key = (entity.DrawingId, entity.EntityHandle);
            // When no label data exists for the key, the value stays null. Label-based columns
            // then produce empty strings instead of failing.
            labelsByDevice.TryGetValue(key, out var deviceLabelData);

            var values = new List<string>();

            foreach (var col in reportColumns)
            {
                if (col.ColumnName == DeviceReportColumnNames.ForConstructionCount ||
                    col.QueryColumnName == DeviceReportQueryColumns.CrossfeedId ||
                    col.ColumnName.StartsWith(DeviceReportColumnNames.QuantityColumnPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = GetColumnValue(col, entity, device, deviceLabelData, 1);
                values.Add(value?.ToString() ?? string.Empty);
            }

            var result = string.Join(DeviceReportColumnNames.EntityValueSeparator, values);
            return result;
        }

        /// <summary>
        /// Works like the entity-only overload, but takes the device separately so that assembly
        /// records can key on their sub-part device while labels are still looked up by the linked
        /// entity.
        /// </summary>
        private string ResolveEntityValue(
            EntitiesTable entity,
            DeviceTable device,
            ProjectCache projectCache,
            Dictionary<(Guid, string), DeviceLabelData> labelsByDevice,
            List<ReportColumn> reportColumns)
        {
            var key = (entity.DrawingId, entity.EntityHandle);
            labelsByDevice.TryGetValue(key, out var deviceLabelData);

            var values = new List<string>();

            foreach (var col in reportColumns)
            {
                if (col.ColumnName == DeviceReportColumnNames.ForConstructionCount ||
                    col.QueryColumnName == DeviceReportQueryColumns.CrossfeedId ||
                    col.ColumnName.StartsWith(DeviceReportColumnNames.QuantityColumnPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = GetColumnValue(col, entity, device, deviceLabelData, 1);
                values.Add(value?.ToString() ?? string.Empty);
            }

            var result = string.Join(DeviceReportColumnNames.EntityValueSeparator, values);
            return result;
        }

        /// <summary>
        /// Builds one report row from a group of entities. Every column is read from the first
        /// member, and the group size is passed as the quantity. Members share the same key string,
        /// so their non-quantity values match.
        /// </summary>
        private DeviceReportRow ResolveRowFromLabelData(
            IGrouping<string, EntitiesTable> group,
            ProjectCache projectCache,
            Dictionary<(Guid, string), DeviceLabelData> labelsByDevice,
            List<ReportColumn> reportColumns)
        {
            var row = new DeviceReportRow();
            var firstEntity = group.First();
            var device = firstEntity.DeviceTable;

            var matchingCustomEntityCount = group.Count();
            var key = (firstEntity.DrawingId, firstEntity.EntityHandle);
            labelsByDevice.TryGetValue(key, out var deviceLabelData);

            foreach (var col in reportColumns)
            {
                var value = GetColumnValue(col, firstEntity, device, deviceLabelData, matchingCustomEntityCount);
                row.SetColumnValue(col.ColumnName, value);
            }

            // The device id comes from the first member, so every row is tied to exactly one
            // device record.
            row.DeviceId = firstEntity.DeviceId;

            // Rows without a category get order 0. This is the primary sort key in the sort step,
            // so those rows come first.
            row.SetColumnValue(DeviceReportColumnNames.CategoryReportOrder, device?.Category_CategoryGuid?.CategoryReportOrder ?? 0);

            return row;
        }

        /// <summary>
        /// Row builder for anonymous entity and device pairs. The members are read through dynamic
        /// because their type has no name. A group whose first pair lacks an entity or a device
        /// yields a row with no column values and no device id.
        /// </summary>
        private DeviceReportRow ResolveRowFromLabelData(IGrouping<string, object> group, ProjectCache projectCache, Dictionary<(Guid, string), DeviceLabelData> labelsByDevice, List<ReportColumn> reportColumns)
        {
            var row = new DeviceReportRow();
            dynamic first = group.First();
            var firstEntity = first.EntitiesTable as EntitiesTable;
            var firstDevice = first.DeviceTable as DeviceTable;

            if (firstEntity == null || firstDevice == null)
            {
                return row;
            }

            var matchingCustomEntityCount = group.Count();
            var key = (firstEntity.DrawingId, firstEntity.EntityHandle);
            labelsByDevice.TryGetValue(key, out var deviceLabelData);

            foreach (var col in reportColumns)
            {
                var value = GetColumnValue(col, firstEntity, firstDevice, deviceLabelData, matchingCustomEntityCount);
                row.SetColumnValue(col.ColumnName, value);
            }

            // Device id and category order come from the sub-part device here, not from the linked
            // entity's device.
            row.DeviceId = firstDevice.DeviceId;
            row.SetColumnValue(DeviceReportColumnNames.CategoryReportOrder, firstDevice.Category_CategoryGuid?.CategoryReportOrder ?? 0);

            return row;
        }

        /// <summary>
        /// Maps a column's query expression to a value by testing prefixes in a fixed order. Any
        /// expression containing the quantity text returns the group count. That check runs before
        /// every prefix test, so it wins over them. Each other branch strips a fixed-length leading
        /// part and reads the remaining name as a property by reflection. Related-table branches
        /// are skipped when that table is null, and the test then falls through to the later
        /// prefixes.
        /// </summary>
        private object? GetColumnValue(
            ReportColumn col,
            EntitiesTable entity,
            DeviceTable? device,
            DeviceLabelData? deviceLabelData,
            int matchingCustomEntityCount)
        {
            // A null expression becomes empty. It then matches no branch unless a configured
            // prefix is itself empty.
            var expr = col.QueryColumnName?.Trim() ?? string.Empty;

            if (expr.Contains(DeviceReportQueryColumns.Quantity, StringComparison.OrdinalIgnoreCase))
            {
                return matchingCustomEntityCount;
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.QuantityPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The label-data branch maps the query name to a cache property name before
                // reflection, because the label object's property names can differ from query
                // column names.
                if (deviceLabelData == null) return null;
                var key = expr.Substring(4);
                var cacheKey = MapQueryColumnToCachePropertyName(key);
                return GetPropValue(deviceLabelData, cacheKey);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.DeviceTablePrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (device == null) return null;
                var key = expr.Substring(3);
                return GetPropValue(device, key);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.CategoryPrefix, StringComparison.OrdinalIgnoreCase) && device?.Category_CategoryGuid != null)
            {
                var key = expr.Substring(2);
                return GetPropValue(device.Category_CategoryGuid, key);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.ManufacturerPrefix, StringComparison.OrdinalIgnoreCase) && device?.Manufacturer != null)
            {
                var key = expr.Substring(2);
                return GetPropValue(device.Manufacturer, key);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.ProductLinePrefix, StringComparison.OrdinalIgnoreCase) && device?.ProductLine != null)
            {
                var key = expr.Substring(3);
                return GetPropValue(device.ProductLine, key);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.BlockDefinitionPrefix, StringComparison.OrdinalIgnoreCase) && device?.DefaultBlockDefinition_BlockId != null)
            {
                var key = expr.Substring(6);
                return GetPropValue(device.DefaultBlockDefinition_BlockId, key);
            }
            else if (expr.StartsWith(DeviceReportQueryColumns.EntityPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var key = expr.Substring(3);
                return GetPropValue(entity, key);
            }

            // Unrecognised expressions give null. The row stores that null, and the key builder
            // turns it into an empty string.
            return null;
        }

        /// <summary>
        /// Translates a query column name into the matching label-data property name from the
        /// report mapping table. Names without a mapping are returned unchanged, so a label
        /// property with the same name is still found.
        /// </summary>
        private string MapQueryColumnToCachePropertyName(string queryColumnName)
        {
            var cachePropertyMappings = ReportColumnMapping.GetCachePropertyMappings();
            
            if (cachePropertyMappings.TryGetValue(queryColumnName, out var cacheProperty))
            {
                return cacheProperty;
            }
            
            return queryColumnName;
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case. A null object, an unknown name
        /// or any exception during lookup or read gives null. An exception can occur when two
        /// properties differ only by case, since the lookup then cannot choose one.
        /// </summary>
        private object? GetPropValue(object? obj, string propName)
        {
            if (obj is null) return null;
            try
            {
                var prop = obj.GetType().GetProperty(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                return prop == null ? null : prop.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Orders rows by category report order, then by each column marked for ascending sort in
        /// report column order. Missing sort values become empty strings, which the comparer places
        /// after numbers.
        /// </summary>
        private List<DeviceReportRow> ApplyColumnFilters(List<DeviceReportRow> rows, List<ReportColumn> reportColumns)
        {
            var sortableColumns = reportColumns.Where(col => col.SortAscending).ToList();
            var orderedRows = rows
                .OrderBy(r => r.GetColumnValue(DeviceReportColumnNames.CategoryReportOrder) ?? 0, new NumericComparer());

            foreach (var col in sortableColumns)
            {
                // Each ThenBy lambda captures its own loop variable, so every column keys its own
                // level of the sort.
                orderedRows = orderedRows.ThenBy(r => r.GetColumnValue(col.ColumnName) ?? string.Empty, new NumericComparer());
            }

            var result = orderedRows.ToList();
            return result;
        }

        private partial class NumericComparer : IComparer<object>
        {
            /// <summary>
            /// Orders nulls first, then DBNull, then numbers, then everything else. Two numbers are
            /// compared as doubles, so 2 sorts before 10. Other values are compared as text,
            /// ordinal and case-insensitive, so the strings "2" and "10" sort with "10" first.
            /// </summary>
            public int Compare(object? x, object? y)
            {
                if (x is null && y is null) return 0;
                if (x is null) return -1;
                if (y is null) return 1;
                
                if (x is DBNull && y is DBNull) return 0;
                if (x is DBNull) return -1;
                if (y is DBNull) return 1;
                
                if (IsNumeric(x) && IsNumeric(y))
                {
                    var xNum = Convert.ToDouble(x);
                    var yNum = Convert.ToDouble(y);
                    return xNum.CompareTo(yNum);
                }
                
                // A numeric value always sorts before a non-numeric one. For example, a category
                // order of 0 comes before an empty-string placeholder.
                if (IsNumeric(x)) return -1;
                if (IsNumeric(y)) return 1;
                
                var xStr = x.ToString() ?? string.Empty;
                var yStr = y.ToString() ?? string.Empty;
                return string.Compare(xStr, yStr, StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsNumeric(object value) =>
                value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
        }

    }
}

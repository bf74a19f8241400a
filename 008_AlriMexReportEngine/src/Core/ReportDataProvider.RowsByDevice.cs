using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using AlriMex.EntityCache;
using AlriMex.ReportEngine.Configuration;
using AlriMex.ReportEngine.Resolvers;

namespace AlriMex.ReportEngine.Core;

/// <summary>
/// Raw data provider - extracts entities from drawing without categorization
/// </summary>
public partial class ReportDataProvider
{
    /// <summary>
    /// Extract raw rows (no type-specific logic)
    /// </summary>
    private IEnumerable<ReportRow> EnumerateRows(List<ReportRowContext> contexts, ReportOptions options)
    {
        var aggregatedColumns = options.Columns
            .Where(c => c.Computation.HasValue)
            .ToList();

        // Entries with a device share its DeviceId key; entries without one fall back to their own
        // context, so each forms a single-entry group.
        var groups = contexts.GroupBy(c => (object?)c.Device?.DeviceId.ToString()
            ?? c);

        foreach (var group in groups)
        {
            // Non-aggregated columns take their value from the first entry only, so entries in one
            // group are expected to agree on those columns.
            var firstContext = group.First();
            var row = new ReportRow();

            foreach (var def in options.Columns)
            {
                object? val;
                // A set Computation sends the column through ComputeAggregate over the whole group
                // instead of resolving a single value.
                if (def.Computation.HasValue)
                    val = ComputeAggregate(def, group.ToList());
                else
                    val = columnResolver.ResolveValue(def, firstContext);

                row.Values[GetColumnName(def)] = val;
            }

            // Internal sort values
            row.Values[SortDeviceIdKey] = firstContext.Device?.DeviceId;
            // Missing category sorts as order 0, ahead of any positive CategoryReportOrder.
            row.Values[SortCategoryReportOrderKey] = firstContext.Category?.CategoryReportOrder ?? 0;

            yield return row;
        }
    }
}

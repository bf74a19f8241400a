using System.Linq.Expressions;
using System.Text.RegularExpressions;
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using BelveTix.Reports;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Models;

namespace BelveTix.Data.Repositories;

/// <summary>
/// Repository implementation for Decibel Loss reports.
/// Inherits circuit functionality from CircuitReportRepository and adds decibel loss specific methods.
/// </summary>
public partial class DecibelLossReportRepository : CircuitReportRepository, IDecibelLossReportRepository
{
    /// <summary>
    /// Retrieves all circuits that require decibel loss reports based on device criteria.
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public List<CircuitSource> GetCircuitsRequiringDecibelLossReports(
        WorkingDbModel db,
        CancellationToken cancellationToken = default)
    {
        // A null selection returns every non-deleted circuit.
        return GetDecibelLossSources(db, null, cancellationToken);
    }
    
    /// <summary>
    /// Compiles the circuit list for a decibel loss report run. When
    /// <paramref name="selectedCircuitIds"/> is supplied, only circuits within that
    /// set are included; otherwise all circuits are candidates.
    /// </summary>
    public List<CircuitSource> GetDecibelLossSources(
        WorkingDbModel db,
        List<Guid>? selectedCircuitIds,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // Only circuits already loaded in the local change tracker are searched, and soft-deleted
        // circuits are excluded.
        var query = db.Circuits.Local.Where(c => !c.IsDeleted);
        // A null or empty selection means every circuit is a candidate, not none.
        var hasSelection = selectedCircuitIds != null && selectedCircuitIds.Count > 0;
        if (hasSelection)
            query = query.Where(c => selectedCircuitIds!.Contains(c.CircuitId));
        
        var circuits = query.ToList();
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Circuits are grouped by drawing along with the model, drawing and sheet text. Custom
        // values take precedence over generated or device-derived ones, and missing values become
        // empty strings, so circuits without a drawing still fall into a group.
        var circuitSources = circuits
            .GroupBy(c => new 
            { 
                DrawingId = c.DrawingId,
                ModelNumber = c.Drawing?.ModelNumberCustom ?? c.OriginPartNumber,
                DrawingNumber = c.Drawing?.DrawingNumberCustom ?? c.Drawing?.DrawingNumberGenerated ?? string.Empty,
                SheetNumber = c.Drawing?.SheetNumber ?? string.Empty
            })
            .Select(g => new CircuitSource
            {
                DrawingId = g.Key.DrawingId ?? Guid.Empty,
                ModelNumber = g.Key.ModelNumber,
                DrawingNumber = g.Key.DrawingNumber,
                SheetNumber = g.Key.SheetNumber,
                Circuits = g.Select(c => new CircuitReportData(c)).ToList()
            })
            .OrderBy(cs => cs.DrawingNumber)
            .ThenBy(cs => cs.SheetNumber)
            .ToList();
        
        return circuitSources;
    }
    
    /// <summary>
    /// Gets the aggregated device ls_data for all specified circuits.
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="circuitIds">List of circuit IDs to collect ls_data from</param>
    /// <param name="queryOptions">Query options including selected report columns</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public List<DecibelLossDevice> GetAggregatedDeviceData(
        WorkingDbModel db,
        List<Guid> circuitIds,
        DecibelLossQueryOptions queryOptions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // Get report columns from query options, or use defaults if not set
        var reportColumns = queryOptions.ReportColumns.Count > 0 
            ? queryOptions.ReportColumns 
            : DecibelLossQueryOptions.DefaultReportColumns;
        
        // Fetch all rows from CircuitDeviceData for the circuits, filtered by removed_fold_refs / _isRemovedInFolder
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);
        var allCircuitDevices = new List<AlriMex.EntityCache.CircuitCalculations.CircuitDeviceData>();
        foreach (Guid circuitId in circuitIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var devices = cache.CircuitDeviceData.GetCircuitDevices(circuitId);
            allCircuitDevices.AddRange(devices);
        }
        
        cancellationToken.ThrowIfCancellationRequested();
        // Devices removed in a folder are dropped before labels are resolved. This keeps hidden
        // devices out of both the rows and the grouping.
        var visibleDevices = allCircuitDevices.Where(d => !d.IsRemovedInFolder).ToList();
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Determine which special columns are needed based on selected columns
        var specialQueryColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var regularColumns = new List<ReportColumn>();
        
        foreach (var col in reportColumns)
        {
            // A null query name counts as empty, and an empty name is treated as a regular column.
            var queryCol = col.QueryColumnName?.Trim() ?? string.Empty;
            
            // Special columns start with "{" or contain ":"
            bool isSpecial = queryCol.StartsWith("{", StringComparison.OrdinalIgnoreCase) || queryCol.Contains(":", StringComparison.OrdinalIgnoreCase);
            if (isSpecial)
            {
                // Special columns use ColumnName as their alias in intermediate processing
                specialQueryColumns.Add(ReportColumnResolver.GetColumnAlias(queryCol));
            }
            else
            {
                regularColumns.Add(col);
            }
        }
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // First, build label/address data for each device
        var deviceLabelData = new List<Dictionary<string, object?>>();
        foreach (var deviceData in visibleDevices)
        {
            var labelData = cache.DeviceLabels.GenerateDeviceLabels(deviceData.DrawingId, deviceData.EntityHandle ?? string.Empty);
            var deviceAddress = cache.DeviceAddressLabels?.GenerateDeviceAddressLabel(deviceData.CircuitDeviceId) ?? string.Empty;
            
            var rowData = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            
            // Resolve all report columns from labelData
            foreach (var col in reportColumns)
            {
                var queryCol = ReportColumnResolver.GetColumnAlias(col.QueryColumnName);
                var resolvedValue = ReportColumnResolver.ResolveColumnValue(deviceData, col.QueryColumnName, labelData, deviceAddress, cache);
                // The row dictionary ignores case, so later lookups by alias match regardless of
                // the casing used in the column definition.
                rowData[queryCol] = resolvedValue;
            }
            
            deviceLabelData.Add(rowData);
        }
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Collect the regular column names used for grouping: the aliases the rows are keyed by
        var regularColumnNames = regularColumns.Select(c => ReportColumnResolver.GetColumnAlias(c.QueryColumnName)).ToList();
        
        // Group by all regular columns
        var grouped = deviceLabelData
            .GroupBy(row =>
            {
                var parts = new List<string>();
                
                // Build group key based on regular columns
                foreach (var queryCol in regularColumnNames)
                {
                    string value = row.TryGetValue(queryCol, out var v) ? v?.ToString() ?? string.Empty : string.Empty;
                    parts.Add(value);
                }
                
                // The key joins the grouping column values with "||". For example, "A||B" and
                // "A|B|" do not collide, because each part keeps its own separator. Missing or
                // null values count as empty strings, so devices that lack a column value group
                // together.
                return string.Join("||", parts);
            })
            .Select(g => g.First())
            .ToList();
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Convert to DecibelLossDevice with selected columns
        var deviceList = new List<DecibelLossDevice>();
        foreach (var row in grouped)
        {
            var device = new DecibelLossDevice();
            
            // Apply selected columns
            foreach (var col in reportColumns)
            {
                var queryCol = ReportColumnResolver.GetColumnAlias(col.QueryColumnName); // e.g., "devices.partNo" for regular columns
                if (row.TryGetValue(queryCol, out var value))
                {
                    device.SetColumnValue(col.ColumnName, value);
                }
            }
            
            deviceList.Add(device);
        }
        
        // Sorting runs after grouping, so the user's sort directives order the report lines that
        // are kept. When no column has a sort order, the grouped order is returned unchanged.
        deviceList = ApplySortDirectives(deviceList, reportColumns);
        
        return deviceList;
    }

    /// <summary>
    /// Gets circuit calculation data for a specific circuit.
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="circuitId">Circuit ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public CircuitCalculationData GetCircuitCalculationData(
        WorkingDbModel db,
        Guid circuitId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Derived values are served from the entity cache.
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);
        var summary = cache.CircuitSummary.GetCircuitSummary(circuitId);
        // A circuit without a cached summary, or one missing from the local circuit set, gives an
        // all-default result instead of an exception. The report can then still list the circuit.
        if (summary == null)
            return new CircuitCalculationData();

        var circuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
        if (circuit == null)
            return new CircuitCalculationData();

        var startVolts = (double)summary.StartVoltage;
        var totalVoltageDrop = (double)summary.TotalVoltageDrop;
        // The lowest voltage on the circuit is the start voltage minus the cached total drop. With
        // 24.0 V at the start and a 2.4 V drop, this gives 21.6 V, and the drop percent further
        // down is 0.1.
        var minVoltage = startVolts - totalVoltageDrop;

        var currentRequired = (double)summary.TotalRequiredCurrent;
        var currentLimit = (double)circuit.CurrentLimit;

        var totalLength = (double)summary.TotalLength;
        var totalResistance = (double)summary.TotalResistance;
        var connCount = summary.ConnectionCount;

        var wattsRequired = (double)summary.TotalWatts;
        var wattsTotal = (double)circuit.Watts;

        // A zero current limit means no limit is set, so spare current and its percent report 0
        // rather than dividing by zero. With a limit of 2.0 A and 1.5 A required, spare is 0.5 A
        // and the percent is 0.25, a fraction rather than a number scaled to 100.
        var sparCurrent = currentLimit == 0 ? 0 : currentLimit - currentRequired;
        var sparPercent = currentLimit == 0 ? 0 : sparCurrent / currentLimit;

        // Spare wattage follows the same rule as spare current: zero rated watts gives 0 for both
        // values. With 40 W rated and 30 W required, spare is 10 W and the percent is 0.25. A
        // negative result means the devices draw more than the rating.
        var deltaWatts = wattsTotal == 0 ? 0 : wattsTotal - wattsRequired;
        var deltaPercent = wattsTotal == 0 ? 0 : deltaWatts / wattsTotal;

        return new CircuitCalculationData
        {
            StartVoltage = startVolts,
            TotalVoltageDrop = totalVoltageDrop,
            TotalVoltageDropPercent = startVolts == 0 ? 0 : totalVoltageDrop / startVolts,
            MinVoltage = minVoltage,
            TotalCircuitCurrent = currentRequired,
            TotalLength = totalLength,
            TotalResistance = totalResistance,
            ConnectionCount = connCount,
            SpareCircuitCurrent = sparCurrent,
            SpareCircuitCurrentPercent = sparPercent,
            TotalCircuitWatts = wattsRequired,
            SpareCircuitWatts = deltaWatts,
            SpareCircuitWattsPercent = deltaPercent
        };
    }
    
    /// <summary>
    /// Gets speaker schedule calculation data for a specific circuit.
    /// Handles the case where circuits may have no devices.
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="circuitId">Circuit ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public CircuitCalculationData GetSpeakerScheduleCalculationData(
        WorkingDbModel db,
        Guid circuitId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Wire-to-first and wire-to-last totals are read from the cache.
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);
        var circuitDevices = cache.CircuitDeviceData.GetCircuitDevices(circuitId);

        if (!circuitDevices.Any())
        {
            // Handle case with no devices - return minimal calculation data
            var circuitForEmpty = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
            // A circuit with no devices still reports its card watt limit, because the limit can
            // come from the assembly configuration alone. All other calculated values stay at
            // their defaults.
            var emptyCardWattLimit = ResolveCardWattLimit(cache, circuitForEmpty?.AssemblyConfigurationId, circuitDevices);
            return new CircuitCalculationData
            {
                CardWattLimit = emptyCardWattLimit
            };
        }

        cancellationToken.ThrowIfCancellationRequested();

        var minVoltage = circuitDevices.Min(d => d.VoltageAtDevice);
        var startVoltsValue = circuitDevices.Min(d => d.StartVoltage);
        var totalVoltageDrop = startVoltsValue - minVoltage;
        var totalVoltageDropPercent = startVoltsValue == 0 ? 0 : totalVoltageDrop / startVoltsValue;

        // Current, length, resistance, watts and the connection count use only devices not removed
        // in a folder. The voltage values above use the full device list.
        var visibleDevices = circuitDevices.Where(d => !d.IsRemovedInFolder).ToList();
        var totalCurrent = visibleDevices.Sum(d => d.RequiredCurrent);
        var totalLength = visibleDevices.Sum(d => d.LengthFromPrevious);
        var totalResistance = visibleDevices.Sum(d => d.ResistanceFromPrevious);
        var connectionCount = visibleDevices.Count;

        var circuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
        // If the circuit is not in the local set, the limit and rated watts fall back to 0. The
        // zero checks below then report spare values as 0.
        var circuitCurrentLimit = (double)(circuit?.CurrentLimit ?? 0);
        var circuitWatts = (double)(circuit?.Watts ?? 0);

        // This uses the same zero-limit rule as the summary-based calculation, so both report
        // paths give matching spare values for matching inputs.
        var sparCurrent = circuitCurrentLimit == 0 ? 0 : circuitCurrentLimit - (double)totalCurrent;
        var sparPercent = circuitCurrentLimit == 0 ? 0 : sparCurrent / circuitCurrentLimit;

        var totalWatts = visibleDevices.Sum(w => w.RequiredWatts);
        var deltaWatts = circuitWatts == 0 ? 0 : circuitWatts - (double)totalWatts;
        var deltaPercent = circuitWatts == 0 ? 0 : deltaWatts / circuitWatts;

        var cardWattLimit = ResolveCardWattLimit(cache, circuit?.AssemblyConfigurationId, circuitDevices);

        return new CircuitCalculationData
        {
            StartVoltage = (double)startVoltsValue,
            TotalVoltageDrop = (double)totalVoltageDrop,
            TotalVoltageDropPercent = (double)totalVoltageDropPercent,
            MinVoltage = (double)minVoltage,
            TotalCircuitCurrent = (double)totalCurrent,
            TotalLength = (double)totalLength,
            TotalResistance = (double)totalResistance,
            ConnectionCount = connectionCount,
            SpareCircuitCurrent = sparCurrent,
            SpareCircuitCurrentPercent = sparPercent,
            TotalCircuitWatts = (double)totalWatts,
            SpareCircuitWatts = deltaWatts,
            SpareCircuitWattsPercent = deltaPercent,
            CardWattLimit = cardWattLimit
        };
    }

    /// <summary>
    /// Resolves the per-card watt limit: the controller's additional watts when
    /// the circuit is attached to a control assembly, otherwise the first control device in the
    /// circuit, otherwise 0.
    /// </summary>
    public static double ResolveCardWattLimit(
        AlriMex.EntityCache.Core.ProjectCache cache,
        Guid? assemblyConfigurationId,
        IEnumerable<AlriMex.EntityCache.CircuitCalculations.CircuitDeviceData>? circuitDevices)
    {
        decimal? additionalWatts;
        // An assembly configuration takes priority: its sub-part device supplies the additional
        // watts. Control devices on the circuit are looked at only when the circuit has no
        // configuration.
        if (assemblyConfigurationId.HasValue)
        {
            var assemblyConfig = cache.AssemblyConfigurations.Get(assemblyConfigurationId.Value)?.Entity;
            additionalWatts = assemblyConfig == null
                ? null
                : cache.Devices.Get(assemblyConfig.SubPartDeviceId)?.Entity?.AdditionalWatts;
        }
        else
        {
            // Only the first device whose cached entity is marked as a control device is used.
            // Other control devices on the same circuit are ignored.
            var controlDevice = circuitDevices?.FirstOrDefault(d =>
                cache.Devices.Get(d.DeviceId)?.Entity?.IsControlDevice == true);
            additionalWatts = controlDevice == null
                ? null
                : cache.Devices.Get(controlDevice.DeviceId)?.Entity?.AdditionalWatts;
        }

        // If the configuration, its device or the control device cannot be found, or the
        // additional watts value is null, the limit is 0.
        return (double)additionalWatts.GetValueOrDefault();
    }

    /// <summary>
    /// Gets flat schedule entries with hierarchy information.
    /// Uses report columns from the query options (which contain all available columns).
    /// </summary>
    /// <param name="db">Database context</param>
    /// <param name="circuitId">Circuit ID to get devices for</param>
    /// <param name="queryOptions">Query options including selected report columns</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public List<SpeakerScheduleDevice> GetHierarchicalSpeakerScheduleDevices(
        WorkingDbModel db,
        Guid circuitId,
        SpeakerScheduleQueryOptions queryOptions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);
        var flatSchedule = new List<SpeakerScheduleDevice>();
        
        // Get report columns from query options, or use defaults if not set
        var reportColumns = queryOptions.ReportColumns.Count > 0 
            ? queryOptions.ReportColumns 
            : SpeakerScheduleQueryOptions.DefaultReportColumns;
        
        // Devices are put in wiring order, by start order and then order, so the schedule follows
        // the circuit path.
        var circuitDevices = cache.CircuitDeviceData.GetCircuitDevices(circuitId)
            .Where(d => !d.IsRemovedInFolder)
            .OrderBy(d => d.MasterSequence)
            .ThenBy(d => d.Sequence)
            .ToList();

        // Map the visible devices of this circuit by circuit device id
        var parentDeviceMap = CircuitReportRepository.BuildVisibleDeviceMap(circuitDevices);
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Process each top-level device in the circuit
        foreach (var deviceData in circuitDevices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Add the parent device first if it's not an interface device
            if (parentDeviceMap.TryGetValue(deviceData.CircuitDeviceId, out var parentDevice))
            {
                var parentScheduleDevice = new SpeakerScheduleDevice
                {
                    CircuitDeviceId = parentDevice.CircuitDeviceId,
                    Depth = 0,
                    IsFromChildCircuit = false
                };
                
                // Resolve labels and address label
                var parentLabels = cache.DeviceLabels.GenerateDeviceLabels(parentDevice.DrawingId, parentDevice.EntityHandle ?? string.Empty);
                var parentAddressLabel = cache.DeviceAddressLabels?.GenerateDeviceAddressLabel(parentDevice.CircuitDeviceId) ?? string.Empty;
                
                // Resolve all ls_data using reportColumns
                foreach (var column in reportColumns)
                {
                    var resolvedValue = ReportColumnResolver.ResolveColumnValue(parentDevice, column.QueryColumnName, parentLabels, parentAddressLabel, cache);
                    parentScheduleDevice.SetColumnValue(column.ColumnName, resolvedValue);
                }
                
                flatSchedule.Add(parentScheduleDevice);
            }
            
            // Include devices of linked child circuits when requested
            if (queryOptions.IncludeChildCircuits)
            {
                var currentDevice = cache.CircuitDevices.Get(deviceData.CircuitDeviceId)?.Entity;
                var originalTypeId = currentDevice?.TypeId;
                
                // Find all circuits that have the same device type and location
                var linkedCircuitIds = cache.GetCircuitsByOrigin(deviceData.DrawingId, deviceData.EntityHandle)
                    .Where(c => c.CircuitId != circuitId)
                    .Where(c => c.CircuitTemplateId == originalTypeId)
                    .Select(c => c.CircuitId)
                    .OrderBy(c => c)
                    .ToList();
                
                // Get ls_data for all linked circuits
                foreach (var linkedCircuitId in linkedCircuitIds)
                {
                    var linkedCircuitDevices = cache.CircuitDeviceData.GetCircuitDevices(linkedCircuitId)
                        .Where(d => !d.IsRemovedInFolder)
                        .OrderBy(d => d.MasterSequence)
                        .ThenBy(d => d.Sequence)
                        .ToList();
                    
                    // Child circuit devices go through the fold exclusion filter as well as the
                    // removed-in-folder filter before being listed.
                    var visibleLinkedDevices = ReportDeviceVisibility.FoldExcluded(linkedCircuitDevices);
                    
                    foreach (var linkedDevice in visibleLinkedDevices)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        var scheduleDevice = new SpeakerScheduleDevice
                        {
                            CircuitDeviceId = linkedDevice.CircuitDeviceId,
                            Depth = 1,
                            IsFromChildCircuit = true,
                            ParentPartNumber = deviceData.PartNo
                        };
                        
                        // Resolve labels and address label
                        var linkedLabels = cache.DeviceLabels.GenerateDeviceLabels(linkedDevice.DrawingId, linkedDevice.EntityHandle ?? string.Empty);
                        var linkedAddressLabel = cache.DeviceAddressLabels?.GenerateDeviceAddressLabel(linkedDevice.CircuitDeviceId) ?? string.Empty;
                        
                        // Resolve all ls_data using reportColumns
                        foreach (var column in reportColumns)
                        {
                            var resolvedValue = ReportColumnResolver.ResolveColumnValue(linkedDevice, column.QueryColumnName, linkedLabels, linkedAddressLabel, cache);
                            scheduleDevice.SetColumnValue(column.ColumnName, resolvedValue);
                        }
                        
                        flatSchedule.Add(scheduleDevice);
                    }
                }
            }
        }
        
        return flatSchedule;
    }
    
    /// <summary>
    /// Applies the user-chosen column sort directives. Order in the UI defines
    /// priority (first = primary). Stable sort — does not alter combined-list cross-circuit order.
    /// </summary>
    private List<DecibelLossDevice> ApplySortDirectives(
        List<DecibelLossDevice> devices,
        List<ReportColumn> reportColumns)
    {
        var sorted = reportColumns
            .Where(c => c.SortOrder.HasValue)
            .ToList();
        
        if (sorted.Count == 0)
            return devices;
        
        IOrderedEnumerable<DecibelLossDevice>? result = null;
        foreach (var col in sorted)
        {
            var colName = col.ColumnName;
            // The first column with a sort order becomes the primary key and each later one a
            // tie-breaker. LINQ ordering is stable, so rows equal on every key keep their incoming
            // order.
            result = result == null
                ? devices.OrderBy(d => d.GetColumnValue(colName), new NaturalSortComparer())
                : result.ThenBy(d => d.GetColumnValue(colName), new NaturalSortComparer());
        }
        
        // A null result can only occur with no sort columns, which returns earlier; the fallback
        // keeps the return type non-null.
        return result?.ToList() ?? devices;
    }

    /// <summary>
    /// Orders nulls first, then numeric values numerically, then everything else
    /// as case-insensitive text.
    /// </summary>
    private sealed class NaturalSortComparer : IComparer<object?>
    {
        private static bool IsNumeric(object value) =>
            value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

        public int Compare(object? x, object? y)
        {
            // Nulls sort before DBNull, DBNull before numbers, and numbers before text. A column
            // mixing missing values, numbers and labels therefore orders the same way every time.
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            if (x is DBNull && y is DBNull)
                return 0;
            if (x is DBNull)
                return -1;
            if (y is DBNull)
                return 1;

            if (IsNumeric(x) && IsNumeric(y))
            {
                double left = Convert.ToDouble(x);
                double right = Convert.ToDouble(y);
                // Two numeric values compare by their double value, so 9 sorts before 10 instead
                // of after it as text would.
                return left.CompareTo(right);
            }
            if (IsNumeric(x))
                return -1;
            if (IsNumeric(y))
                return 1;

            var leftText = x.ToString() ?? string.Empty;
            var rightText = y.ToString() ?? string.Empty;
            // Text compares ordinally and ignores case: "a10" and "A10" are equal, but "a10" sorts
            // before "a9" because the comparison is by character.
            return string.Compare(leftText, rightText, StringComparison.OrdinalIgnoreCase);
        }
    }
}

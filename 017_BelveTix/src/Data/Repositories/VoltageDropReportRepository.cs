/*
 * Gathers the data behind voltage-drop reports from the working database and the project cache. It
 * lists circuit sources grouped by drawing and origin entity, and builds lump-sum rows by
 * resolving column values per device and collapsing devices with equal plain-column values. It
 * computes per-circuit totals either from a cached circuit summary or from the circuit's device
 * rows, and builds point-to-point rows that can include direct child circuits. Each public entry
 * point fetches the cache through ReportCacheHelper.GetOrCreateReportCache. The methods keep no
 * state of their own between calls, and all of them honour the cancellation token between steps.
 */
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using BelveTix.Reports;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Models;
using Microsoft.EntityFrameworkCore;
using CircuitCalculations = AlriMex.EntityCache.CircuitCalculations;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// Repository for Voltage Drop Report data access
    /// </summary>
    public class VoltageDropReportRepository : CircuitReportRepository, IVoltageDropReportRepository
    {
        /// <summary>
        /// Gets data for Voltage Drop reports from Context cache
        /// </summary>
        /// <param name="db">Working database model</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of circuit sources</returns>
        public List<CircuitSource> GetCircuitsRequiringVoltageDropReports(WorkingDbModel db, CancellationToken cancellationToken = default)
        {
            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            // A null filter means no circuit id restriction, so every circuit with an entity
            // handle ends up in some source.
            var result = GetVoltageDropSources(db, projectCache, null, cancellationToken);
            return result;
        }

        /// <summary>
        /// Returns one CircuitSource per distinct drawing, origin entity handle, output device type
        /// and circuit template, ordered by drawing id and then handle. The projectCache argument
        /// is not read here.
        /// </summary>
        public List<CircuitSource> GetVoltageDropSources(WorkingDbModel db, AlriMex.EntityCache.Core.ProjectCache projectCache, List<Guid>? selectedCircuitIds = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only circuits that have an entity handle are kept, which is why the grouped
            // EntityHandle can later be used with the null-forgiving operator.
            var allSelectedCircuits = db.Circuits.Local.Where(c => c.EntityHandle != null).ToList();
            var filteredCircuits = allSelectedCircuits;
            // A null or empty id list means no filtering, so all handled circuits are used.
            if (selectedCircuitIds != null && selectedCircuitIds.Any())
            {
                filteredCircuits = allSelectedCircuits.Where(c => selectedCircuitIds.Contains(c.CircuitId)).ToList();
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Builds a template-id to WarnVoltage map once, so each group needs only a dictionary
            // lookup. Templates without a warn voltage are left out and give groups a null
            // estimate.
            var warnVoltageLookup = db.CircuitTemplates
                .Where(ct => ct.WarnVoltage != null)
                .Select(ct => new { ct.CircuitTemplateId, ct.WarnVoltage })
                .ToList()
                .ToDictionary(x => x.CircuitTemplateId, x => x.WarnVoltage);

            // Example: three circuits with the same drawing, handle, output type and template form
            // one source with ChildCount 3 and three CircuitReportData entries. A circuit with no
            // template gets an empty CircuitTemplate string and a null EstimatedWarnVoltage.
            var results = filteredCircuits
                .GroupBy(c => new
                {
                    c.DrawingId,
                    c.EntityHandle,
                    c.OutputDevType,
                    CircuitTemplate = c.CircuitTemplateId
                })
                .Select(g => new CircuitSource
                {
                    DrawingId = g.Key.DrawingId ?? Guid.Empty,
                    EntityHandle = g.Key.EntityHandle!,
                    OutputDevType = g.Key.OutputDevType,
                    CircuitTemplate = g.Key.CircuitTemplate?.ToString() ?? string.Empty,
                    ChildCount = g.Count(),
                    EstimatedWarnVoltage = g.Key.CircuitTemplate != null &&
                                           warnVoltageLookup.TryGetValue(g.Key.CircuitTemplate.Value, out var warnVoltage)
                        ? warnVoltage
                        : null,
                    Circuits = g.Select(c => new CircuitReportData(c)).ToList()
                })
                .OrderBy(x => x.DrawingId)
                .ThenBy(x => x.EntityHandle)
                .ToList();

            return results;
        }

        /// <summary>
        /// Builds lump-sum rows for the given circuits. Devices are read from the cache, each
        /// device's column values are resolved, devices with equal plain-column values are merged
        /// with COUNT(*) columns holding the group size, and the rows are sorted by every named
        /// column.
        /// </summary>
        public List<LumpSumDevice> GetAggregatedDeviceData(WorkingDbModel db, List<Guid> circuitIds, LumpSumQueryOptions queryOptions, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An empty column list falls back to the default columns, so the rest of the method
            // always has columns to resolve.
            var reportColumns = queryOptions.ReportColumns.Count > 0 ? queryOptions.ReportColumns : LumpSumQueryOptions.DefaultReportColumns;

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);

            // Aggregate device data from multiple circuits
            var allDeviceData = new List<CircuitCalculations.CircuitDeviceData>();
            // Device lists are concatenated in the order the ids are given, so an id listed twice
            // adds its devices twice and doubles their counts.
            foreach (var circuitId in circuitIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var circuitDevices = projectCache.CircuitDeviceData.GetCircuitDevices(circuitId);
                allDeviceData.AddRange(circuitDevices);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Devices without a type id are dropped before any column is resolved.
            var filteredDevices = allDeviceData
                .Where(d => d.DeviceTypeId != null)
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();

            // Separate SELECT query columns from plain columns
            var selectQueryColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nonSelectColumns = new List<ReportColumn>();
            // A column counts as a SELECT query when its trimmed text starts with "SELECT " or
            // contains " SELECT ". For example, "SELECT x AS Total" is classed as a query, while
            // "PartNo" is a plain column and becomes part of the grouping key.
            foreach (var column in reportColumns)
            {
                // A null query column name is treated as empty text, which makes it a plain
                // column.
                var qc = column.QueryColumnName?.Trim() ?? string.Empty;
                var isSelect = qc.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)
                    || qc.Contains(" SELECT ", StringComparison.OrdinalIgnoreCase);
                if (isSelect)
                {
                    selectQueryColumns.Add(ReportColumnResolver.GetColumnAlias(qc));
                }
                else
                {
                    nonSelectColumns.Add(column);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Extract column values before grouping
            var deviceColumnData = new List<Dictionary<string, object?>>();

            // Each device becomes one dictionary row keyed by column alias, ignoring case. If two
            // columns resolve to the same alias, the later column's value overwrites the earlier
            // one.
            foreach (var device in filteredDevices)
            {
                // Labels and the address are built once per device and shared by every column
                // resolved for that device.
                var labelData = projectCache.DeviceLabels.GenerateDeviceLabels(device.DrawingId, device.EntityHandle ?? string.Empty);
                var addressString = projectCache.DeviceAddressLabels?.GenerateDeviceAddressLabel(device.CircuitDeviceId) ?? string.Empty;

                var deviceRow = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                foreach (var column in reportColumns)
                {
                    var alias = ReportColumnResolver.GetColumnAlias(column.QueryColumnName);
                    var value = ReportColumnResolver.ResolveColumnValue(device, column.QueryColumnName, labelData, addressString, projectCache);
                    deviceRow[alias] = value;
                }

                deviceColumnData.Add(deviceRow);
            }
            cancellationToken.ThrowIfCancellationRequested();
            var groupByKey = nonSelectColumns.Select(c => ReportColumnResolver.GetColumnAlias(c.QueryColumnName)).ToList();
            // Any column whose query text contains COUNT(*) is overwritten with the group size
            // after grouping, whatever value it resolved to per device.
            var countAliases = reportColumns.Where(c => c.QueryColumnName?.Contains("COUNT(*)", StringComparison.OrdinalIgnoreCase) == true)
                .Select(c => ReportColumnResolver.GetColumnAlias(c.QueryColumnName)).ToList();

            // Rows are grouped on the joined values of the plain columns only, and the first row
            // of each group is kept, each COUNT(*) column set to the number of devices in the group,
            // as in the device reports. Rows differing only in SELECT-query columns therefore merge
            // into one. The NUL separator keeps "a"+"bc" and "ab"+"c" as distinct keys, and
            // missing or null values both become the text NULL.
            var deviceGroups = deviceColumnData
                .GroupBy(d => string.Join("\0", groupByKey.Select(alias =>
                    d.TryGetValue(alias, out var v) ? v?.ToString() ?? "NULL" : "NULL")))
                .Select(g => { var row = g.First(); countAliases.ForEach(alias => row[alias] = g.Count()); return row; })
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();
            var results = new List<LumpSumDevice>();
            // Converts each merged row into a LumpSumDevice keyed by display ColumnName rather
            // than alias. Columns whose alias is missing from the row are simply left unset.
            foreach (var dg in deviceGroups)
            {
                var device = new LumpSumDevice();
                foreach (var column in reportColumns)
                {
                    var alias = ReportColumnResolver.GetColumnAlias(column.QueryColumnName);
                    if (dg.TryGetValue(alias, out var value))
                    {
                        device.SetColumnValue(column.ColumnName, value);
                    }
                }
                results.Add(device);
            }

            // Sort by all columns to make aggregation deterministic and reproducible
            results = ApplyColumnSort(results, reportColumns);

            // The result is the sorted list, or the unsorted one when no column has a name.
            return results;
        }

        /// <summary>
        /// Gets pre-calculated circuit data for a single circuit (used by LumpSum)
        /// </summary>
        /// <param name="db">Working database model</param>
        /// <param name="circuitId">Circuit ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Circuit calculation data</returns>
        public CircuitCalculationData GetCircuitCalculationData(WorkingDbModel db, Guid circuitId, CancellationToken cancellationToken = default)
        {
            // Builds circuit totals from the cached circuit summary, using the circuit's
            // CurrentLimit for spare capacity. If either the summary or the tracked circuit is
            // missing, a default CircuitCalculationData is returned instead.
            cancellationToken.ThrowIfCancellationRequested();

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            var circuitSummary = projectCache.CircuitSummary.GetCircuitSummary(circuitId);
            if (circuitSummary == null)
            {
                return new CircuitCalculationData();
            }

            var circuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
            if (circuit == null)
            {
                return new CircuitCalculationData();
            }
            // Worked example: StartVoltage 24 and TotalVoltageDrop 2.4 give MinVoltage 21.6 and a
            // drop percent of 0.1. The percent is kept as a fraction, not multiplied by 100.
            var startVoltage = (double)circuitSummary.StartVoltage;
            var voltageDropVal = (double)circuitSummary.TotalVoltageDrop;
            var minVoltage = startVoltage - voltageDropVal;
            var totalCurrent = (double)circuitSummary.TotalRequiredCurrent;
            var currentLimit = (double)circuit.CurrentLimit;
            // With CurrentLimit 3 and total current 2.25, spare is 0.75 and the spare percent is
            // 0.25. A zero limit sets both to 0 instead of dividing by zero, and an overloaded
            // circuit gives negative spare.
            var spareCurrent = currentLimit == 0 ? 0 : currentLimit - totalCurrent;
            var spareCurrentPercent = currentLimit == 0 ? 0 : spareCurrent / currentLimit;
            return new CircuitCalculationData
            {
                StartVoltage = startVoltage,
                TotalVoltageDrop = voltageDropVal,
                TotalVoltageDropPercent = (startVoltage == 0) ? 0 : voltageDropVal / startVoltage,
                MinVoltage = minVoltage,
                TotalCircuitCurrent = totalCurrent,
                TotalLength = (double)circuitSummary.TotalLength,
                TotalResistance = (double)circuitSummary.TotalResistance,
                ConnectionCount = circuitSummary.ConnectionCount,
                SpareCircuitCurrent = spareCurrent,
                SpareCircuitCurrentPercent = spareCurrentPercent
            };
        }

        /// <summary>
        /// Gets pre-calculated circuit data for a single circuit for PtP report (from device data)
        /// </summary>
        public CircuitCalculationData GetCircuitCalculationDataForPTP(WorkingDbModel db, Guid circuitId, CancellationToken cancellationToken = default)
        {
            // Builds the same totals as GetCircuitCalculationData but derives them from the
            // circuit's cached device rows. A circuit with no devices returns a default object.
            cancellationToken.ThrowIfCancellationRequested();

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            var deviceData = projectCache.CircuitDeviceData.GetCircuitDevices(circuitId);
            if (deviceData.Count == 0)
            {
                return new CircuitCalculationData();
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The lowest device voltage becomes MinVoltage, and the drop is measured from the
            // lowest StartVoltage. For example, devices at 24, 23.1 and 22.5 with StartVoltage 24
            // give a drop of 1.5 and a percent of 0.0625.
            var circuitStartVoltage = deviceData.Min(d => d.VoltageAtDevice);
            var startVoltage = deviceData.Min(d => d.StartVoltage);
            var voltageDropVal = startVoltage - circuitStartVoltage;
            var voltageDropValPercent = (startVoltage == 0m) ? 0m : voltageDropVal / startVoltage;
            // Only devices that are not excluded from the report and have positive resistance
            // count as connections. The current, length and resistance sums, however, include
            // every device.
            var resistanceDevices = deviceData.Where(d => !d.ExcludeFromReport && d.ResistanceFromPrevious > 0).ToList();
            var totalCurrent = deviceData.Sum(d => d.RequiredCurrent);
            var totalLength = deviceData.Sum(d => d.LengthFromPrevious);
            var totalResistance = deviceData.Sum(d => d.ResistanceFromPrevious);
            var connectionCount = resistanceDevices.Count;
            var circuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
            // If the circuit is not tracked, the limit becomes 0, so both spare values are 0.
            var currentLimit = (double)(circuit?.CurrentLimit ?? 0);
            var spareCurrent = currentLimit == 0 ? 0 : currentLimit - (double)totalCurrent;
            var spareCurrentPercent = currentLimit == 0 ? 0 : spareCurrent / currentLimit;
            return new CircuitCalculationData
            {
                StartVoltage = (double)startVoltage,
                TotalVoltageDrop = (double)voltageDropVal,
                TotalVoltageDropPercent = (double)voltageDropValPercent,
                MinVoltage = (double)circuitStartVoltage,
                TotalCircuitCurrent = (double)totalCurrent,
                TotalLength = (double)totalLength,
                TotalResistance = (double)totalResistance,
                ConnectionCount = connectionCount,
                SpareCircuitCurrent = spareCurrent,
                SpareCircuitCurrentPercent = spareCurrentPercent
            };
        }

        /// <summary>
        /// Gets hierarchical device data for PtP report including child circuits
        /// </summary>
        public List<PointToPointDevice> GetHierarchicalDeviceData(
            WorkingDbModel db,
            Guid circuitId,
            bool includeChildCircuits,
            List<ReportColumn> reportColumns,
            CancellationToken cancellationToken = default)
        {
            // Produces point-to-point rows in report order: depth 0 for the circuit's own devices
            // and depth 1 for devices of direct child circuits, each child row carrying the PartNo
            // of the device the child circuit starts from.
            cancellationToken.ThrowIfCancellationRequested();

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);

            // Collect devices with their depth level and parent info
            var devicesWithDepth = new List<(CircuitCalculations.CircuitDeviceData device, int depth, string parentPartNo)>();

            if (includeChildCircuits)
            {
                // Recursively collect devices from child circuits
                var allDevices = GetDevicesRecursively(projectCache, db, circuitId, cancellationToken, null);
                var processedDeviceIds = new HashSet<Guid>();

                // The recursive device list only feeds this map, which is looked up by
                // CircuitDeviceId to pick the visible row for each parent device. Parent devices
                // absent from the map get no row of their own.
                var visibleByOriginal = BuildVisibleDeviceMap(allDevices);

                // Then collect child circuit devices with their parent info
                var parentCircuitDevices = projectCache.CircuitDeviceData.GetCircuitDevices(circuitId);
                foreach (var parentCircuitDevice in parentCircuitDevices)
                {
                    // Add parent circuit device at depth 0 so child header shows parent device's PartNo (for CircuitLinkId)
                    if (visibleByOriginal.TryGetValue(parentCircuitDevice.CircuitDeviceId, out var visibleParent))
                    {
                        // The mapped visible device is stored, not the raw parent row, so folded
                        // values appear in the report.
                        devicesWithDepth.Add((visibleParent, 0, string.Empty));
                    }
                    // Mark all parent circuit devices as processed
                    processedDeviceIds.Add(parentCircuitDevice.CircuitDeviceId);

                    // Find child circuits that originate from this parent circuit device
                    cancellationToken.ThrowIfCancellationRequested();

                    // A child circuit is accepted only if its template id equals the TypeId of the
                    // parent device's cached entity. When that entity is missing, only circuits
                    // whose template id is also null can match.
                    var parentDeviceEntity = projectCache.CircuitDevices.Get(parentCircuitDevice.CircuitDeviceId)?.Entity;
                    var expectedChildTypeId = parentDeviceEntity?.TypeId;
                    var childCircuitIds = projectCache.GetCircuitsByOrigin(parentCircuitDevice.DrawingId, parentCircuitDevice.EntityHandle)
                        .Where(c =>
                        {
                            // Skipping the circuit itself stops a device that both belongs to and
                            // originates the same circuit from listing that circuit as its own
                            // child.
                            if (c.CircuitId == Guid.Empty || c.CircuitId == circuitId)
                            {
                                return false;
                            }
                            return c.CircuitTemplateId == expectedChildTypeId;
                        })
                        .OrderBy(c => c.CircuitId)
                        .Select(c => c.CircuitId).ToList();

                    // No recursive calls for child circuits - only direct children
                    foreach (var childCircuitId in childCircuitIds.OrderBy(id => id))
                    {
                        // Child devices are put in Sequence order before FoldExcluded, so the
                        // folded visible rows come out in wiring order under their parent device.
                        var childDeviceData = projectCache.CircuitDeviceData.GetCircuitDevices(childCircuitId);
                        // Add child circuit devices at depth 1
                        foreach (var childDevice in childDeviceData.OrderBy(d => d.Sequence))
                        {
                            processedDeviceIds.Add(childDevice.CircuitDeviceId);
                        }

                        // Visible CircuitDevices
                        foreach (var childDevice in ReportDeviceVisibility.FoldExcluded(childDeviceData.OrderBy(d => d.Sequence).ToList()))
                        {
                            // Depth 1 marks the row as coming from a child circuit, and the
                            // parent's PartNo labels the child block, with an empty string when
                            // PartNo is null.
                            devicesWithDepth.Add((childDevice, 1, parentCircuitDevice.PartNo ?? string.Empty));
                        }
                    }
                }
            }
            else
            {
                // Get devices from single circuit only
                var circuitDevices = projectCache.CircuitDeviceData.GetCircuitDevices(circuitId);
                // Without child circuits, the visible devices of this circuit alone are listed at
                // depth 0, in Sequence order.
                foreach (var device in ReportDeviceVisibility.FoldExcluded(circuitDevices.OrderBy(d => d.Sequence).ToList()))
                {
                    devicesWithDepth.Add((device, 0, string.Empty));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Build PointToPoint devices
            var results = new List<PointToPointDevice>();
            // Every collected device becomes one row, with each report column resolved from the
            // device, its labels, its address and the cache, and stored under the display column
            // name.
            foreach (var (device, depth, parentPartNo) in devicesWithDepth)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pointToPointDevice = new PointToPointDevice
                {
                    CircuitDeviceId = device.CircuitDeviceId,
                    Depth = depth,
                    ParentPartNo = parentPartNo,
                    IsFromChildCircuit = depth > 0
                };

                // Get device label and address
                var labelData = projectCache.DeviceLabels.GenerateDeviceLabels(device.DrawingId, device.EntityHandle ?? string.Empty);
                var addressString = projectCache.DeviceAddressLabels?.GenerateDeviceAddressLabel(device.CircuitDeviceId) ?? string.Empty;

                // Resolve column values
                foreach (var column in reportColumns)
                {
                    var value = ReportColumnResolver.ResolveColumnValue(device, column.QueryColumnName, labelData, addressString, projectCache);
                    pointToPointDevice.SetColumnValue(column.ColumnName, value);
                }

                results.Add(pointToPointDevice);
            }

            return results;
        }

        /// <summary>
        /// Sorts lump sum devices by all selected report columns (left to right).
        /// Empty values sort first; numbers compare numerically; otherwise case-insensitive string compare.
        /// </summary>
        private List<LumpSumDevice> ApplyColumnSort(List<LumpSumDevice> devices, List<ReportColumn> columns)
        {
            // Columns with blank names cannot be read back from a device, so they are left out of
            // the sort keys.
            var sortColumns = columns
                .Where(c => !string.IsNullOrWhiteSpace(c.ColumnName))
                .ToList();

            // If no column has a name, the same list instance is returned unchanged.
            if (!sortColumns.Any())
                return devices;

            IOrderedEnumerable<LumpSumDevice>? ordered = null;
            // The first named column drives OrderBy and each later one adds a ThenBy, so the
            // columns act as tie-breakers from left to right. Because LINQ ordering is stable,
            // full ties keep their grouping order.
            foreach (var column in sortColumns)
            {
                if (ordered == null)
                    ordered = devices.OrderBy(d => d.GetColumnValue(column.ColumnName), new ColumnValueComparer());
                else
                    ordered = ordered.ThenBy(d => d.GetColumnValue(column.ColumnName), new ColumnValueComparer());
            }

            return ordered?.ToList() ?? devices;
        }

        /// <summary>
        /// Total order used for sort keys: null, then DBNull, then all numbers compared
        /// numerically, then everything else compared as case-insensitive ordinal text.
        /// </summary>
        private sealed class ColumnValueComparer : IComparer<object>
        {
            private static bool IsNumeric(object value) =>
                value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

            /// <summary>
            /// Example: the values "B", 10, null, "abc", 2 and DBNull sort as null, DBNull, 2, 10,
            /// "abc", "B". Numeric comparison puts 2 before 10, where text comparison would not.
            /// </summary>
            public int Compare(object? x, object? y)
            {
                if (x == null && y == null) return 0;
                if (x == null) return -1;
                if (y == null) return 1;
                // DBNull is placed after null but before any real value, so both kinds of missing
                // value gather at the top.
                if (x is DBNull && y is DBNull) return 0;
                if (x is DBNull) return -1;
                if (y is DBNull) return 1;
                // Mixed numeric types are compared as doubles, so int 3 sorts after decimal 2.5.
                if (IsNumeric(x) && IsNumeric(y))
                    return Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
                if (IsNumeric(x)) return -1;
                if (IsNumeric(y)) return 1;
                // Non-numeric values fall back to their text. For example, "abc" sorts before "B"
                // because case is ignored.
                var xs = x.ToString() ?? string.Empty;
                var ys = y.ToString() ?? string.Empty;
                return string.Compare(xs, ys, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Recursively walks the circuit tree (child circuits) and accumulates the devices of every circuit visited.
        /// </summary>
        private List<CircuitCalculations.CircuitDeviceData> GetDevicesRecursively(
            AlriMex.EntityCache.Core.ProjectCache cache,
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken,
            HashSet<Guid>? processedCircuits)
        {
            // Returns this circuit's devices followed, depth first, by the devices of every
            // circuit that originates from them. The shared set keeps each circuit's devices in
            // the result only once.
            processedCircuits ??= new HashSet<Guid>();

            // Prevent infinite recursion
            if (processedCircuits.Contains(circuitId))
            {
                // Returning an empty list for a circuit already seen ends cycles. For example, A
                // to B to A yields A's devices, then B's, and nothing more.
                return new List<CircuitCalculations.CircuitDeviceData>();
            }

            processedCircuits.Add(circuitId);

            var result = new List<CircuitCalculations.CircuitDeviceData>();

            // Get devices in current circuit
            var parentDevices = cache.CircuitDeviceData.GetCircuitDevices(circuitId);
            // The circuit's own devices come before any child circuit's devices in the result.
            result.AddRange(parentDevices);

            // Recursively collect devices from child circuits
            foreach (var parentDevice in parentDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Unlike the hierarchy step in GetHierarchicalDeviceData, no template-type filter
                // is applied here, so every non-empty circuit originating from the device is
                // walked.
                var childCircuitIds = cache.GetCircuitsByOrigin(parentDevice.DrawingId, parentDevice.EntityHandle)
                    .Where(c => c.CircuitId != Guid.Empty)
                    .OrderBy(c => c.CircuitId)
                    .Select(c => c.CircuitId).ToList();

                // Children are visited in ascending circuit id order, which keeps the combined
                // list the same from one run to the next.
                foreach (var childCircuitId in childCircuitIds.OrderBy(id => id))
                {
                    var childDevices = GetDevicesRecursively(cache, db, childCircuitId, cancellationToken, processedCircuits);
                    result.AddRange(childDevices);
                }
            }

            return result;
        }

    }
}

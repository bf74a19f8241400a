using jalnenex.workingdb;
using AlriMex.EntityCache.CircuitCalculations;
using BelveTix.Data.Interfaces;
using Microsoft.EntityFrameworkCore;
using BelveTix.Reports;

namespace BelveTix.Data.Repositories;

/// <summary>
/// Repository implementation for Circuit entity operations
/// Provides data access methods specific to Circuit management
/// </summary>
public partial class CircuitRepository : ICircuitRepository
{
    /// <summary>
    /// Initializes a new instance of the CircuitRepository class
    /// </summary>
    public CircuitRepository()
    {

    }

    /// <summary>
    /// Gets circuits with calculated start voltage and total voltage drop information
    /// </summary>
    /// <param name="db">Working database model</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of CircuitWithVoltageInfo objects with calculated voltage values</returns>
    public List<CircuitWithVoltageInfo> GetCircuitsWithVoltages(
        WorkingDbModel db,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Query circuits that have a minimum voltage defined
        var circuits = db.Circuits.Where(c => c.MinVoltage.HasValue && c.MinVoltage > 0).ToList();

        if (circuits.Count == 0)
        {
            return new List<CircuitWithVoltageInfo>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Use the central ReportCacheLoader → ProjectCache path so that CircuitSummary.StartVoltage
        // and TotalVoltageDrop come from the shared report cache.
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);

        // The "Warn At Voltage" value for a circuit is a fallback chain:
        //   circuit.WarnVoltage > 0  -> otherwise  template(circuit.CircuitTemplateId).WarnVoltage > 0  -> otherwise  none
        // Pre-fetch the warn voltage of every referenced template so we can resolve that chain here.
        var templateWarnVoltages = db.CircuitTemplates
            .Where(ct => ct.WarnVoltage != null)
            .Select(ct => new { ct.CircuitTemplateId, ct.WarnVoltage })
            .ToList()
            .ToDictionary(t => t.CircuitTemplateId, t => t.WarnVoltage);

        cancellationToken.ThrowIfCancellationRequested();

        var result = new List<CircuitWithVoltageInfo>();

        foreach (var circuit in circuits)
        {
            var summary = cache.CircuitSummary.GetCircuitSummary(circuit.CircuitId);

            // Calculate PTP per-device min voltage for UI column (display fallback)
            decimal? ptpStartVoltage = null;
            decimal? ptpMinVoltage = null;
            var devices = cache.CircuitDeviceData.GetCircuitDevices(circuit.CircuitId)
                .Where(d => d != null)
                .ToList();
            // Point-to-point circuits are recognised by the edge marker in a device's Config; only
            // then are the per-device voltages read for the display fallback.
            bool hasEdge = devices.Any(d => d.Config != null && d.Config.Contains("FireCAD.V.Edge="));
            if (hasEdge)
            {
                // The first device with a positive StartVoltage supplies the start; FirstOrDefault
                // over decimals yields 0 when none is positive, never null.
                ptpStartVoltage = devices
                    .Select(d => V(d.Config, "StartVoltage")).FirstOrDefault(x => x > 0);
                // Min over the parsed values gives the lowest device voltage; with no devices it
                // would not run, since hasEdge needs at least one.
                ptpMinVoltage = devices
                    .Min(d => V(d.Config, "MinVoltage"));
            }

            // A circuit is listed when either the shared cache has a positive start voltage or the
            // point-to-point values are both present; otherwise it is left out.
            bool hasCalcData = summary != null && summary.StartVoltage > 0;
            bool hasPtpData = ptpStartVoltage.HasValue && ptpMinVoltage.HasValue;

            if (hasCalcData || hasPtpData)
            {
                result.Add(new CircuitWithVoltageInfo
                {
                    CircuitId = circuit.CircuitId,
                    CircuitName = circuit.CircuitName,
                    PanelName = circuit.DynPanel ?? string.Empty,
                    MinVoltage = circuit.MinVoltage!.Value,
                    WarnVoltage = ResolveWarnVoltage(
                        circuit.WarnVoltage,
                        circuit.CircuitTemplateId.HasValue
                            ? templateWarnVoltages.GetValueOrDefault(circuit.CircuitTemplateId.Value)
                            : null,
                        circuit.MinVoltage!.Value),
                    StartVoltage = hasCalcData ? summary!.StartVoltage : null,
                    TotalVoltageDrop = hasCalcData ? summary!.TotalVoltageDrop : null,
                    // PTP fallback data for UI column
                    PtpStartVoltage = ptpStartVoltage,
                    PtpMinVoltage = ptpMinVoltage,
                });
            }
        }

        // Rows are ordered by panel and then circuit name; circuits with no panel sort first under
        // the empty string.
        return result
            .OrderBy(c => c.PanelName)
            .ThenBy(c => c.CircuitName)
            .ToList();
    }

    /// <summary>
    /// Resolves the effective "Warn At Voltage" for a circuit.
    /// Priority chain:
    ///   1. circuit.WarnVoltage > 0     — user-set override on the circuit itself
    ///   2. template(circuit.CircuitTemplateId).WarnVoltage > 0  — inherited from the parent template
    ///   3. null                        — UI/report renders this as "0.00V"
    /// The chosen value is only accepted when it is strictly greater than the circuit's MinVoltage.
    /// </summary>
    public static decimal? ResolveWarnVoltage(
        decimal? circuitWarn,
        decimal? templateWarn,
        decimal minVoltage)
    {
        // The circuit's own value wins over the template only when it is positive, so a stored
        // zero falls through to the template.
        decimal? chosen =
            (circuitWarn.HasValue && circuitWarn.Value > 0) ? circuitWarn :
            (templateWarn.HasValue && templateWarn.Value > 0) ? templateWarn :
            null;

        // Apply the "MinVoltage < Warn" rule. If the value would be invalid, return null (displayed as 0.00V).
        if (chosen.HasValue && chosen.Value > minVoltage)
        {
            return chosen;
        }
        return null;
    }

    /// <summary>
    /// Retrieves circuits with their maximum circuit length in a consolidated format
    /// </summary>
    /// <param name="db">Working database model</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of CircuitLengthInfo objects with consolidated length information</returns>
    public List<CircuitLengthInfo> GetCircuitsWithLengths(
        WorkingDbModel db,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Fetch unit system once before the loop to avoid repeated DB queries
        var unitSystem = db.Options.FirstOrDefault()?.Units ?? 0;

        // Query all circuits with MaxCircuitLength > 0
        var circuits = db.Circuits.Where(c => c.MaxCircuitLength.HasValue && c.MaxCircuitLength > 0).ToList();

        if (circuits.Count == 0)
        {
            return new List<CircuitLengthInfo>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Use the central ReportCacheLoader → ProjectCache path (matches GetCircuitsWithVoltages).
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);

        cancellationToken.ThrowIfCancellationRequested();

        var result = circuits
            .Select(circuit => new CircuitLengthInfo
            {
                CircuitId = circuit.CircuitId,
                CircuitName = circuit.CircuitName,
                PanelName = circuit.DynPanel ?? string.Empty,

                MaxCircuitLength = circuit.MaxCircuitLength!.Value,
                // Format single value: CircuitLength from CircuitSummary
                ActualLength = FormatCircuitLength(cache, circuit.CircuitId, unitSystem),
                Units = unitSystem
            })
            // CRITICAL: Sort by panel, then circuit name
            .OrderBy(c => c.PanelName)
            .ThenBy(c => c.CircuitName)
            .ToList();

        return result;
    }

    /// <summary>
    /// Retrieves circuits with their maximum decibel loss level.
    /// The decibel loss is calculated here from the start and minimum voltages for P2P and Normal circuits.
    /// </summary>
    /// <param name="db">Working database model</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of CircuitDecibelLossInfo objects with decibel loss information</returns>
    public List<CircuitDecibelLossInfo> GetCircuitsWithDecibelLoss(
        WorkingDbModel db,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Read directly from the EF model's Circuits set to get the current values.
        var allCircuits = db.Circuits.ToList();
        // Circuits with no decibel limit, or a limit of zero or less, are never reported, even
        // when they have voltage data.
        var circuits = allCircuits.Where(c => c.MaxCircuitDecibelLoss.HasValue && c.MaxCircuitDecibelLoss > 0).ToList();

        if (circuits.Count == 0)
        {
            return new List<CircuitDecibelLossInfo>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Use the central ReportCacheLoader → ProjectCache path so the voltages used below
        // come from the shared report cache.
        var cache = ReportCacheHelper.GetOrCreateReportCache(db);

        // Pre-fetch device data per circuit so the PTP branch can use the per-device
        // StartVoltage/MinVoltage values.
        cancellationToken.ThrowIfCancellationRequested();
        HashSet<Guid> circuitIds = circuits.Select(c => c.CircuitId).ToHashSet();
        var deviceDataByCircuit = new Dictionary<Guid, List<CircuitDeviceData>>();
        foreach (var cid in circuitIds)
        {
            var devices = cache.CircuitDeviceData.GetCircuitDevices(cid)
                .Where(d => d != null)
                .ToList();
            // Circuits whose device list is empty get no entry, which is what makes hasDeviceData
            // false for them.
            if (devices.Any())
            {
                deviceDataByCircuit[cid] = devices;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        var result = new List<CircuitDecibelLossInfo>();

        foreach (var circuit in circuits)
        {
            var summary = cache.CircuitSummary.GetCircuitSummary(circuit.CircuitId);
            bool hasDeviceData = deviceDataByCircuit.ContainsKey(circuit.CircuitId)
                && deviceDataByCircuit[circuit.CircuitId].Any(d => d.Config != null && d.Config.Contains("FireCAD.V.Edge="));

            bool hasCalcData = summary != null && summary.StartVoltage > 0;

            if (hasDeviceData)
            {
                var devices = deviceDataByCircuit[circuit.CircuitId];

                // Only the first device's StartVoltage counts as the circuit's start; a
                // non-positive or missing value becomes 0.001 so the ratio below never divides by
                // zero.
                decimal ptpStartVolt = devices.FirstOrDefault()?.StartVoltage ?? 0.001m;
                if (ptpStartVolt <= 0) ptpStartVolt = 0.001m;

                // Devices with a voltage at device of zero or less are ignored, so unset devices cannot
                // pull the minimum down; if none qualify, 0.001 keeps the log finite.
                decimal ptpMinVolt = devices.Any(d => d.VoltageAtDevice > 0)
                    ? devices.Where(d => d.VoltageAtDevice > 0).Min(d => d.VoltageAtDevice)
                    : 0.001m;
                if (ptpMinVolt <= 0) ptpMinVolt = 0.001m;

                // Example: min 19.2 V over start 24 V gives a ratio of 0.8, and 20·log10(0.8) ≈
                // -1.94, reported as 1.94 dB loss after Math.Abs.
                double ratio = (double)ptpMinVolt / (double)ptpStartVolt;
                double calculatedDb = ratio > 0 && !double.IsNaN(ratio) && !double.IsInfinity(ratio)
                    ? Math.Abs(20.0 * Math.Log10(ratio))
                    : 99.0;

                // Kept as a second guard after the ternary, so a NaN or infinite log result is
                // still reported as 99 dB and the decimal cast cannot throw.
                if (double.IsNaN(calculatedDb) || double.IsInfinity(calculatedDb)) calculatedDb = 99.0;

                // Capping at 999.999 keeps the double inside the range the decimal cast accepts
                // and the width the report shows.
                decimal finalPtp = (decimal)Math.Min(calculatedDb, 999.999);

                result.Add(new CircuitDecibelLossInfo
                {
                    CircuitId = circuit.CircuitId,
                    CircuitName = circuit.CircuitName ?? string.Empty,
                    PanelName = circuit.DynPanel ?? string.Empty,
                    MaxDecibelLoss = (decimal)circuit.MaxCircuitDecibelLoss!.Value,
                    CalculatedDecibelLoss = finalPtp,
                    IsPointToPoint = true,
                    StartVoltage = ptpStartVolt,
                    MinVoltage = ptpMinVolt
                });
            }

            // This is not an else branch: a circuit with both device data and a positive summary
            // start voltage yields two rows, one point-to-point and one normal.
            if (hasCalcData)
            {
                decimal startVolt = summary!.StartVoltage;
                if (startVolt <= 0) startVolt = 0.001m;

                decimal totalDrop = summary.TotalVoltageDrop;
                // The normal circuit's end voltage is derived as start minus total drop; a drop at
                // or above the start would give zero or less, so it is floored at 0.001.
                decimal minVolt = startVolt - totalDrop;
                if (minVolt <= 0) minVolt = 0.001m;

                double ratio = (double)minVolt / (double)startVolt;
                double calculatedDb = ratio > 0 && !double.IsNaN(ratio) && !double.IsInfinity(ratio)
                    ? Math.Abs(20.0 * Math.Log10(ratio))
                    : 99.0;

                if (double.IsNaN(calculatedDb) || double.IsInfinity(calculatedDb)) calculatedDb = 99.0;

                decimal finalNormal = (decimal)Math.Min(calculatedDb, 999.999);

                result.Add(new CircuitDecibelLossInfo
                {
                    CircuitId = circuit.CircuitId,
                    CircuitName = circuit.CircuitName ?? string.Empty,
                    PanelName = circuit.DynPanel ?? string.Empty,
                    MaxDecibelLoss = (decimal)circuit.MaxCircuitDecibelLoss!.Value,
                    CalculatedDecibelLoss = finalNormal,
                    IsPointToPoint = false,
                    StartVoltage = startVolt,
                    MinVoltage = minVolt
                });
            }
        }

        // The sort is stable, so when a circuit yields two rows, its point-to-point row stays
        // ahead of its normal row.
        return result
            .OrderBy(c => c.PanelName)
            .ThenBy(c => c.CircuitName)
            .ToList();
    }

    /// <summary>
    /// Reads one "V.&lt;key&gt;=&lt;value&gt;" entry (the prefix the Edge check above reads) from a device's Config; 0 when absent.
    /// </summary>
    private static decimal V(string config, string key)
    {
        var prefix = "FireCAD.V." + key + "=";
        foreach (var part in config.Split(';', '\n'))
        {
            var entry = part.Trim();
            if (entry.StartsWith(prefix, StringComparison.Ordinal) &&
                decimal.TryParse(entry.Substring(prefix.Length), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return value;
        }
        return 0m;
    }

    /// <summary>
    /// The circuit's total length from the cached summary, rounded to one decimal; 0 without a summary.
    /// </summary>
    private static decimal FormatCircuitLength(AlriMex.EntityCache.Core.ProjectCache cache, Guid circuitId, int unitSystem)
    {
        var summary = cache.CircuitSummary.GetCircuitSummary(circuitId);
        return summary == null ? 0m : Math.Round(summary.TotalLength, 1);
    }
}

/*
 * Sets compact JSON settings that leave out null members, and declares two private record shapes
 * for circuit calculation data.
 */
using System;
using System.Text.Json;
using BelveTix.Reports.Circuit.Models;

internal static partial class ReportJsonExporter
{
    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions { WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private sealed record CircuitCalculationKey(string name, string sourceName, string targetName, Guid? groupId, double length, CircuitReportData reportData, CircuitCalculationData calcData, object tag);

    /// <summary>
    /// Each row holds its whole key, so a serialized row nests the key's report and calculation
    /// data.
    /// </summary>
    private sealed record VoltageDropRow(Guid id, string Status, bool isEnabled, bool isVisible, bool isLocked, CircuitCalculationKey key);
}

/*
 * Plain result holders for per-circuit checks: wire length against a maximum, voltage drop, device
 * or address counts against a limit, wattage against a limit, and one device row for decibel-loss
 * listings. Callers set the stored values, and the computed properties derive percentages and
 * flags from them each time they are read. DecibelLossDevice also maps free-form column names onto
 * its properties, so table-like data can be written and read back by header text.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Data.Interfaces;

public class CircuitLengthInfo
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; }
    public string PanelName { get; set; }
    public decimal MaxCircuitLength { get; set; }
    public decimal ActualLength { get; set; }
    public int Units { get; set; } // 0 = Feet, 1 = Meters
    /// <summary>
    /// Negative while under the limit, e.g. max 500 and actual 450 give -50.
    /// </summary>
    public decimal LengthExcess => ActualLength - MaxCircuitLength;
    /// <summary>
    /// A zero or negative maximum yields 0 instead of dividing by zero; 450 of 500 gives 90.
    /// </summary>
    public decimal PercentageUsed => MaxCircuitLength > 0 ? (ActualLength / MaxCircuitLength) * 100 : 0;
    public bool ExceedsLimit => ActualLength > MaxCircuitLength;
    /// <summary>
    /// Any value other than 0 displays as meters.
    /// </summary>
    public string UnitDisplay => Units == 0 ? "ft" : "m";
}

public class CircuitWithVoltageInfo
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; }
    public string PanelName { get; set; }
    public decimal MinVoltage { get; set; }
    public decimal? WarnVoltage { get; set; }
    public decimal? StartVoltage { get; set; }
    public decimal? TotalVoltageDrop { get; set; }
    /// <summary>
    /// Null unless both start voltage and drop are known; 24 minus 2.4 gives 21.6.
    /// </summary>
    public decimal? EndVoltage => StartVoltage.HasValue && TotalVoltageDrop.HasValue
        ? StartVoltage.Value - TotalVoltageDrop.Value
        : null;
    /// <summary>
    /// A start voltage of zero or less gives null; a drop of 2.4 from 24 gives 10.
    /// </summary>
    public decimal? VoltageDropPercent => StartVoltage.HasValue && TotalVoltageDrop.HasValue && StartVoltage.Value > 0
        ? (TotalVoltageDrop.Value / StartVoltage.Value) * 100
        : null;

    // Point-to-Point fields
    public decimal? PtpStartVoltage { get; set; }
    public decimal? PtpMinVoltage { get; set; }
    /// <summary>
    /// Both point-to-point values must be set and the start positive, which lets the next two
    /// properties use the null-forgiving values and divide safely.
    /// </summary>
    public bool HasPointToPoint => PtpMinVoltage.HasValue && PtpStartVoltage.HasValue && PtpStartVoltage.Value > 0;
    public decimal? PtpVoltageDrop => HasPointToPoint ? PtpStartVoltage!.Value - PtpMinVoltage!.Value : null;
    public decimal? PtpVoltageDropPercent => HasPointToPoint ? (PtpVoltageDrop!.Value / PtpStartVoltage!.Value) * 100 : null;
}

public class DecibelLossDevice
{
    public Guid DeviceId { get; set; }
    public string PartNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ProductLine { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public double DecibelLoss { get; set; }
    public bool IsFromChildCircuit { get; set; }

    public Dictionary<string, object> AdditionalColumns { get; set; } = new();
    /// <summary>
    /// The trimmed name is matched against each alias, but unmatched columns are stored under the
    /// untrimmed name, with null kept as DBNull.Value. Guid.Parse and Convert throw when the value
    /// does not convert.
    /// </summary>
    public void SetColumnValue(string columnName, object? value)
    {
        switch (columnName.Trim())
        {
            case "ID":
            case "DeviceId":
            case "Device ID":
            case "cosmeticdeviceuid":
                DeviceId = value != null ? Guid.Parse(value.ToString()!) : Guid.Empty;
                break;

            case "Part Number":
            case "PartNo":
            case "Part No":
                PartNo = value?.ToString() ?? string.Empty;
                break;

            case "Description":
                Description = value?.ToString() ?? string.Empty;
                break;

            case "Category":
                Category = value?.ToString() ?? string.Empty;
                break;

            case "Product Line":
            case "ProductLine":
                ProductLine = value?.ToString() ?? string.Empty;
                break;

            case "Manufacturer":
                Manufacturer = value?.ToString() ?? string.Empty;
                break;

            case "Quantity":
                Quantity = value != null ? Convert.ToInt32(value) : 0;
                break;

            case "Decibel Loss":
            case "DecibelLoss":
            case "dB Loss":
                DecibelLoss = value != null ? Convert.ToDouble(value) : 0;
                break;

            default:
                AdditionalColumns[columnName] = value ?? DBNull.Value;
                break;
        }
    }

    /// <summary>
    /// Aliases mirror SetColumnValue, and the extra-column lookup also uses the untrimmed name, so
    /// it finds what that method stored. An unknown name returns null, while a stored null comes
    /// back as DBNull.Value.
    /// </summary>
    public object? GetColumnValue(string columnName)
    {
        return columnName.Trim() switch
        {
            "ID" or "DeviceId" or "Device ID" or "cosmeticdeviceuid" => DeviceId,
            "Part Number" or "PartNo" or "Part No" => PartNo,
            "Description" => Description,
            "Category" => Category,
            "Product Line" or "ProductLine" => ProductLine,
            "Manufacturer" => Manufacturer,
            "Quantity" => Quantity,
            "Decibel Loss" or "DecibelLoss" or "dB Loss" => DecibelLoss,
            _ => AdditionalColumns.TryGetValue(columnName, out var value) ? value : null
        };
    }
}

public class CircuitLimitDeviceInfo
{
    public CircuitLimitKind Kind { get; set; } = CircuitLimitKind.Addresses;
    public string UnitLabel => Kind == CircuitLimitKind.UnitLoads ? "Units/Amperes" : "Addresses";
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; }
    public string PanelName { get; set; }
    public Guid LimitId { get; set; }
    public Guid TypeId { get; set; }
    public string LimitTypeName { get; set; }
    public int MaxDevices { get; set; }
    public decimal? ThresholdPercentage { get; set; }
    public int ActualDeviceCount { get; set; }
    /// <summary>
    /// The decimal cast avoids integer division: 45 of 50 gives 90 rather than 0.
    /// </summary>
    public decimal PercentageUsed => MaxDevices > 0
        ? ((decimal)ActualDeviceCount / MaxDevices) * 100
        : 0;
    /// <summary>
    /// The threshold is multiplied by 100 before comparing, so 0.8 means 80 percent; 41 of 50 gives
    /// 82, which exceeds it.
    /// </summary>
    public bool ExceedsThreshold => ThresholdPercentage.HasValue
        && ThresholdPercentage.Value > 0
        && PercentageUsed > ThresholdPercentage.Value * 100;
    /// <summary>
    /// Strictly greater, so a count equal to the maximum does not exceed it.
    /// </summary>
    public bool ExceedsLimit => ActualDeviceCount > MaxDevices;
}

public class CircuitWattLimitInfo
{
    public Guid CircuitId { get; set; }
    public string CircuitName { get; set; }
    public string PanelName { get; set; }
    public decimal MaxWatts { get; set; }
    public decimal? ThresholdPercentage { get; set; }
    public decimal ActualWatts { get; set; }
    public decimal PercentageUsed => MaxWatts > 0 ? (ActualWatts / MaxWatts) * 100 : 0;
    /// <summary>
    /// Here the threshold is compared as a percentage directly: 80 with 850 of 1000 watts (85)
    /// exceeds it.
    /// </summary>
    public bool ExceedsThreshold => ThresholdPercentage.HasValue
        && ThresholdPercentage.Value > 0
        && PercentageUsed > ThresholdPercentage.Value;
    public bool ExceedsLimit => ActualWatts > MaxWatts;
}

/*
 * Holds one device of a point-to-point report, mapping named columns onto typed properties or
 * AdditionalColumns. SetColumnValue and GetColumnValue trim the name and compare it
 * case-sensitively against a fixed set of aliases, including a CircuitDeviceId column and
 * lowercase forms such as "part_no" and "description". Names outside that set are stored and read
 * back under their untrimmed form, so " Cord" and "Cord" are distinct keys.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.PointToPoint;

public class PointToPointDevice
{
    public Guid CircuitDeviceId { get; set; }
    public string PartNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ProductLine { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public double RequiredCurrent { get; set; }
    
    /// <summary>
    /// Parent Cable Part No
    /// </summary>
    public string ParentPartNo { get; set; } = string.Empty;

    /// <summary>
    /// True if this device was pulled from a child circuit (not directly on this circuit)
    /// </summary>
    public bool IsFromChildCircuit { get; set; }
    
    public int Depth { get; set; }
    public Dictionary<string, object> AdditionalColumns { get; set; } = new();

    public void SetColumnValue(string columnName, object? value)
    {
        var normalized = columnName.Trim();
        switch (normalized)
        {
            case "CircuitDeviceId":
                // The cast unboxes, so only a boxed Guid is accepted. A Guid held as a string, or
                // DBNull.Value, throws InvalidCastException, while null gives Guid.Empty.
                CircuitDeviceId = value != null ? (Guid)value : Guid.Empty;
                break;
            case "Part No":
            case "PartNo":
            case "part_no":
                PartNo = value?.ToString() ?? string.Empty;
                break;
            case "Description":
            case "description":
                Description = value?.ToString() ?? string.Empty;
                break;
            case "Category":
            case "category":
                Category = value?.ToString() ?? string.Empty;
                break;
            case "ProductLine":
            case "Product Line":
            case "product_line":
                ProductLine = value?.ToString() ?? string.Empty;
                break;
            case "Manufacturer":
            case "manufacturer":
                Manufacturer = value?.ToString() ?? string.Empty;
                break;
            case "RequiredCurrent":
            case "Required Current":
            case "required_current":
                RequiredCurrent = value != null ? Convert.ToDouble(value) : 0;
                break;
            default:
                // ParentPartNo, Depth and IsFromChildCircuit have no case here. Columns with those
                // names land in AdditionalColumns and leave the properties unchanged.
                AdditionalColumns[columnName] = value ?? DBNull.Value;
                break;
        }
    }

    /// <summary>
    /// Known aliases return the typed property, with CircuitDeviceId and RequiredCurrent boxed. An
    /// unmatched name that was never set returns null.
    /// </summary>
    public object? GetColumnValue(string columnName)
    {
        var normalized = columnName.Trim();
        return normalized switch
        {
            "CircuitDeviceId" => CircuitDeviceId,
            "Part No" or "PartNo" or "part_no" => PartNo,
            "Description" or "description" => Description,
            "Category" or "category" => Category,
            "ProductLine" or "Product Line" or "product_line" => ProductLine,
            "Manufacturer" or "manufacturer" => Manufacturer,
            "RequiredCurrent" or "Required Current" or "required_current" => RequiredCurrent,
            _ => AdditionalColumns.TryGetValue(columnName, out var val) ? val : null,
        };
    }
}

/*
 * Holds one device entry of a lump sum row, mapping named report columns onto typed properties or
 * a spill-over dictionary. SetColumnValue and GetColumnValue trim the name and compare it
 * case-sensitively against fixed spellings. Any other name is stored in AdditionalColumns under
 * its untrimmed form.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Represents a device with quantity for lump sum summary
/// Dynamic properties managed in result DataTable
/// </summary>
public class LumpSumDevice
{
    public string PartNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ProductLine { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public double RequiredCurrent { get; set; }

    /// <summary>
    /// True if this device was pulled from a child circuit (not directly on this circuit)
    /// </summary>
    public bool IsFromChildCircuit { get; set; }

    public Dictionary<string, object> AdditionalColumns { get; set; } = new();

    /// <summary>
    /// Null input gives an empty string for text fields, 0 for Quantity and RequiredCurrent, and
    /// DBNull.Value in AdditionalColumns. A spelling such as "PARTNO" matches no case and becomes
    /// an additional column.
    /// </summary>
    public void SetColumnValue(string columnName, object? value)
    {
        var normalized = columnName.Trim();
        switch (normalized)
        {
            case "Part No":
            case "PartNo":
                PartNo = value?.ToString() ?? string.Empty;
                break;
            case "Description":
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
            case "Quantity":
            case "quantity":
                // Convert.ToInt32 rounds a double to the nearest integer, with halves going to
                // even, so 2.5 becomes 2 and 3.5 becomes 4.
                Quantity = value != null ? Convert.ToInt32(value) : 0;
                break;
            case "RequiredCurrent":
            case "Required Current":
            case "required_current":
                RequiredCurrent = value != null ? Convert.ToDouble(value) : 0;
                break;
            default:
                // Keyed by the untrimmed name, so " Width" and "Width" are separate entries;
                // GetColumnValue looks them up the same way.
                AdditionalColumns[columnName] = value ?? DBNull.Value;
                break;
        }
    }

    /// <summary>
    /// An unknown name never set returns null, while one set from null returns DBNull.Value.
    /// </summary>
    public object? GetColumnValue(string columnName)
    {
        var normalized = columnName.Trim();
        return normalized switch
        {
            "Part No" or "PartNo" => PartNo,
            "Description" => Description,
            "Category" or "category" => Category,
            "ProductLine" or "Product Line" or "product_line" => ProductLine,
            "Manufacturer" or "manufacturer" => Manufacturer,
            "Quantity" => Quantity,
            "RequiredCurrent" or "Required Current" or "required_current" => RequiredCurrent,
            _ => AdditionalColumns.TryGetValue(columnName, out var val) ? val : null,
        };
    }
}

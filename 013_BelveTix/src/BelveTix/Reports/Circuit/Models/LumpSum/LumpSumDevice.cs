/*
 * Represents one device line in a lump-sum report and maps query-result column names onto its
 * properties. `SetColumnValue` and `GetColumnValue` trim the name and accept several aliases per
 * property, so "Product Line" and "ProductLineName" reach the same field. Any other name is stored
 * in or read from `AdditionalColumns`.
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumDevice
{
    public string PartNo { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int Quantity { get; set; }

    public double RequiredCurrent { get; set; }

    public bool IsFromChildCircuit { get; set; }

    public string Category { get; set; } = string.Empty;

    public string ProductLine { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public Dictionary<string, object> AdditionalColumns { get; set; } = new Dictionary<string, object>();

    /// <summary>
    /// Text fields turn null into an empty string and numbers turn it into 0. `Convert` throws when
    /// a value cannot be converted, so the string "abc" for Quantity raises an exception.
    /// </summary>
    public void SetColumnValue(string columnName, object value)
    {
        switch (columnName.Trim())
        {
            case "Part No":
            case "PartNo":
                PartNo = value?.ToString() ?? string.Empty;
                break;
            case "Description":
                Description = value?.ToString() ?? string.Empty;
                break;
            case "Category":
            case "CategoryName":
                Category = value?.ToString() ?? string.Empty;
                break;
            case "ProductLine":
            case "Product Line":
            case "ProductLineName":
                ProductLine = value?.ToString() ?? string.Empty;
                break;
            case "Manufacturer":
            case "ManufacturerName":
                Manufacturer = value?.ToString() ?? string.Empty;
                break;
            case "Quantity":
            // Matches the full query text used for the grouped count in `LumpSumQueryOptions`, so
            // that column fills `Quantity`.
            case "COUNT(*) AS Quantity":
                Quantity = value != null ? Convert.ToInt32(value) : 0;
                break;
            case "RequiredCurrent":
            case "Required Current":
            case "dyn_RequiredCurrent":
                RequiredCurrent = value != null ? Convert.ToDouble(value) : 0;
                break;
            default:
                // The key is the name as passed, not trimmed, and a null value is stored as
                // `DBNull.Value`, so reading it back gives `DBNull` rather than null.
                AdditionalColumns[columnName] = value ?? DBNull.Value;
                break;
        }
    }

    public object? GetColumnValue(string columnName)
    {
        // Quantity is read only under the plain "Quantity" name; names outside the list return the
        // stored extra value, or null when absent.
        return columnName.Trim() switch
        {
            "Part No" or "PartNo" => PartNo,
            "Description" => Description,
            "Category" or "CategoryName" => Category,
            "ProductLine" or "Product Line" or "ProductLineName" => ProductLine,
            "Manufacturer" or "ManufacturerName" => Manufacturer,
            "Quantity" => Quantity,
            "RequiredCurrent" or "Required Current" or "dyn_RequiredCurrent" => RequiredCurrent,
            _ => AdditionalColumns.TryGetValue(columnName, out var value) ? value : null
        };
    }
}

/*
 * Holds one device row of a speaker schedule and lets callers read or write its fields by column
 * name. Several names map to each typed property, for example "Part No" and "PartNo" both reach
 * PartNo. Any other name goes through the AdditionalColumns dictionary. GetColumnValue and
 * SetColumnValue use the same set of names for the typed properties, so a value written under one
 * of those names can be read back under any of them.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.SpeakerSchedule;


/// <summary>
/// Represents a device in a speaker/horn/strobe schedule
/// </summary>
public class SpeakerScheduleDevice
{
    public string PartNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid CircuitDeviceId { get; set; }
    public Guid DeviceId { get; set; }
    public int BranchNo { get; set; }
    public int MasterSequence { get; set; }
    public int Depth { get; set; }
    public string Category { get; set; } = string.Empty;
    public string ProductLine { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string ParentPartNumber { get; set; } = string.Empty;
    public bool IsFromChildCircuit { get; set; }

    /// <summary>
    /// Additional dynamic columns for user accessibility features
    /// </summary>
    public Dictionary<string, object?> AdditionalColumns { get; set; } = new();

    /// <summary>
    /// Gets the value of a standard or additional column
    /// </summary>
    public object? GetColumnValue(string columnName)
    {
        // Name matching is case-sensitive. Surrounding whitespace is ignored only when matching
        // the built-in names; the fallback dictionary lookup uses columnName exactly as passed.
        var key = columnName.Trim();

        switch (key)
        {
            case "CircuitDeviceId":
                return CircuitDeviceId;
            case "PartNo":
            case "Part No":
                return PartNo;
            case "Description":
                return Description;
            case "Category":
                return Category;
            case "Product Line":
            case "ProductType":
            case "Product Type":
                return ProductLine;
            case "Manufacturer":
                return Manufacturer;
            case "BranchNo":
            case "Branch No":
            case "BranchNumber":
                return BranchNo;
            case "MasterSequence":
            case "Master Sequence":
            case "Panel Sequence":
                return MasterSequence;
            case "Depth":
                return Depth;
            default:
                // An unknown name with no stored entry returns null. A name set to null through
                // SetColumnValue returns DBNull.Value instead.
                return AdditionalColumns.TryGetValue(columnName, out var val) ? val : null;
        }
    }

    /// <summary>
    /// Sets the value of a standard or additional column
    /// </summary>
    public void SetColumnValue(string columnName, object? value)
    {
        var key = columnName.Trim();

        switch (key)
        {
            case "CircuitDeviceId":
                // The value is turned into a string and parsed, so both a Guid and its string form
                // work. Null becomes Guid.Empty, and a non-Guid string throws FormatException.
                CircuitDeviceId = value != null ? Guid.Parse(value.ToString()!) : Guid.Empty;
                break;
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
            case "ProductType":
            case "Product Type":
                ProductLine = value?.ToString() ?? string.Empty;
                break;
            case "Manufacturer":
                Manufacturer = value?.ToString() ?? string.Empty;
                break;
            case "BranchNo":
            case "Branch No":
            case "BranchNumber":
                // Convert.ToInt32 accepts numeric types and numeric strings; for example "3"
                // becomes 3 and 2.5 rounds to 2. Null becomes 0.
                BranchNo = value != null ? Convert.ToInt32(value) : 0;
                break;
            case "MasterSequence":
            case "Master Sequence":
            case "Panel Sequence":
                MasterSequence = value != null ? Convert.ToInt32(value) : 0;
                break;
            default:
                // Null is stored as DBNull.Value, which lets GetColumnValue tell a column set to
                // empty apart from one never set.
                AdditionalColumns[columnName] = value ?? DBNull.Value;
                break;
        }
    }
}

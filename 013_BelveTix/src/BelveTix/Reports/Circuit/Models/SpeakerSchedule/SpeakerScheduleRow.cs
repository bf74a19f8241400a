/*
 * Holds one device row of a speaker schedule and lets generic report code fill and read it by
 * column name. SetColumnValue trims the name, routes known names and their aliases to typed
 * properties with value conversion, and stores every other name in AdditionalColumns.
 * GetColumnValue reads back through the same alias sets and falls back to that dictionary.
 * SpeakerScheduleQueryOptions carries the columns and child-circuit flag used when querying these
 * rows.
 */
using BelveTix.Reports.Models;
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.SpeakerSchedule
{
    /// <summary>
    /// Represents a device in a Speaker Schedule report
    /// </summary>
    public class SpeakerScheduleDevice
    {
        // Known fields
        public Guid CircuitDeviceId { get; set; }
        public Guid DeviceId { get; set; }
        public string PartNo { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string ProductLine { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public int BranchNo { get; set; }
        public int MasterSequence { get; set; }
        public string ParentPartNumber { get; set; } = string.Empty;
        public int Depth { get; set; }
        public bool IsFromChildCircuit { get; set; }

        // Catch-all for anything not modeled above
        public Dictionary<string, object> AdditionalColumns { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Only the switch uses the trimmed name; the default branch keys AdditionalColumns by the
        /// name as passed, so "Zone " and "Zone" become separate entries. Depth has no case here,
        /// so a "Depth" column is stored in AdditionalColumns rather than in the property that
        /// GetColumnValue reads.
        /// </summary>
        public void SetColumnValue(string columnName, object? value)
        {
            switch (columnName.Trim())
            {
                case "CircuitDeviceId":
                    // Guid.Parse goes through ToString, so the value may be a Guid or
                    // GUID-formatted text; null yields Guid.Empty, and any other text throws
                    // FormatException.
                    CircuitDeviceId = value != null ? Guid.Parse(value.ToString()!) : Guid.Empty; break;
                case "hidden_DeviceId":
                case "DeviceId":
                case "Device Id":
                case "Symbol":
                    DeviceId = value != null ? Guid.Parse(value.ToString()!) : Guid.Empty; break;
                case "PartNo":
                case "Part No":
                    PartNo = value?.ToString() ?? string.Empty;
                    break;
                case "Description":
                    Description = value?.ToString() ?? string.Empty;
                    break;
                case "Category":
                case "CategoryName":
                    Category = value?.ToString() ?? string.Empty;
                    break;
                case "ProductLineName":
                case "ProductLine":
                case "Product Line":
                    ProductLine = value?.ToString() ?? string.Empty;
                    break;
                case "Manufacturer":
                case "ManufacturerName":
                    Manufacturer = value?.ToString() ?? string.Empty;
                    break;
                case "BranchNo":
                    // Convert.ToInt32 accepts numeric types and numeric strings; fractional values
                    // round to the nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives
                    // 4.
                    BranchNo = value != null ? Convert.ToInt32(value) : 0; break;
                case "MasterSequence":
                    MasterSequence = value != null ? Convert.ToInt32(value) : 0; break;
                default:
                    // Null is stored as DBNull.Value, so the dictionary holds no nulls;
                    // GetColumnValue then returns DBNull.Value for a column set to null and null
                    // for one never set.
                    AdditionalColumns[columnName] = value ?? DBNull.Value; break;
            }
        }

        public object? GetColumnValue(string columnName)
        {
            // Unknown names are looked up untrimmed, the same key SetColumnValue stored them
            // under.
            return columnName.Trim() switch
            {
                "CircuitDeviceId" => CircuitDeviceId,
                "hidden_DeviceId" or "DeviceId" or "Device Id" or "Symbol" => DeviceId,
                "PartNo" or "Part No" => PartNo,
                "Description" => Description,
                "Category" or "CategoryName" => Category,
                "ProductLineName" or "ProductLine" or "Product Line" => ProductLine,
                "Manufacturer" or "ManufacturerName" => Manufacturer,
                "BranchNo" => BranchNo,
                "MasterSequence" => MasterSequence,
                "Depth" => Depth,
                _ => AdditionalColumns.TryGetValue(columnName, out var v) ? v : null
            };
        }
    }

    /// <summary>
    /// Options for querying speaker schedule reports
    /// </summary>
    public class SpeakerScheduleQueryOptions
    {
        /// <summary>
        /// Gets the default set of report columns for speaker schedules
        /// </summary>
        public static List<ReportColumn> DefaultReportColumns
        {
            get
            {
                // A new, empty list is built on every read, so a caller can add to it without
                // affecting later reads; no columns are chosen by default.
                return new List<ReportColumn>();
            }
        }

        /// <summary>
        /// Report columns to include in the schedule
        /// </summary>
        public List<ReportColumn> ReportColumns { get; set; } = new List<ReportColumn>();

        /// <summary>
        /// Whether to include devices from child circuits
        /// </summary>
        public bool IncludeChildCircuits { get; set; }
    }
}

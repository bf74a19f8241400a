using BelveTix.Reports.Models;
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.PointToPoint
{
    /// <summary>
    /// Represents a device in a Point-to-Point report (point on a circuit)
    /// </summary>
    public class PointToPointDevice
    {
        /// <summary>
        /// CircuitDevice identifier
        /// </summary>
        public Guid CircuitDeviceId { get; set; }

        /// <summary>
        /// Part number of the device
        /// </summary>
        public string PartNo { get; set; } = string.Empty;


        /// <summary>
        /// Description of the device
        /// </summary>
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Category of the device
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Product line of the device
        /// </summary>
        public string ProductLine { get; set; } = string.Empty;



        /// <summary>
        /// Manufacturer name as filled from "Manufacturer" or "ManufacturerName".
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;




        /// <summary>
        /// Device on circuit Required Current value (amps)
        /// </summary>
        public double RequiredCurrent { get; set; }


        /// <summary>
        /// Part number of the parent device, for the hierarchy display.
        /// </summary>
        public string ParentPartNo { get; set; } = string.Empty;
        /// <summary>
        /// Depth level in the circuit hierarchy
        /// </summary>
        public int Depth { get; set; }

        /// <summary>
        /// Whether this device is from a child circuit
        /// </summary>
        public bool IsFromChildCircuit { get; set; }

        /// <summary>
        /// Unknown columns, with null stored as DBNull.Value.
        /// </summary>
        public Dictionary<string, object> AdditionalColumns { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Trims the name before matching. Unknown names go to AdditionalColumns under their raw
        /// form.
        /// </summary>
        public void SetColumnValue(string columnName, object? value)
        {
            switch (columnName.Trim())
            {
                case "CircuitDeviceId":
                    // This is a direct cast, so the value must already be a boxed Guid; a Guid
                    // sent as a string throws InvalidCastException.
                    CircuitDeviceId = value != null ? (Guid)value : Guid.Empty; break;
                case "Part No":
                case "PartNo":
                case "dyn_PartNo":
                    PartNo = value?.ToString() ?? string.Empty; break;
                case "Description":
                case "DeviceDescription":
                    Description = value?.ToString() ?? string.Empty; break;
                case "Category":
                case "CategoryName":
                    Category = value?.ToString() ?? string.Empty; break;
                case "ProductLineName":
                case "ProductLine":
                case "Product Line":
                    ProductLine = value?.ToString() ?? string.Empty; break;
                case "Manufacturer":
                case "ManufacturerName":
                    Manufacturer = value?.ToString() ?? string.Empty; break;
                case "RequiredCurrent":
                case "Required Current":
                case "dyn_RequiredCurrent":
                    RequiredCurrent = value != null ? Convert.ToDouble(value) : 0; break;
                default:
                    AdditionalColumns[columnName] = value ?? DBNull.Value; break;
            }
        }

        /// <summary>
        /// Mirrors the names in SetColumnValue. Unknown names return the stored value, or null if
        /// never set.
        /// </summary>
        public object? GetColumnValue(string columnName)
        {

                return columnName.Trim() switch
                {
                    "CircuitDeviceId" => CircuitDeviceId,
                    "Part No" or "PartNo" or "dyn_PartNo" => PartNo,
                    "Description" or "DeviceDescription" => Description,
                    "Category" or "CategoryName" => Category,
                    "ProductLineName" or "ProductLine" or "Product Line" => ProductLine,
                    "Manufacturer" or "ManufacturerName" => Manufacturer,
                    "RequiredCurrent" or "Required Current" or "dyn_RequiredCurrent" => RequiredCurrent,
                    _ => AdditionalColumns.TryGetValue(columnName, out var v) ? v : null
                };
            
        }
    }

    /// <summary>
    /// Formatting options for Point-to-Point reports
    /// </summary>
    public class PointToPointFormattingOptions : CircuitReportFormattingOptions
    {
        /// <summary>
        /// Report columns to include in the output
        /// </summary>
        public List<ReportColumn> ReportColumns { get; set; } = new List<ReportColumn>();

        /// <summary>
        /// Name of the output file when the report is saved.
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Whether to include card totals section
        /// </summary>
        public bool IncludeCardTotals { get; set; }

        /// <summary>
        /// Whether to show hierarchy part numbers
        /// </summary>
        public bool ShowHierarchyPartNumber { get; set; }

        /// <summary>
        /// Units for measurements
        /// </summary>
        public int Units { get; set; }

        /// <summary>
        /// Wire overage percentage
        /// </summary>
        public decimal WireOveragePercent { get; set; }


        /// <summary>
        /// Length precision for decimal formatting.
        /// </summary>
        public int LengthPrecision { get; set; } = 2;

        /// <summary>
        /// Resistance precision for decimal formatting.
        /// </summary>
        public int ResistancePrecision { get; set; } = 3;


    }

    /// <summary>
    /// Options for querying circuit data for Point-to-Point reports
    /// </summary>
    [Serializable]
    public class PointToPointQueryOptions
    {
        /// <summary>
        /// Builds a new list on each access, so editing the returned columns does not change the
        /// defaults.
        /// </summary>
        public static List<ReportColumn> DefaultReportColumns
        {
            get
            {
                return new List<ReportColumn>
                {
                    new ReportColumn
                    {
                        // QueryColumnName is the alias-qualified source column; ColumnName is the
                        // header, which the rows' GetColumnValue/SetColumnValue must recognise.
                        QueryColumnName = "vcdd.dyn_PartNo",
                        ColumnName = "Part No",
                        ColumnWidth = 15,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "dt.Description",
                        ColumnName = "Description",
                        ColumnWidth = 30,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "c.CategoryName",
                        ColumnName = "Category",
                        ColumnWidth = 12,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "vcdd.dyn_LengthFromPrevious",
                        ColumnName = "Dist. From Previous",
                        ColumnWidth = 12,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "vcdd.dyn_ResistanceFromPrevious",
                        ColumnName = "Res. From Previous",
                        ColumnWidth = 12,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "vcdd.dyn_VoltageDropFromPrevious",
                        ColumnName = "V.D. From Previous",
                        ColumnWidth = 12,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "vcdd.dyn_VoltageAtDevice",
                        ColumnName = "Voltage At Device",
                        ColumnWidth = 12,
                        SortAscending = false
                    },
                    new ReportColumn
                    {
                        QueryColumnName = "vcdd.dyn_RequiredCurrent",
                        ColumnName = "Required Current",
                        ColumnWidth = 12,
                        SortAscending = false
                    },

                };
            }
        }

        /// <summary>
        /// Whether to include child circuits in the report
        /// </summary>
        public bool IncludeChildCircuits { get; set; }

        /// <summary>
        /// List of circuit IDs to include in the report
        /// </summary>
        public List<Guid> SelectedCircuitIds { get; set; } = new List<Guid>();

        /// <summary>
        /// Report columns to include in the output
        /// </summary>
        public List<ReportColumn> ReportColumns { get; set; } = new List<ReportColumn>();
    }



    /// <summary>
    /// Everything needed to render the point-to-point sheets: one item per circuit, each carrying
    /// its own query and format options.
    /// </summary>
    public sealed class PointToPointRenderPayload
    {
        public List<PointToPointRenderItem> Items { get; set; } = new();
    }

    public sealed class PointToPointRenderItem
    {
        /// <summary>
        /// The defaults keep these never null, so a half-built item still renders with empty data.
        /// </summary>
        public PointToPointRow Data { get; set; } = new();
        public PointToPointQueryOptions QueryOptions { get; set; } = new();
        public PointToPointFormattingOptions Options { get; set; } = new();
    }

    /// <summary>
    /// Input for the summary worksheet; WorksheetName defaults to "Point To Point Summary".
    /// </summary>
    public sealed class PointToPointSummaryRenderPayload
    {
        public List<PointToPointSummaryRow> Rows { get; set; } = new();
        public PointToPointFormattingOptions Options { get; set; } = new();
        public string WorksheetName { get; set; } = "Point To Point Summary";
    }
    /// <summary>
    /// Represents a complete row in a Point-to-Point report (circuit with devices)
    /// </summary>
    public class PointToPointRow
    {
        /// <summary>
        /// Circuit information
        /// </summary>
        public CircuitReportData Circuit { get; set; } = new CircuitReportData();



        /// <summary>
        /// The circuit itself plus any child circuits included when IncludeChildCircuits is set.
        /// </summary>
        public List<Guid> AllCircuitIds { get; set; } = new List<Guid>();
        /// <summary>
        /// Cable information
        /// </summary>
        public CableInfo? Cable { get; set; }

        /// <summary>
        /// List of devices in this circuit
        /// </summary>
        public List<PointToPointDevice> Devices { get; set; } = new List<PointToPointDevice>();

        /// <summary>
        /// Calculation data for this circuit
        /// </summary>
        public CircuitCalculationData Calculations { get; set; } = new CircuitCalculationData();

        /// <summary>
        /// Summary information for the card
        /// </summary>
        public CardSummary CardSummary { get; set; } = new CardSummary();
    }
}

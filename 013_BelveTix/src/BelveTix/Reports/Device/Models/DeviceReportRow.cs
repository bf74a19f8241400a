/*
 * Holds one row of a device report, with Quantity carrying a count, and maps the report's column
 * names to typed properties. GetColumnValue and SetColumnValue each translate display names, and
 * some raw field names, to those properties, with a CustomColumns dictionary catching any name a
 * switch does not know. The two switches do not accept identical name sets: reading trims the name
 * and recognises aliases such as "Symbol", while writing matches the exact name and adds names
 * such as "COUNT(*) AS Quantity" and "Nominal Voltage".
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Device.Models
{
    public class DeviceReportRow
    {
        public System.Guid DeviceId { get; set; }
        public string? Manufacturer { get; set; }
        public string? CatalogNumber { get; set; }
        public string? Description { get; set; }
        public string? PartNo { get; set; }
        public string? TagPrefix { get; set; }
        public string? Category { get; set; }
        public string? ProductLine { get; set; }
        public string? Model { get; set; }

        // Aggregated in SELECT as COUNT(*) AS Quantity
        public int Quantity { get; set; }


        // vcdd columns
        public int? ReportSequence { get; set; }
        public string? BlockName { get; set; }
        public bool? IsExisting { get; set; }   // type override: bit
        public bool? ExcludeFromLegend { get; set; }
        public System.Guid? DrawingId { get; set; }   // uniqueidentifier → Guid
        public string? EntityHandle { get; set; }

        // vd columns

        public string? DetailDWGFilePath { get; set; }
        public string? PDFFilePath { get; set; }
        public decimal? ListPrice { get; set; }   // type override: money → decimal
        public decimal? MinimumVoltage { get; set; }
        public decimal? RequiredVoltage { get; set; }
        public decimal? AdditionalWatts { get; set; }
        public decimal? AdditionalCurrentAlarm { get; set; }
        public decimal? AdditionalCurrentStandby { get; set; }
        public int? AddressQuantity { get; set; }
        public decimal? BatteryCalcCurrentAlarm { get; set; }
        public decimal? BatteryCalcCurrentStdby { get; set; }
        public string? Box { get; set; }
        public string? Trim { get; set; }
        public string? Mounting { get; set; }
        public string? Size { get; set; }
        public string? Approvals { get; set; }
        public string? CSFM { get; set; }


        // dyn columns
        public string? dyn_EntityProperties { get; set; }
        public string? dyn_CustomProperties { get; set; }
        public string? dyn_DeviceAddressLabels { get; set; }
        public string? dyn_DecibelString { get; set; }
        public string? dyn_WattString { get; set; }
        public string? dyn_CandelaString { get; set; }

        /// <summary>
        /// Values here may be null, unlike the speaker schedule's catch-all, so GetColumnValue
        /// returns null both for a column set to null and for one never set.
        /// </summary>
        public Dictionary<string, object?> CustomColumns { get; set; } = new Dictionary<string, object?>();


        /// <summary>
        /// The switch matches on the trimmed name, but the CustomColumns fallback uses the name as
        /// given. "Is Existing" comes back as the text "Yes" or "No", with null read as "No", while
        /// "ExcludeFromLegend" returns the nullable bool itself. Most vd and dyn fields are read
        /// only by their display names, so "ListPrice" or "dyn_WattString" fall through to
        /// CustomColumns and return null unless stored there.
        /// </summary>
        public object? GetColumnValue(string columnName)
        {
            return columnName.Trim() switch
            {
                "DeviceId" or "Device Id" or "Symbol" or "hidden_DeviceId" => DeviceId,
                "Manufacturer" or "ManufacturerName" => Manufacturer,
                "CatalogNumber" or "Catalog Number" => CatalogNumber,
                "PartNo" or "Part No" => PartNo,
                "Description" => Description,
                "TagPrefix" or "Tag Prefix" => TagPrefix,
                "Category" or "CategoryName" => Category,
                "ProductLineName" or "Product Line" or "ProductLine" => ProductLine,
                "Model" => Model,
                "Quantity" => Quantity,  // aggregated column name

                "Report Sequence" => ReportSequence,
                "Block Name" => BlockName,
                "Is Existing" => IsExisting.GetValueOrDefault() ? "Yes" : "No",
                "ExcludeFromLegend" => ExcludeFromLegend,
                "DrawingId" => DrawingId,
                "EntityHandle" => EntityHandle,
                "Detail Drawing Path" => DetailDWGFilePath,
                "PDF Path" => PDFFilePath,
                "List Price" => ListPrice,
                "Minimum Voltage" => MinimumVoltage,
                "Required Voltage" => RequiredVoltage,
                "Additional Watts" => AdditionalWatts,
                "Supplied Alarm Current" => AdditionalCurrentAlarm,
                "Supplied Standby Current" => AdditionalCurrentStandby,
                "Address Quantity" => AddressQuantity,
                "Required Alarm Current" => BatteryCalcCurrentAlarm,
                "Required Standby Current" => BatteryCalcCurrentStdby,
                "Box" => Box,
                "Trim" => Trim,
                "Mounting" => Mounting,
                "Size" => Size,
                "Approvals" => Approvals,
                "CSFM" => CSFM,
                "Entity Properties" => dyn_EntityProperties,
                "Custom Properties" => dyn_CustomProperties,
                "Device Address Labels" => dyn_DeviceAddressLabels,
                "Decibels" => dyn_DecibelString,
                "Watts" => dyn_WattString,
                "Candelas" => dyn_CandelaString,
                _ => CustomColumns.TryGetValue(columnName, out var v) ? v : null
            };
        }

        /// <summary>
        /// The name is matched exactly, without trimming, so a padded name such as "Part No " is
        /// kept in CustomColumns. Most cases accept both the display name read by GetColumnValue
        /// and the property name, but "Device Id" and "Symbol" are not listed and become custom
        /// columns, and so does "Additional Watts", since this switch lists "Supplied Watts"
        /// instead.
        /// </summary>
        public void SetColumnValue(string columnName, object? value)
        {
            switch (columnName)
            {
                case "DeviceId":
                case "hidden_DeviceId":
                    // Guid.Parse via ToString accepts a Guid or GUID text; null gives Guid.Empty
                    // because DeviceId is not nullable, unlike DrawingId below, which keeps null.
                    DeviceId = value != null ? Guid.Parse(value.ToString()!) : Guid.Empty; break;
                case "Manufacturer":
                case "ManufacturerName":
                    Manufacturer = value?.ToString(); break;
                case "CatalogNumber":
                case "Catalog Number":
                    CatalogNumber = value?.ToString(); break;
                case "PartNo":
                case "Part No":
                    PartNo = value?.ToString(); break;
                case "Description":
                    Description = value?.ToString(); break;
                case "TagPrefix":
                case "Tag Prefix":
                    TagPrefix = value?.ToString(); break;
                case "Category":
                case "CategoryName":
                    Category = value?.ToString(); break;
                case "ProductLineName":
                case "Product Line":
                case "ProductLine":
                    ProductLine = value?.ToString(); break;
                case "Model":
                    Model = value?.ToString(); break;
                case "Quantity":
                case "COUNT(*) AS Quantity":
                    // Quantity is not nullable, so a missing count becomes 0; "COUNT(*) AS
                    // Quantity" matches the select expression itself used as a column name.
                    Quantity = value != null ? Convert.ToInt32(value) : 0; break;
                case "Report Sequence":
                case "ReportSequence":
                    // Nullable fields keep null instead of a default. Convert.ToInt32 rounds
                    // fractional values to the nearest integer with ties to even, so 3.7 becomes 4
                    // and 2.5 becomes 2.
                    ReportSequence = value != null ? Convert.ToInt32(value) : null; break;
                case "BlockName":
                case "Block Name":
                    BlockName = value?.ToString(); break;
                case "Is Existing":
                case "IsExisting":
                    // The "Yes"/"No" text that GetColumnValue returns is read back as true/false;
                    // otherwise Convert.ToBoolean accepts bool, numbers (nonzero is true) and the
                    // strings "True"/"False"; other text throws.
                    IsExisting = value switch { null => null, "Yes" => true, "No" => false, _ => Convert.ToBoolean(value) }; break;
                case "ExcludeFromLegend":
                    // There is no Yes/No mapping here as there is for IsExisting, so that text
                    // throws FormatException.
                    ExcludeFromLegend = value != null ? Convert.ToBoolean(value) : null; break;
                case "DrawingId":
                    // A null value stays null; otherwise the text must parse as a GUID or
                    // Guid.Parse throws.
                    DrawingId = value != null ? Guid.Parse(value.ToString()!) : null; break;
                case "EntityHandle":
                    EntityHandle = value?.ToString(); break;
                case "DetailDWGFilePath":
                case "Detail Drawing Path":
                    DetailDWGFilePath = value?.ToString(); break;
                case "PDF Path":
                case "PDFFilePath":
                    PDFFilePath = value?.ToString(); break;
                case "ListPrice":
                case "List Price":
                    // Convert.ToDecimal parses strings with the current culture, so text such as
                    // "12,50" or "12.50" can convert differently by locale; numeric types convert
                    // directly.
                    ListPrice = value != null ? Convert.ToDecimal(value) : null; break;
                case "Minimum Voltage":
                case "MinimumVoltage":
                    MinimumVoltage = value != null ? Convert.ToDecimal(value) : null; break;
                // "Nominal Voltage" is a further alias for RequiredVoltage; GetColumnValue reads
                // it back only under "Required Voltage".
                case "Nominal Voltage":
                case "RequiredVoltage":
                case "Required Voltage":
                    RequiredVoltage = value != null ? Convert.ToDecimal(value) : null; break;
                case "AdditionalWatts":
                case "Supplied Watts":
                    AdditionalWatts = value != null ? Convert.ToDecimal(value) : null; break;
                case "Supplied Alarm Current":
                case "AdditionalCurrentAlarm":
                    AdditionalCurrentAlarm = value != null ? Convert.ToDecimal(value) : null; break;
                case "Supplied Standby Current":
                case "AdditionalCurrentStandby":
                    AdditionalCurrentStandby = value != null ? Convert.ToDecimal(value) : null; break;
                case "AddressQuantity":
                case "Address Quantity":
                    AddressQuantity = value != null ? Convert.ToInt32(value) : null; break;
                // The "Required" current names fill the BatteryCalc fields, while the "Supplied"
                // names above fill the Additional fields, the same pairing GetColumnValue uses.
                case "Required Alarm Current":
                case "BatteryCalcCurrentAlarm":
                    BatteryCalcCurrentAlarm = value != null ? Convert.ToDecimal(value) : null; break;
                case "Required Standby Current":
                case "BatteryCalcCurrentStdby":
                    BatteryCalcCurrentStdby = value != null ? Convert.ToDecimal(value) : null; break;
                case "Box":
                    Box = value?.ToString(); break;
                case "Trim":
                    Trim = value?.ToString(); break;
                case "Mounting":
                    Mounting = value?.ToString(); break;
                case "Size":
                    Size = value?.ToString(); break;
                case "Approvals":
                    Approvals = value?.ToString(); break;
                case "CSFM":
                    CSFM = value?.ToString(); break;
                case "dyn_EntityProperties":
                case "Entity Properties":
                    dyn_EntityProperties = value?.ToString(); break;
                case "dyn_CustomProperties":
                case "Custom Properties":
                    dyn_CustomProperties = value?.ToString(); break;
                case "dyn_DeviceAddressLabels":
                case "Device Address Labels":
                    dyn_DeviceAddressLabels = value?.ToString(); break;
                case "Decibels":
                case "dyn_DecibelString":
                    dyn_DecibelString = value?.ToString(); break;
                case "dyn_WattString":
                case "Watts":
                    dyn_WattString = value?.ToString(); break;
                case "Candelas":
                case "dyn_CandelaString":
                    dyn_CandelaString = value?.ToString(); break;
                default:
                    // Any unmatched name goes into CustomColumns under the exact name passed, null
                    // included, replacing an earlier value stored under that name.
                    CustomColumns[columnName] = value; break;
            }
        }
    }

}

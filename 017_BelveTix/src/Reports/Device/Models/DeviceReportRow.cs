/*
 * Holds one device report row as typed properties and lets callers read or write any of them by
 * column name. GetColumnValue and SetColumnValue both remove spaces from the name and lowercase
 * it. They then match the same 39 lowercase keys, one per typed property. Any other name goes to
 * CustomColumns under the name exactly as passed. GetColumnValue hands back the stored value
 * boxed, except IsExisting, which comes back as "Yes" or "No" text. SetColumnValue converts the
 * incoming object to the property's type, so most values read from one row can be written into
 * another unchanged.
 */
namespace BelveTix.Reports.Device.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Single row in the device report.
/// </summary>
public class DeviceReportRow
{
    // ══════════════════════════════════════════════════════════════
    //  12 MAIN COLUMNS
    // ══════════════════════════════════════════════════════════════
    public Guid DeviceId { get; set; }
    /// <summary>
    /// String columns start as null. SetColumnValue stores value?.ToString(), so a number written
    /// here becomes its text form, and an empty string stays empty rather than turning into null.
    /// </summary>
    public string Manufacturer { get; set; }
    public string CatalogNumber { get; set; }
    public string Description { get; set; }
    public string PartNo { get; set; }
    public string TagPrefix { get; set; }
    public string Category { get; set; }
    public string ProductLine { get; set; }
    public string Model { get; set; }
    /// <summary>
    /// Quantity is the only non-nullable numeric column. It starts at 0, and SetColumnValue maps a
    /// null value to 0 rather than clearing it.
    /// </summary>
    public int Quantity { get; set; }
    /// <summary>
    /// Unlike Quantity, a null value written here is kept as null, so the column can be cleared.
    /// </summary>
    public int? ReportSequence { get; set; }
    public string BlockName { get; set; }

    // ══════════════════════════════════════════════════════════════
    //  13 EXTENDED COLUMNS — nullable
    // ══════════════════════════════════════════════════════════════
    public bool? IsExisting { get; set; }
    /// <summary>
    /// ExcludeFromLegend is returned as stored, so GetColumnValue can yield null for it, while
    /// IsExisting is always turned into "Yes" or "No" text.
    /// </summary>
    public bool? ExcludeFromLegend { get; set; }
    public Guid? DrawingId { get; set; }
    public string EntityHandle { get; set; }
    public string DetailDWGFilePath { get; set; }
    public string PDFFilePath { get; set; }
    /// <summary>
    /// The decimal columns are set through Convert.ToDecimal, which parses strings with the current
    /// culture, so text such as "1,5" can give different values under different cultures.
    /// </summary>
    public decimal? ListPrice { get; set; }
    public decimal? MinimumVoltage { get; set; }
    public decimal? RequiredVoltage { get; set; }
    public decimal? AdditionalWatts { get; set; }
    public decimal? AdditionalCurrentAlarm { get; set; }
    public decimal? AdditionalCurrentStandby { get; set; }
    /// <summary>
    /// Like ReportSequence this count is nullable, but it is converted with Convert.ToInt32, so the
    /// rounding and range rules of Quantity apply to it as well.
    /// </summary>
    public int? AddressQuantity { get; set; }

    // ══════════════════════════════════════════════════════════════
    //  8 ADDITIONAL COLUMNS
    // ══════════════════════════════════════════════════════════════
    public decimal? BatteryCalcCurrentAlarm { get; set; }
    /// <summary>
    /// The property name ends in Stdby, so the key is "batterycalccurrentstdby". A caller passing
    /// "BatteryCalcCurrentStandby" misses the switch and reads or writes a CustomColumns entry
    /// instead.
    /// </summary>
    public decimal? BatteryCalcCurrentStdby { get; set; }
    public string Box { get; set; }
    public string Trim { get; set; }
    public string Mounting { get; set; }
    public string Size { get; set; }
    public string Approvals { get; set; }
    public string CSFM { get; set; }

    // ══════════════════════════════════════════════════════════════
    //  DYN COLUMNS
    // ══════════════════════════════════════════════════════════════
    public string dyn_EntityProperties { get; set; }
    /// <summary>
    /// The dyn_ names keep their underscore after normalization, so a caller must include it. "dyn
    /// Entity Properties" becomes "dynentityproperties", which matches no case and goes to
    /// CustomColumns.
    /// </summary>
    public string dyn_CustomProperties { get; set; }
    public string dyn_DeviceAddressLabels { get; set; }
    public string dyn_DecibelString { get; set; }
    public string dyn_WattString { get; set; }
    public string dyn_CandelaString { get; set; }

    /// <summary>Additional columns keyed by name.</summary>
    public Dictionary<string, object> CustomColumns { get; set; } = new();

    // ══════════════════════════════════════════════════════════════
    //  COLUMN NAME MAPPING
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Get value by column name.
    /// Supports all known columns + falls back to CustomColumns dictionary.
    /// </summary>
    public object GetColumnValue(string columnName)
    {
        // Matching ignores case and spaces, so a display name such as "Part No" reads PartNo, as
        // the report writer does; other names fall through to the custom-column lookup.
        switch (columnName.Replace(" ", "").ToLowerInvariant())
        {
            // A null name throws NullReferenceException from Replace before any case is tried.
            // Only space characters are removed, not tabs or underscores. Value-type properties
            // come back boxed: DeviceId as a Guid, Quantity as an int, and a nullable such as
            // ReportSequence as either null or a boxed int, never as a boxed Nullable.
            case "deviceid":                                  return DeviceId;
            case "manufacturer":                              return Manufacturer;
            case "catalognumber":                             return CatalogNumber;
            case "description":                               return Description;
            case "partno":                                    return PartNo;
            case "tagprefix":                                 return TagPrefix;
            case "category":                                  return Category;
            case "productline":                               return ProductLine;
            case "model":                                     return Model;
            case "quantity":                                   return Quantity;
            case "reportsequence":                             return ReportSequence;
            case "blockname":                                 return BlockName;
            // IsExisting never reads back as null: an unset value gives "No", so writing that text
            // back through SetColumnValue stores false, not null.
            case "isexisting":                                return IsExisting.GetValueOrDefault() ? "Yes" : "No";
            case "excludefromlegend":                         return ExcludeFromLegend;
            case "drawingid":                                 return DrawingId;
            case "entityhandle":                              return EntityHandle;
            case "detaildwgfilepath":                         return DetailDWGFilePath;
            case "pdffilepath":                               return PDFFilePath;
            case "listprice":                                 return ListPrice;
            case "minimumvoltage":                            return MinimumVoltage;
            case "requiredvoltage":                            return RequiredVoltage;
            case "additionalwatts":                            return AdditionalWatts;
            case "additionalcurrentalarm":                     return AdditionalCurrentAlarm;
            case "additionalcurrentstandby":                   return AdditionalCurrentStandby;
            case "addressquantity":                            return AddressQuantity;
            case "batterycalccurrentalarm":                    return BatteryCalcCurrentAlarm;
            case "batterycalccurrentstdby":                    return BatteryCalcCurrentStdby;
            case "box":                                       return Box;
            case "trim":                                      return Trim;
            case "mounting":                                  return Mounting;
            case "size":                                      return Size;
            case "approvals":                                 return Approvals;
            case "csfm":                                      return CSFM;
            case "dyn_entityproperties":                      return dyn_EntityProperties;
            case "dyn_customproperties":                      return dyn_CustomProperties;
            case "dyn_deviceaddresslabels":                    return dyn_DeviceAddressLabels;
            case "dyn_decibelstring":                         return dyn_DecibelString;
            case "dyn_wattstring":                            return dyn_WattString;
            case "dyn_candelastring":                         return dyn_CandelaString;
            // A name that normalizes to a known key never reaches this branch. An entry added
            // straight to the dictionary under a key such as "Model" can therefore not be read
            // through this method.
            default:
                // The dictionary lookup uses the name exactly as passed, not the normalized form used
                // for the switch. Lookup is ordinal unless the dictionary is replaced with one
                // built on another comparer. An unknown name yields null, which is the same result
                // as a stored null.
                return CustomColumns.TryGetValue(columnName, out var v) ? v : null;
        }
    }

    /// <summary>
    /// Set value by column name.
    /// Unknown names are stored in the CustomColumns dictionary.
    /// </summary>
    public void SetColumnValue(string columnName, object value)
    {
        // The name is matched as in GetColumnValue, so a display name such as "Part No" sets
        // PartNo, where the report writer reads it. Every typed case converts the value and may
        // throw on input it cannot convert. When that happens, the property keeps its previous value.
        switch (columnName.Replace(" ", "").ToLowerInvariant())
        {
            // A Guid value round-trips because its ToString text is a format Guid.Parse accepts.
            // Null becomes Guid.Empty, and empty or other unparsable text throws FormatException.
            case "deviceid":                                  DeviceId = value != null ? Guid.Parse(value.ToString()) : Guid.Empty; break;
            // DBNull.Value is not null, so string columns given it receive its ToString text, an
            // empty string.
            case "manufacturer":                              Manufacturer = value?.ToString(); break;
            case "catalognumber":                             CatalogNumber = value?.ToString(); break;
            case "description":                               Description = value?.ToString(); break;
            case "partno":                                    PartNo = value?.ToString(); break;
            case "tagprefix":                                 TagPrefix = value?.ToString(); break;
            case "category":                                  Category = value?.ToString(); break;
            case "productline":                               ProductLine = value?.ToString(); break;
            case "model":                                     Model = value?.ToString(); break;
            // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so 2.5 stores
            // 2 and 3.5 stores 4. Strings must hold a whole number ("2.5" throws FormatException),
            // and values beyond int range throw OverflowException.
            case "quantity":                                   Quantity = value != null ? Convert.ToInt32(value) : 0; break;
            case "reportsequence":                             ReportSequence = value != null ? Convert.ToInt32(value) : (int?)null; break;
            case "blockname":                                 BlockName = value?.ToString(); break;
            // The "Yes"/"No" text that GetColumnValue returns for this column is read back as
            // true/false. Otherwise Convert.ToBoolean accepts bools, numbers (non-zero is true),
            // and the strings "True"/"False" in any case; other text throws FormatException.
            case "isexisting":                                IsExisting = value switch { null => (bool?)null, "Yes" => true, "No" => false, _ => Convert.ToBoolean(value) }; break;
            // Unlike IsExisting, this column does not accept "Yes" or "No". Such text throws
            // FormatException from Convert.ToBoolean.
            case "excludefromlegend":                         ExcludeFromLegend = value != null ? Convert.ToBoolean(value) : (bool?)null; break;
            // Null clears DrawingId, where DeviceId stores Guid.Empty instead.
            case "drawingid":                                 DrawingId = value != null ? Guid.Parse(value.ToString()) : (Guid?)null; break;
            case "entityhandle":                              EntityHandle = value?.ToString(); break;
            case "detaildwgfilepath":                         DetailDWGFilePath = value?.ToString(); break;
            case "pdffilepath":                               PDFFilePath = value?.ToString(); break;
            // An empty string is not null, so it reaches Convert.ToDecimal and throws
            // FormatException instead of clearing the value.
            case "listprice":                                 ListPrice = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "minimumvoltage":                            MinimumVoltage = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "requiredvoltage":                            RequiredVoltage = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "additionalwatts":                            AdditionalWatts = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "additionalcurrentalarm":                     AdditionalCurrentAlarm = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "additionalcurrentstandby":                   AdditionalCurrentStandby = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "addressquantity":                            AddressQuantity = value != null ? Convert.ToInt32(value) : (int?)null; break;
            case "batterycalccurrentalarm":                    BatteryCalcCurrentAlarm = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "batterycalccurrentstdby":                    BatteryCalcCurrentStdby = value != null ? Convert.ToDecimal(value) : (decimal?)null; break;
            case "box":                                       Box = value?.ToString(); break;
            case "trim":                                      Trim = value?.ToString(); break;
            case "mounting":                                  Mounting = value?.ToString(); break;
            case "size":                                      Size = value?.ToString(); break;
            case "approvals":                                 Approvals = value?.ToString(); break;
            case "csfm":                                      CSFM = value?.ToString(); break;
            case "dyn_entityproperties":                      dyn_EntityProperties = value?.ToString(); break;
            case "dyn_customproperties":                      dyn_CustomProperties = value?.ToString(); break;
            case "dyn_deviceaddresslabels":                    dyn_DeviceAddressLabels = value?.ToString(); break;
            case "dyn_decibelstring":                         dyn_DecibelString = value?.ToString(); break;
            case "dyn_wattstring":                            dyn_WattString = value?.ToString(); break;
            case "dyn_candelastring":                         dyn_CandelaString = value?.ToString(); break;
            // The key is the unnormalized name, so "Foo Bar" and "foobar" become two separate
            // entries. A null value still creates or overwrites the entry, and GetColumnValue then
            // returns null for it. Replacing CustomColumns with null makes this branch throw
            // NullReferenceException.
            default:
                CustomColumns[columnName] = value;
                break;
        }
    }
}

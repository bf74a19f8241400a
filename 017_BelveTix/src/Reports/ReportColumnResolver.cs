/*
 * Turns one report query column name into a value for a single circuit device row, plus the
 * display alias for that name. ResolveColumnValue trims the name, drops any "==" comparison,
 * handles an "AS" alias, then splits an optional table prefix at the last dot and passes the rest
 * to a per-table resolver. If that resolver returns null, later steps try equipment label fields
 * for circuit prefixes and then address fields from the cache's address sequencer. All members are
 * static and keep no state, so each call depends only on its arguments and the cache it reads.
 */
using System;
using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

namespace BelveTix.Reports;

/// <summary>
/// Resolves report column values for <see cref="CircuitDeviceData"/> rows, including
/// device, entity, address, and dynamic equipment-label fields.
/// </summary>
public static class ReportColumnResolver
{
    /// <summary>
    /// Null means "no value" to the caller and also drives the fallbacks below, so a column whose
    /// property is itself null gets the same later lookups as an unknown column.
    /// </summary>
    public static object? ResolveColumnValue(
        CircuitDeviceData device,
        string queryColumnName,
        DeviceLabelData? labelData,
        string? circuitDeviceAddressLabel,
        ProjectCache cache)
    {
        if (string.IsNullOrEmpty(queryColumnName))
            return null;

        var raw = queryColumnName.Trim();

        // Any name that begins with two dots yields the constant 1, with no lookup.
        if (raw.StartsWith("..", StringComparison.OrdinalIgnoreCase))
            return 1;

        // Only the text before the first "==" is resolved, by calling this method again, so
        // "circuit.Sequence == 3" returns the value of "circuit.Sequence".
        if (raw.Contains("==", StringComparison.OrdinalIgnoreCase))
        {
            var idx = raw.IndexOf("==", StringComparison.OrdinalIgnoreCase);
            var left = raw[..idx].Trim();
            return ResolveColumnValue(device, left, labelData, circuitDeviceAddressLabel, cache);
        }

        var asKeyword = "AS ";
        var asIdx = raw.IndexOf(asKeyword, StringComparison.OrdinalIgnoreCase);
        // The keyword match ignores case and uses the first occurrence. The text before it is kept
        // as the expression and the text after it as the alias, and one of the two then replaces
        // raw for the rest of the lookup.
        if (asIdx >= 0)
        {
            var leftExpr = raw[..asIdx].Trim();
            var rightExpr = raw[(asIdx + 4)..].Trim();

            if (leftExpr.StartsWith("$", StringComparison.Ordinal) ||
                leftExpr.Contains("", StringComparison.Ordinal) ||
                leftExpr.Contains("", StringComparison.Ordinal))
            {
                raw = rightExpr;
            }
            else
            {
                raw = leftExpr;
            }
        }

        // The split uses the last dot, so "Circuit.Sequence" gives table "circuit" and column
        // "Sequence". "a.b.c" gives table "a.b", which matches no case, and a name with no dot
        // leaves table empty; both reach the default branch.
        var lastDot = raw.LastIndexOf('.');
        var table = string.Empty;
        var column = raw;
        if (lastDot >= 0)
        {
            table = raw[..lastDot].ToLower();
            column = raw[(lastDot + 1)..];
        }

        // Only the table is lowercased here; each resolver lowercases the column itself, so column
        // matching also ignores case.
        object? value = table switch
        {
            "circuit" or "circuits" => ResolveCircuitColumn(device, column),
            "device" => ResolveDeviceColumn(device, column, cache),
            "block" => ResolveBlockColumn(device, column, cache),
            "entity" => ResolveEntityColumn(device, column, cache),
            "equip" => ResolveEquipColumn(device, column, labelData, circuitDeviceAddressLabel),
            "category" => ResolveCategoryColumn(device, column, cache),
            "productline" => ResolveProductLineColumn(device, column, cache),
            _ => ResolveCircuitOrEquipColumn(device, column, labelData, circuitDeviceAddressLabel)
        };

        // A circuit prefix also reaches equipment label fields, so "circuit.Room" can return the
        // label's room once the circuit switch finds nothing.
        if (value == null && (table == "circuit" || table == "circuits"))
        {
            value = ResolveEquipColumn(device, column, labelData, circuitDeviceAddressLabel);
        }

        // This runs for every prefix whose value is still null. It needs a cache, and it yields
        // null when the address sequencer or the device's address entry is absent.
        if (value == null && cache != null)
        {
            var cCol = column.ToLower();
            if (cCol is "address" or "addressmax" or "subaddress" or "subaddressmax")
            {
                var da = cache.AddressSequencer?.GetDeviceAddress(device.CircuitDeviceId);
                value = cCol switch
                {
                    "address" => da?.Address,
                    "addressmax" => da?.AddressMax,
                    "subaddress" => da?.SubAddress,
                    "subaddressmax" => da?.SubAddressMax,
                    _ => null
                };
            }
        }

        return value;
    }

    /// <summary>
    /// Mirrors the parsing above to pick a display name. "x AS Alias" gives the alias text,
    /// "device.PartNo" gives "PartNo", and a bare name comes back trimmed. An "==" part is not
    /// removed here.
    /// </summary>
    public static string GetColumnAlias(string queryColumnName)
    {
        if (string.IsNullOrEmpty(queryColumnName))
            return string.Empty;

        var raw = queryColumnName.Trim();
        var asIdx = raw.IndexOf("AS ", StringComparison.OrdinalIgnoreCase);
        if (asIdx >= 0)
        {
            var rightExpr = raw[(asIdx + 4)..].Trim();
            return rightExpr;
        }

        var lastDot = raw.LastIndexOf('.');
        if (lastDot >= 0)
        {
            return raw[(lastDot + 1)..];
        }

        return raw;
    }

    /// <summary>
    /// Reads fields straight from the device row. Several keys map to the same property, and
    /// unknown keys return null. The two wirepath flags become 1 or 0 rather than booleans. For
    /// "deviceid", EffectiveDeviceId is used unless it equals Guid.Empty, in which case DeviceId is
    /// used.
    /// </summary>
    private static object? ResolveCircuitColumn(CircuitDeviceData device, string column)
    {
        return column.ToLower() switch
        {
            "circuitdeviceid" => device.CircuitDeviceId,
            "circuitid" => device.CircuitId,
            "drawingid" => device.DrawingId,
            "entityhandle" => device.EntityHandle,
            "deviceid" => device.EffectiveDeviceId != Guid.Empty ? device.EffectiveDeviceId : device.DeviceId,
            "sequence" => device.Sequence,
            "mastersequence" => device.MasterSequence,
            "branchno" => device.BranchNo,
            "isorigin" => device.IsOrigin,
            "iseol" => device.IsEol,
            "nominalvoltage" => device.NominalCircuitVoltage,
            "watts" => device.WattString,
            "candelas" => device.CandelaString,
            "decibels" => device.DecibelString,
            "manufacturer" => device.Manufacturer,
            "partno" => device.PartNo,
            "description" => device.Description,
            "excludereport" => device.ExcludeFromReport,
            "excluderiser" => device.ExcludeFromRiser,
            "locationstr" => device.LocationString,
            "buildingstr" => device.BuildingString,
            "floorstr" => device.FloorString,
            "isexisting" => device.IsExisting,
            "hasinterconnector" => device.HasWirepathFromPrevious ? 1 : 0,
            "hasslavetocurrent" => device.HasWirepathToNext ? 1 : 0,
            "wirelength" => device.LengthFromPrevious,
            "reqwatts" => device.RequiredWatts,
            "standbycurrent" => device.StandbyCurrent,
            "reqcurrent" => device.RequiredCurrent,
            "maxdevicewatts" => device.WattsAtDevice,
            "maxdevicemin0current" => device.StandbyCurrentAtDevice,
            "maxdevicereq0current" => device.RequiredCurrentAtDevice,
            "wireresistance" => device.ResistanceFromPrevious,
            "voltagedrop" => device.VoltageDropFromPrevious,
            "totalvoltagedrop" => device.TotalVoltageDrop,
            "startvoltage" => device.StartVoltage,
            "voltagedevice" => device.VoltageAtDevice,
            "forwardvoltagedevice" => device.ForwardVoltageAtDevice,
            "reversevoltagedevice" => device.ReverseVoltageAtDevice,
            "device%v" => device.VoltageDropFromPrevious,
            "device%c" => ComputeCircuitRequiredFraction(device),
            "circuit%w" => ComputeCircuitRequiredFraction(device),
            "device%w" => ComputeDeviceRequiredFraction(device),
            "wireloss" => device.DecibelLoss,
            "circuit%c" => ComputeDeviceVoltageFraction(device),
            "circuit%v" => ComputeCircuitVoltageFraction(device),
            "addressquantity" or "addressqty" or "addresscount" or "addresses" => device.AddressQuantity,
            "devicewatts" or "wattsatdevice" => device.WattsAtDevice,
            "devicecurrent" or "currentatdevice" => device.RequiredCurrentAtDevice,
            "category" => device.CategoryDescription,
            "productline" => device.ProductLineDescription,
            "blockname" => device.BlockName,
            _ => null
        };
    }

    /// <summary>
    /// Looks up two device tables for the same device: an effective (override) table and an
    /// identity (master) table. Most fields come from the master. Address quantity and report
    /// exclusion take the override when it exists. When no master table is found the result is
    /// null, even if an override exists.
    /// </summary>
    private static object? ResolveDeviceColumn(CircuitDeviceData device, string column, ProjectCache? cache)
    {
        if (cache == null)
            return null;

        var overrideDeviceTable = cache.ResolveEffectiveDeviceTable(
            device.DeviceTypeId,
            cache.Devices.Get(device.DeviceId)?.Entity);

        var masterDeviceTable = cache.ResolveIdentityDeviceTable(
            device.DeviceTypeId,
            cache.Devices.Get(device.DeviceId)?.Entity);
        if (masterDeviceTable == null)
            return null;

        return column.ToLower() switch
        {
            "partno" => masterDeviceTable.PartNo,
            "description" => masterDeviceTable.Description,
            "manufacturer" or "manufacturername" => masterDeviceTable.ManufacturerGuid is { } mId ? cache.Manufacturers.Get(mId)?.Entity?.ManufacturerName : null,
            "category" => masterDeviceTable.CategoryGuid is { } cId ? cache.Categories.Get(cId)?.Entity?.CategoryName : null,
            "productline" => masterDeviceTable.ProductLineGuid is { } pId ? cache.ProductLines.Get(pId)?.Entity?.ProductLineName : null,
            "addressquantity" => (overrideDeviceTable ?? masterDeviceTable).AddressQuantity,
            "excludereport" => (overrideDeviceTable ?? masterDeviceTable).ExcludeFromReport,
            "listprice" => masterDeviceTable.ListPrice,
            "minvoltage" => masterDeviceTable.MinimumVoltage,
            "calcvoltage" => masterDeviceTable.RequiredVoltage,
            "model" => masterDeviceTable.Model,
            "size" => masterDeviceTable.Size,
            "mounting" => masterDeviceTable.Mounting,
            "trim" => masterDeviceTable.Trim,
            "box" => masterDeviceTable.Box,
            "approvals" => masterDeviceTable.Approvals,
            "csfm" => masterDeviceTable.CSFM,
            "ul" => masterDeviceTable.UL,
            "ulc" => masterDeviceTable.ULC,
            "fm" => masterDeviceTable.FM,
            "nycmea" => masterDeviceTable.NYCMEA,
            "nycbsa" => masterDeviceTable.NYCBSA,
            _ => null
        };
    }

    /// <summary>
    /// The entity row is keyed by drawing id and entity handle; a null handle is looked up as an
    /// empty string.
    /// </summary>
    private static object? ResolveEntityColumn(CircuitDeviceData device, string column, ProjectCache? cache)
    {
        if (cache == null)
            return null;
        var entityRow = cache.Entities.Get((device.DrawingId, device.EntityHandle ?? string.Empty))?.Entity;
        if (entityRow == null)
            return null;

        return column.ToLower() switch
        {
            "drawingid" => entityRow.DrawingId,
            "entityhandle" => entityRow.EntityHandle,
            "deviceid" => entityRow.DeviceId,
            "isexisting" => entityRow.IsExisting,
            "ismissing" => entityRow.IsMissing,
            _ => null
        };
    }

    /// <summary>
    /// Tries three sources in order: fields on the device row, then the address label passed in,
    /// then the dynamic label data. A null device field falls through to the later tiers. For
    /// example, a null LocationString with "loc" ends as null, because the label switch has no
    /// "loc" key.
    /// </summary>
    private static object? ResolveEquipColumn(
        CircuitDeviceData device,
        string column,
        DeviceLabelData? labelData,
        string? circuitDeviceAddressLabel)
    {
        var colLower = column.ToLower();
        var staticValue = colLower switch
        {
            "isexisting" => device.IsExisting,
            "locationstr" or "loc" => device.LocationString,
            "buildingstr" or "building" => device.BuildingString,
            "floorstr" or "floorname" => device.FloorString,
            _ => (object?)null
        };

        if (staticValue != null)
            return staticValue;

        // These keys return the caller's address label, even when it is null and even when no
        // label data exists.
        if (colLower is "dev" or "circuitdeviceaddress" or "devaddress" or "deviceaddress")
            return circuitDeviceAddressLabel;

        return labelData == null
            ? null
            : colLower switch
            {
                "label" or "devicelabel" => labelData.DynDeviceLabel,
                "customproperties" or "customprops" => labelData.DynCustomProperties,
                "entityproperties" or "entityprops" => labelData.DynEntityProperties,
                "watts" or "wattstr" => labelData.DynWattString,
                "candelas" or "candelastr" => labelData.DynCandelaString,
                "decibels" or "decibelstr" => labelData.DynDecibelString,
                "room" or "roomname" => labelData.DynRoom,
                "floor" or "floorlabel" => labelData.DynFloor,
                "bldg" or "location" => labelData.DynLocation,
                "section" or "mapnumber" => labelData.DynMapNumber,
                _ => null
            };
    }

    /// <summary>
    /// Used when the name has no known table prefix. Circuit fields win over equipment fields, so a
    /// bare "watts" returns the device's WattString and returns the label's watt string only when
    /// WattString is null.
    /// </summary>
    private static object? ResolveCircuitOrEquipColumn(
        CircuitDeviceData device,
        string column,
        DeviceLabelData? labelData,
        string? circuitDeviceAddressLabel)
    {
        var colLower = column.ToLower();
        var circuitValue = ResolveCircuitColumn(device, colLower);
        if (circuitValue != null)
            return circuitValue;

        return ResolveEquipColumn(device, colLower, labelData, circuitDeviceAddressLabel);
    }

    /// <summary>
    /// Uses the same master device table as the device resolver. "categoryid" returns the raw id,
    /// and "category" resolves it to a name through the cache.
    /// </summary>
    private static object? ResolveCategoryColumn(CircuitDeviceData device, string column, ProjectCache? cache)
    {
        if (cache == null)
            return null;

        var masterDeviceTable = cache.ResolveIdentityDeviceTable(
            device.DeviceTypeId,
            cache.Devices.Get(device.DeviceId)?.Entity);
        if (masterDeviceTable == null)
            return null;

        return column.ToLower() switch
        {
            "category" => masterDeviceTable.CategoryGuid is { } cId ? cache.Categories.Get(cId)?.Entity?.CategoryName : null,
            "categoryid" => masterDeviceTable.CategoryGuid,
            _ => null
        };
    }

    /// <summary>
    /// Uses the same master table lookup as the category resolver, for the product line id and its
    /// name.
    /// </summary>
    private static object? ResolveProductLineColumn(CircuitDeviceData device, string column, ProjectCache? cache)
    {
        if (cache == null)
            return null;

        var masterDeviceTable = cache.ResolveIdentityDeviceTable(
            device.DeviceTypeId,
            cache.Devices.Get(device.DeviceId)?.Entity);
        if (masterDeviceTable == null)
            return null;

        return column.ToLower() switch
        {
            "productline" => masterDeviceTable.ProductLineGuid is { } pId ? cache.ProductLines.Get(pId)?.Entity?.ProductLineName : null,
            "productlineid" => masterDeviceTable.ProductLineGuid,
            _ => null
        };
    }

    /// <summary>
    /// Returns null for both keys when the master table has no block id. A block id whose
    /// definition is missing gives an empty name rather than null, which stops the address fallback
    /// for "block.BlockName".
    /// </summary>
    private static object? ResolveBlockColumn(CircuitDeviceData device, string column, ProjectCache? cache)
    {
        if (cache == null)
            return null;

        var masterDeviceTable = cache.ResolveIdentityDeviceTable(
            device.DeviceTypeId,
            cache.Devices.Get(device.DeviceId)?.Entity);
        if (masterDeviceTable == null || !masterDeviceTable.BlockId.HasValue)
            return null;

        return column.ToLower() switch
        {
            "blockid" => masterDeviceTable.BlockId,
            "blockname" => cache.BlockDefinitions.Get(masterDeviceTable.BlockId.Value)?.Entity?.BlockName ?? string.Empty,
            _ => null
        };
    }

    /// <summary>
    /// Divides required watts by start voltage and returns 0 when start voltage is zero. For
    /// example, 24 W at 24 V gives 1.
    /// </summary>
    private static decimal ComputeDeviceRequiredFraction(CircuitDeviceData device)
    {
        if (device.StartVoltage == 0)
            return 0m;
        return device.RequiredWatts / device.StartVoltage;
    }

    /// <summary>
    /// Divides total voltage drop by start voltage and returns 0 when start voltage is zero. For
    /// example, a 2.4 V drop from 24 V gives 0.1.
    /// </summary>
    private static decimal ComputeCircuitRequiredFraction(CircuitDeviceData device)
    {
        if (device.StartVoltage == 0)
            return 0m;
        return device.TotalVoltageDrop / device.StartVoltage;
    }

    /// <summary>
    /// Compares the voltage at the device with that voltage plus the drop from the previous device,
    /// and returns 20·log10 of the ratio. For example, 21.6 V with a 2.4 V drop gives 21.6 / 24 =
    /// 0.9, about −0.92. A zero denominator or a non-positive ratio returns 0, since the logarithm
    /// needs a positive input.
    /// </summary>
    private static double ComputeDeviceVoltageFraction(CircuitDeviceData device)
    {
        var denom = device.VoltageAtDevice + device.VoltageDropFromPrevious;
        if (denom == 0)
            return 0d;
        var ratio = (double)((double)device.VoltageAtDevice / (double)denom);
        if (ratio <= 0)
            return 0d;
        return 20d * Math.Log10(ratio);
    }

    /// <summary>
    /// Same decibel form, measured against the circuit's start voltage. For example, 12 V at the
    /// device from a 24 V start gives 20·log10(0.5), about −6.02. A zero start voltage or a
    /// non-positive ratio returns 0.
    /// </summary>
    private static double ComputeCircuitVoltageFraction(CircuitDeviceData device)
    {
        if (device.StartVoltage == 0)
            return 0d;
        var ratio = (double)((double)device.VoltageAtDevice / (double)device.StartVoltage);
        if (ratio <= 0)
            return 0d;
        return 20d * Math.Log10(ratio);
    }
}

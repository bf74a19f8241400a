/*
 * Holds one row of circuit device data for Entity Framework Core. Each settable property maps to a
 * column and is filled when EF Core materializes a row. The four read-only properties marked
 * NotMapped compute their values on demand instead. Those four (DynStandbyCurrent,
 * DynRequiredCurrent, DynRequiredWatts and DynLengthFromPrevious) pass the row's CircuitDeviceId
 * to CacheHelper on every read. Their values therefore come from the helper at the moment of
 * access, never from anything loaded with the row. The class keeps no state of its own beyond its
 * properties, and the only ordering rule is that CircuitDeviceId must be set before any computed
 * getter is read.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

/// <summary>
/// EF Core neither reads nor writes the NotMapped getters and cannot translate them into SQL, so a
/// database query cannot filter or sort on the four cache-backed values; load the rows first and
/// use those values in memory. Each access calls CacheHelper again, so reading the same property
/// twice can give different results if the helper's data changes in between. EntityHandle is
/// non-nullable but initialised with null!, which only silences the compiler, so a new instance
/// holds null there until it is assigned or materialized. Nullable columns such as DeviceTypeId,
/// PrevLength or DynWattString may arrive as null, while Sequence, MasterSequence,
/// DynHasWirepathFromPrevious and DynHasWirepathToNext cannot be null.
/// </summary>
public class VwCircuitDeviceDataT3
{
    /// <summary>
    /// DrawingId
    /// </summary>
    public Guid DrawingId { get; set; }

    /// <summary>
    /// EntityHandle
    /// </summary>
    public string EntityHandle { get; set; } = null!;

    /// <summary>
    /// CircuitDeviceId
    /// </summary>
    public Guid CircuitDeviceId { get; set; }

    /// <summary>
    /// DeviceTypeId
    /// </summary>
    public Guid? DeviceTypeId { get; set; }

    /// <summary>
    /// Sequence
    /// </summary>
    public int Sequence { get; set; }

    /// <summary>
    /// IsOrigin
    /// </summary>
    public bool IsOrigin { get; set; }

    /// <summary>
    /// IsEol
    /// </summary>
    public bool IsEol { get; set; }

    /// <summary>
    /// CircuitId
    /// </summary>
    public Guid CircuitId { get; set; }

    /// <summary>
    /// LimitId
    /// </summary>
    public Guid? LimitId { get; set; }

    /// <summary>
    /// TypeId
    /// </summary>
    public Guid? TypeId { get; set; }

    /// <summary>
    /// DeviceId
    /// </summary>
    public Guid DeviceId { get; set; }

    /// <summary>
    /// MasterSequence
    /// </summary>
    public int MasterSequence { get; set; }

    /// <summary>
    /// OverrideLength
    /// </summary>
    public bool? OverrideLength { get; set; }

    /// <summary>
    /// PrevLength
    /// </summary>
    public decimal? PrevLength { get; set; }

    /// <summary>
    /// OverideAddress
    /// </summary>
    public bool? OverideAddress { get; set; }

    /// <summary>
    /// Address
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// BranchNo
    /// </summary>
    public int? BranchNo { get; set; }

    /// <summary>
    /// BranchCircuitDeviceId
    /// </summary>
    public Guid? BranchCircuitDeviceId { get; set; }

    /// <summary>
    /// DynNominalCircuitVoltage
    /// </summary>
    public decimal? DynNominalCircuitVoltage { get; set; }

    /// <summary>
    /// DynWattString
    /// </summary>
    public string? DynWattString { get; set; }

    /// <summary>
    /// DynCandelaString
    /// </summary>
    public string? DynCandelaString { get; set; }

    /// <summary>
    /// DynDecibelString
    /// </summary>
    public string? DynDecibelString { get; set; }

    /// <summary>
    /// DynManufacturer
    /// </summary>
    public string? DynManufacturer { get; set; }

    /// <summary>
    /// DynPartNo
    /// </summary>
    public string? DynPartNo { get; set; }

    /// <summary>
    /// DynDescription
    /// </summary>
    public string? DynDescription { get; set; }

    /// <summary>
    /// DynAddressQty
    /// </summary>
    public int? DynAddressQty { get; set; }

    /// <summary>
    /// DynExcludeFromReport
    /// </summary>
    public bool? DynExcludeFromReport { get; set; }

    /// <summary>
    /// DynExcludeFromRiser
    /// </summary>
    public bool? DynExcludeFromRiser { get; set; }

    /// <summary>
    /// DynLocationString
    /// </summary>
    public string? DynLocationString { get; set; }

    /// <summary>
    /// DynBuildingString
    /// </summary>
    public string? DynBuildingString { get; set; }

    /// <summary>
    /// DynFloorString
    /// </summary>
    public string? DynFloorString { get; set; }

    /// <summary>
    /// DynIsExisting
    /// </summary>
    public bool? DynIsExisting { get; set; }

    /// <summary>
    /// DynApplySubAddressing
    /// </summary>
    public bool? DynApplySubAddressing { get; set; }

    /// <summary>
    /// DynStandbyCurrent - dynamic cache call
    /// </summary>
    [NotMapped]
    public decimal? DynStandbyCurrent => CacheHelper.GetStandbyCurrent(CircuitDeviceId);

    /// <summary>
    /// DynRequiredCurrent - dynamic cache call
    /// </summary>
    [NotMapped]
    public decimal? DynRequiredCurrent => CacheHelper.GetRequiredCurrent(CircuitDeviceId);

    /// <summary>
    /// DynRequiredWatts - dynamic cache call
    /// </summary>
    [NotMapped]
    public decimal? DynRequiredWatts => CacheHelper.GetRequiredWatts(CircuitDeviceId);

    /// <summary>
    /// DynHasWirepathFromPrevious
    /// </summary>
    public int DynHasWirepathFromPrevious { get; set; }

    /// <summary>
    /// DynHasWirepathToNext
    /// </summary>
    public int DynHasWirepathToNext { get; set; }

    /// <summary>
    /// DynWattsAtDevice
    /// </summary>
    public decimal? DynWattsAtDevice { get; set; }

    /// <summary>
    /// DynStandbyCurrentAtDevice
    /// </summary>
    public decimal? DynStandbyCurrentAtDevice { get; set; }

    /// <summary>
    /// DynRequiredCurrentAtDevice
    /// </summary>
    public decimal? DynRequiredCurrentAtDevice { get; set; }

    /// <summary>
    /// DynLengthFromPrevious - dynamic cache call
    /// </summary>
    [NotMapped]
    public decimal? DynLengthFromPrevious => CacheHelper.GetLengthFromPrevious(CircuitDeviceId);

    /// <summary>
    /// DynResistanceFromPrevious
    /// </summary>
    public decimal? DynResistanceFromPrevious { get; set; }

    /// <summary>
    /// DynVoltageDropFromPrevious
    /// </summary>
    public decimal? DynVoltageDropFromPrevious { get; set; }

    /// <summary>
    /// DynTotalVoltageDrop
    /// </summary>
    public decimal? DynTotalVoltageDrop { get; set; }
}

/*
 * Holds circuit-device data as settable properties with no logic: drawing, entity handle, circuit
 * and device identifiers, ordering and branch fields, then Dyn-prefixed electrical and descriptive
 * values. It has the same members as GetCircuitDeviceDataExtResult up to DynResistanceFromPrevious
 * but lacks that type's four voltage properties, and since neither derives from the other, an
 * instance of one cannot be used where the other is expected.
 */
using System;

namespace jalnenex.workingdb;

public class GetCircuitDeviceDataResult
{
    public Guid DrawingId { get; set; }

    /// <summary>
    /// Starts as null through the null-forgiving operator even though the type is non-nullable.
    /// </summary>
    public string EntityHandle { get; set; } = null!;

    public Guid CircuitDeviceId { get; set; }

    public Guid? DeviceTypeId { get; set; }

    public int Sequence { get; set; }

    public bool IsOrigin { get; set; }

    public bool IsEol { get; set; }

    public Guid CircuitId { get; set; }

    public Guid? LimitId { get; set; }

    public Guid? TypeId { get; set; }

    public Guid DeviceId { get; set; }

    public int MasterSequence { get; set; }

    public bool? OverrideLength { get; set; }

    public decimal? PrevLength { get; set; }

    public bool? OverideAddress { get; set; }

    public string? Address { get; set; }

    public int? BranchNo { get; set; }

    public Guid? BranchCircuitDeviceId { get; set; }

    public decimal? DynNominalCircuitVoltage { get; set; }

    public string? DynWattString { get; set; }

    public string? DynCandelaString { get; set; }

    public string? DynDecibelString { get; set; }

    public string? DynManufacturer { get; set; }

    public string? DynPartNo { get; set; }

    public string? DynDescription { get; set; }

    public bool? DynExcludeFromReport { get; set; }

    public bool? DynExcludeFromRiser { get; set; }

    public string? DynLocationString { get; set; }

    public string? DynBuildingString { get; set; }

    public string? DynFloorString { get; set; }

    public bool? DynIsExisting { get; set; }

    /// <summary>
    /// Non-nullable int, so it reads 0 when never set; the same holds for DynHasWirepathToNext.
    /// </summary>
    public int DynHasWirepathFromPrevious { get; set; }

    public int DynHasWirepathToNext { get; set; }

    public decimal? DynLengthFromPrevious { get; set; }

    public decimal? DynRequiredWatts { get; set; }

    public decimal? DynStandbyCurrent { get; set; }

    public decimal? DynRequiredCurrent { get; set; }

    public decimal? DynWattsAtDevice { get; set; }

    public decimal? DynStandbyCurrentAtDevice { get; set; }

    public decimal? DynRequiredCurrentAtDevice { get; set; }

    public decimal? DynResistanceFromPrevious { get; set; }
}

/*
 * Carries circuit-device data as a flat set of settable properties with no behaviour of its own.
 * It pairs a drawing id and entity handle with circuit, device and sequence identifiers, then
 * lists Dyn-prefixed electrical values and descriptive strings. Its members repeat those of
 * GetCircuitDeviceDataResult in the same order and add four voltage properties at the end. The two
 * types share no base class, so a property changed in one must be mirrored by hand in the other.
 */
using System;

namespace jalnenex.workingdb;

public class GetCircuitDeviceDataExtResult
{
    public Guid DrawingId { get; set; }

    /// <summary>
    /// Declared non-nullable but set with the null-forgiving operator, so a new instance holds null
    /// here until something assigns it.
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
    /// A plain int, unlike the nullable Dyn values around it, so an instance where this is never
    /// set reads 0.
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

    public decimal? DynVoltageDropFromPrevious { get; set; }

    public decimal? DynTotalVoltageDrop { get; set; }

    public decimal? DynStartVoltage { get; set; }

    public decimal? DynVoltageAtDevice { get; set; }
}

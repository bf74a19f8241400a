/*
 * Second row shape over circuit-device data with the same keys and most of the same Dyn columns as
 * VwCircuitDeviceData. It has no address label, no in-memory flags and no navigation property, but
 * adds a stored DynVoltageDropFromPrevious column. As there, the NotMapped Dyn values are computed
 * on each read from CacheHelper using CircuitDeviceId.
 */
namespace jalnenex.workingdb
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    public class VwCircuitDeviceDataT2
    {
        public System.Guid DrawingId { get; set; }
        public string EntityHandle { get; set; }
        /// <summary>
        /// Besides being a column, this key drives every computed Dyn property below. Setting it to
        /// another device changes what those properties return without reloading anything.
        /// </summary>
        public System.Guid CircuitDeviceId { get; set; }
        public Nullable<System.Guid> DeviceTypeId { get; set; }
        public int Sequence { get; set; }
        public bool IsOrigin { get; set; }
        public bool IsEol { get; set; }
        public System.Guid CircuitId { get; set; }
        public Nullable<System.Guid> LimitId { get; set; }
        public Nullable<System.Guid> TypeId { get; set; }
        public System.Guid DeviceId { get; set; }
        public int MasterSequence { get; set; }
        public Nullable<bool> OverrideLength { get; set; }
        public Nullable<decimal> PrevLength { get; set; }
        public Nullable<bool> OverideAddress { get; set; }
        public string Address { get; set; }
        public Nullable<int> BranchNo { get; set; }
        public Nullable<System.Guid> BranchCircuitDeviceId { get; set; }
        public Nullable<decimal> DynNominalCircuitVoltage { get; set; }
        public string DynWattString { get; set; }
        public string DynCandelaString { get; set; }
        public string DynDecibelString { get; set; }
        public string DynManufacturer { get; set; }
        public string DynPartNo { get; set; }
        public string DynDescription { get; set; }
        /// <summary>
        /// Nullable columns such as this one let a null stand for a value the row does not provide,
        /// kept distinct from zero or false.
        /// </summary>
        public Nullable<int> DynAddressQty { get; set; }
        public Nullable<bool> DynExcludeFromReport { get; set; }
        public Nullable<bool> DynExcludeFromRiser { get; set; }
        public string DynLocationString { get; set; }
        public string DynBuildingString { get; set; }
        public string DynFloorString { get; set; }
        public Nullable<bool> DynIsExisting { get; set; }
        public Nullable<bool> DynApplySubAddressing { get; set; }
        public int DynHasWirepathFromPrevious { get; set; }
        public int DynHasWirepathToNext { get; set; }
        public Nullable<decimal> DynWattsAtDevice { get; set; }
        /// <summary>
        /// NotMapped, so this value is never read from or written to a column, unlike the stored
        /// DynStandbyCurrentAtDevice just below it, which loads like any other column.
        /// </summary>
        [NotMapped]
        public Nullable<decimal> DynStandbyCurrent => CacheHelper.GetStandbyCurrent(CircuitDeviceId);
        public Nullable<decimal> DynStandbyCurrentAtDevice { get; set; }
        [NotMapped]
        public Nullable<decimal> DynRequiredCurrent => CacheHelper.GetRequiredCurrent(CircuitDeviceId);
        public Nullable<decimal> DynRequiredCurrentAtDevice { get; set; }
        [NotMapped]
        public Nullable<decimal> DynRequiredWatts => CacheHelper.GetRequiredWatts(CircuitDeviceId);
        [NotMapped]
        public Nullable<decimal> DynLengthFromPrevious => CacheHelper.GetLengthFromPrevious(CircuitDeviceId);
        public Nullable<decimal> DynResistanceFromPrevious { get; set; }
        public Nullable<decimal> DynVoltageDropFromPrevious { get; set; }
    }
}

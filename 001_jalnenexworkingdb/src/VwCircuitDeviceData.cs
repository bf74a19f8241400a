/*
 * Row shape for circuit-device data, one object per circuit device keyed by CircuitDeviceId, with
 * most values held as plain settable columns. Several Dyn values are not stored at all. They are
 * computed on every read by asking CacheHelper with this row's CircuitDeviceId, so they reflect
 * the cache at the moment of reading rather than what was loaded.
 */
namespace jalnenex.workingdb
{
	using System;
	using System.ComponentModel.DataAnnotations.Schema;
	
	public class VwCircuitDeviceData
	{
		public System.Guid CircuitDeviceId { get; set; }
		public System.Guid DrawingId { get; set; }
		public string EntityHandle { get; set; }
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
		/// Excluded from column mapping. Each read makes a fresh CacheHelper lookup, so the label
		/// can change between two reads of the same object, and nothing is written back when the
		/// object is saved.
		/// </summary>
		[NotMapped]
		public string DynDeviceAddressLabel => CacheHelper.GetDeviceAddressLabel(CircuitDeviceId);
		public Nullable<bool> DynExcludeFromReport { get; set; }
		public Nullable<bool> DynExcludeFromRiser { get; set; }
		public Nullable<int> DynAddressQty { get; set; }
		public string DynLocationString { get; set; }
		public string DynBuildingString { get; set; }
		public string DynFloorString { get; set; }
		public Nullable<bool> DynIsExisting { get; set; }
		public Nullable<bool> DynApplySubAddressing { get; set; }
		public int DynHasWirepathFromPrevious { get; set; }
		public int DynHasWirepathToNext { get; set; }
		public Nullable<decimal> DynWattsAtDevice { get; set; }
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
		/// <summary>
		/// Settable yet NotMapped, so IsHidden and AddressType live only on the in-memory object
		/// and start again at null and false on any newly loaded instance.
		/// </summary>
		[NotMapped]
		public Nullable<bool> IsHidden { get; set; }
		[NotMapped]
		public bool AddressType { get; set; }
		/// <summary>
		/// Virtual navigation property to the related CircuitDevice, so a derived proxy class can
		/// override its getter and setter.
		/// </summary>
		public virtual CircuitDevice CircuitDevice { get; set; }
	}
}

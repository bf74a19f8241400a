/*
 * Holds one row of device data as a MessagePack-serializable object, with every property tagged by
 * a fixed integer key so the data round-trips by position rather than by property name. The
 * TableName attribute ties the class to the name "DeviceTable". The class has no methods or
 * validation. A few properties get initial values when an instance is constructed; the rest start
 * out null.
 */
using MessagePack;
using System;
using jalnenex.MessagePack.Attributes;

namespace jalnenex.MessagePack.Models
{
    /// <summary>
    /// DeviceTable table model for MessagePack serialization
    /// </summary>
    [MessagePackObject]
    [TableName("DeviceTable")]
    public class DeviceTable
    {
        /// <summary>
        /// Keys run without gaps from 0 to 88. With integer keys, MessagePack writes the object as
        /// an array, so each key is an array index. Renumbering, reusing or removing a key breaks
        /// reading data written under the old layout. Add new properties only at the next unused
        /// number.
        /// </summary>
        [Key(0)]
        public Guid DeviceId { get; set; }

        [Key(1)]
        public Guid? BlockId { get; set; }

        [Key(2)]
        public string PartNo { get; set; }

        [Key(3)]
        public int? ReportSequence { get; set; }

        [Key(4)]
        public string DefaultLayer { get; set; }

        [Key(5)]
        public int? DefaultColor { get; set; }

        [Key(6)]
        public decimal? DefaultScale { get; set; }

        /// <summary>
        /// ExcludeFromReport and ExcludeFromRiser start as false rather than null on new instances.
        /// The type stays nullable, so null can still be assigned or stored.
        /// </summary>
        [Key(7)]
        public bool? ExcludeFromReport { get; set; } = false;

        [Key(8)]
        public bool? ExcludeFromRiser { get; set; } = false;

        [Key(9)]
        public Guid? PtpBlockId { get; set; }

        [Key(10)]
        public string Description { get; set; }

        [Key(11)]
        public int? ManufacturerId { get; set; }

        [Key(12)]
        public int? CategoryId { get; set; }

        [Key(13)]
        public int? SubCategory1Id { get; set; }

        [Key(14)]
        public int? SubCategory2Id { get; set; }

        [Key(15)]
        public int? SubCategory3Id { get; set; }

        [Key(16)]
        public int? ProductLineId { get; set; }

        [Key(17)]
        public Guid? RiserBlockId { get; set; }

        [Key(18)]
        public string Model { get; set; }

        [Key(19)]
        public string Approvals { get; set; }

        [Key(20)]
        public string ULC { get; set; }

        [Key(21)]
        public string UL { get; set; }

        [Key(22)]
        public string FM { get; set; }

        [Key(23)]
        public string CSFM { get; set; }

        [Key(24)]
        public string NYCBSA { get; set; }

        [Key(25)]
        public string NYCMEA { get; set; }

        [Key(26)]
        public string Chicago { get; set; }

        [Key(27)]
        public int? VoltageTypeId { get; set; }

        /// <summary>
        /// PartTypeId starts as 0 rather than null, unlike the other integer ids here, which start
        /// as null.
        /// </summary>
        [Key(28)]
        public int? PartTypeId { get; set; } = 0;

        /// <summary>
        /// IsPassThrough starts as true. It is the only nullable bool in the class with a true
        /// default. ExcludeFromReport, ExcludeFromRiser and pnl_AllowCrossTypePassthrough start as
        /// false, and the rest start as null.
        /// </summary>
        [Key(29)]
        public bool? IsPassThrough { get; set; } = true;

        [Key(30)]
        public bool? IncludeInBatteryCalc { get; set; }

        [Key(31)]
        public bool? IncludeInOriginLoadingReport { get; set; }

        /// <summary>
        /// The Guid properties at keys 32 to 37 sit alongside the integer ids at keys 11 to 16.
        /// They are separate keys, and nothing in this class keeps a Guid and its matching id in
        /// step.
        /// </summary>
        [Key(32)]
        public Guid? ManufacturerGuid { get; set; }

        [Key(33)]
        public Guid? CategoryGuid { get; set; }

        [Key(34)]
        public Guid? SubCategory1Guid { get; set; }

        [Key(35)]
        public Guid? SubCategory2Guid { get; set; }

        [Key(36)]
        public Guid? SubCategory3Guid { get; set; }

        [Key(37)]
        public Guid? ProductLineGuid { get; set; }

        [Key(38)]
        public bool? IsCeilingMount { get; set; }

        [Key(39)]
        public int? BlockOrientation { get; set; }

        [Key(40)]
        public string Size { get; set; }

        [Key(41)]
        public string Mounting { get; set; }

        [Key(42)]
        public string Trim { get; set; }

        [Key(43)]
        public int? DefaultColumn { get; set; }

        [Key(44)]
        public decimal? ListPrice { get; set; }

        [Key(45)]
        public decimal? HoleQty { get; set; }

        [Key(46)]
        public string CreatedByUser { get; set; }

        [Key(47)]
        public string EditiedByUser { get; set; }

        [Key(48)]
        public DateTime? LastEditDateTime { get; set; }

        [Key(49)]
        public DateTime? CreatedDateTime { get; set; }

        [Key(50)]
        public string Notes { get; set; }

        [Key(51)]
        public decimal? BatteryCalcCurrentAlarm { get; set; }

        [Key(52)]
        public decimal? AssemblyTotalAvailableCurrent { get; set; }

        [Key(53)]
        public decimal? AssemblyTotalAvailableWatts { get; set; }

        [Key(54)]
        public string AssemblyBatterySizeList { get; set; }

        [Key(55)]
        public bool? GenerateBatteryCalculation { get; set; }

        [Key(56)]
        public decimal? BatteryCalcCurrentStdby { get; set; }

        [Key(57)]
        public long? SystemCompatibilityId { get; set; }

        [Key(58)]
        public string Box { get; set; }

        /// <summary>
        /// DefaultColorIndex starts as 256, while DefaultColor at key 5 starts as null. The two are
        /// independent keys, so setting one does not change the other.
        /// </summary>
        [Key(59)]
        public int? DefaultColorIndex { get; set; } = 256;

        [Key(60)]
        public decimal? AdditionalCurrentAlarm { get; set; }

        [Key(61)]
        public decimal? AdditionalCurrentStandby { get; set; }

        [Key(62)]
        public decimal? AdditionalWatts { get; set; }

        [Key(63)]
        public bool? ResetCircuitVoltage { get; set; }

        [Key(64)]
        public decimal? MinimumVoltage { get; set; }

        [Key(65)]
        public decimal? RequiredVoltage { get; set; }

        [Key(66)]
        public string PDFFilePath { get; set; }

        [Key(67)]
        public string DetailDWGFilePath { get; set; }

        [Key(68)]
        public int? AssemblyBatteryQuantity { get; set; }

        [Key(69)]
        public string AssemblyBatteryBoxCapacity { get; set; }

        [Key(70)]
        public bool? ExcludeFromLegend { get; set; }

        /// <summary>
        /// AddressQuantity starts as 1 on new instances rather than null.
        /// </summary>
        [Key(71)]
        public int? AddressQuantity { get; set; } = 1;

        /// <summary>
        /// The pnl_ properties occupy keys 72 to 85. The Sub1 to Sub4 variants of the function and
        /// point type ids are four independent fields, not a collection, so each one has its own
        /// key.
        /// </summary>
        [Key(72)]
        public int? pnl_FunctionTypeId { get; set; }

        [Key(73)]
        public int? pnl_PointTypeId { get; set; }

        [Key(74)]
        public int? pnl_FunctionTypeIdSub1 { get; set; }

        [Key(75)]
        public int? pnl_FunctionTypeIdSub2 { get; set; }

        [Key(76)]
        public int? pnl_FunctionTypeIdSub3 { get; set; }

        [Key(77)]
        public int? pnl_FunctionTypeIdSub4 { get; set; }

        [Key(78)]
        public int? pnl_PointTypeIdSub1 { get; set; }

        [Key(79)]
        public int? pnl_PointTypeIdSub2 { get; set; }

        [Key(80)]
        public int? pnl_PointTypeIdSub3 { get; set; }

        [Key(81)]
        public int? pnl_PointTypeIdSub4 { get; set; }

        [Key(82)]
        public bool? pnl_UseSubAddress { get; set; }

        [Key(83)]
        public int? pnl_SubAddressStart { get; set; }

        [Key(84)]
        public string pnl_Model { get; set; }

        [Key(85)]
        public bool? pnl_AllowCrossTypePassthrough { get; set; } = false;

        [Key(86)]
        public int? RequiredConnectionQty { get; set; }

        [Key(87)]
        public int? UnitLoads { get; set; }

        /// <summary>
        /// ChannelRole holds the highest key, 88. A property added after it takes key 89.
        /// </summary>
        [Key(88)]
        public string ChannelRole { get; set; }

    }
}

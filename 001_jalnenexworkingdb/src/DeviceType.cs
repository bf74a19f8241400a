/*
 * Defines the stored settings of one device type: its required quantity, standby and alarm
 * currents, label format, audible and visual ratings, circuit placement, voltage data and links to
 * related records. The constructor gives new instances starting values. The two unmapped Dyn
 * properties are not stored; each read asks CacheHelper, keyed by this instance's own ids.
 * DeviceTypeCurrentSyncHelper reads DeviceId and UseDeviceBatteryCurrentValues to overwrite the
 * two required currents from the matching DeviceTable row.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using Serilog;

namespace jalnenex.workingdb
{
    public class DeviceType
    {
        /// <summary>
        /// A new instance starts with a quantity of 1, zero currents, a visible label in the
        /// "&lt;LABEL.SECOND&gt;" format and zero for the nullable ratings rather than null.
        /// Properties set after construction replace these values.
        /// </summary>
        public DeviceType()
        {
            // Starting with an empty list lets callers add circuit devices without a null check.
            CircuitDevices = new List<CircuitDevice>();
            ReqdQuantity = 1;
            ReqdStandbyCurrent = 0M;
            ReqdAlarmCurrent = 0M;
            ShowLabel = true;
            LabelFormat = "<LABEL.SECOND>";
            ReqWatts = 0M;
            Candelas = 0M;
            Temp = 0M;
            Decibels = 0M;
            CAX = 0M;
            CAY = 0M;
            CAZ = 0M;
            DBDisp = 0M;
            DBDist = 0M;
            Area = 0M;
            CircuitGroup = 0;
            PassthroughCurrent = 0;
            Voltage = 0;
            MinVoltage = 0;
            MaxQtyPerCircuit = 0;
            UseSubPointAddressing = false;
        }

        /// <summary>
        /// Not stored in the database; each read passes AssemblyConfigurationId, which may be null,
        /// to CacheHelper.
        /// </summary>
        [NotMapped]
        public string DynNode => CacheHelper.GetDeviceTypeNode(AssemblyConfigurationId);

        /// <summary>
        /// Computed on every read from the drawing and entity handle pair rather than stored, so
        /// the result can change between reads.
        /// </summary>
        [NotMapped]
        public int? DynConnectionCount => CacheHelper.GetDeviceTypeConnectionCount(DrawingId, EntityHandle);

        public Guid DeviceTypeId { get; set; }
        /// <summary>
        /// The sync helper uses this id to find the DeviceTable row whose battery currents it
        /// copies.
        /// </summary>
        public Guid DeviceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? TypeId { get; set; }
        public decimal ReqdQuantity { get; set; }
        /// <summary>A device type is addressable when it counts against a circuit limit type.</summary>
        public bool IsAddressableDevice() => TypeId.HasValue;
        /// <summary>
        /// When UseDeviceBatteryCurrentValues is true, the sync helper overwrites this and
        /// ReqdAlarmCurrent with the device table's values.
        /// </summary>
        public decimal ReqdStandbyCurrent { get; set; }
        public decimal ReqdAlarmCurrent { get; set; }
        public bool ShowLabel { get; set; }
        public string LabelFormat { get; set; }
        public decimal? ReqWatts { get; set; }
        public decimal? Candelas { get; set; }
        public decimal? Temp { get; set; }
        public decimal? Decibels { get; set; }
        public decimal? CAX { get; set; }
        public decimal? CAY { get; set; }
        public decimal? CAZ { get; set; }
        public decimal? DBDisp { get; set; }
        public decimal? DBDist { get; set; }
        public decimal? Area { get; set; }
        public string WattString { get; set; }
        public string CandelaString { get; set; }
        /// <summary>
        /// Not set in the constructor, so a new instance holds the decimal default of zero.
        /// </summary>
        public decimal ReqdBatteryCurrent { get; set; }
        public Guid? MainCircuitTypeId { get; set; }
        public int? CircuitIndex { get; set; }
        public int? VoltageTypeId { get; set; }
        public int? CircuitGroup { get; set; }
        public string CircuitSubGroup { get; set; }
        public string CircuitDescription { get; set; }
        public decimal? PassthroughCurrent { get; set; }
        public decimal? Voltage { get; set; }
        public decimal? MinVoltage { get; set; }
        public int? MaxQtyPerCircuit { get; set; }
        public Guid? DeviceTypeTemplateId { get; set; }
        public string EntityHandle { get; set; }
        public Guid? DrawingId { get; set; }
        public Guid? AssemblyConfigurationId { get; set; }
        public Guid? VoltageTypeGuid { get; set; }
        public bool? IsHidden { get; set; }
        public bool? IsLocked { get; set; }
        /// <summary>
        /// Only an explicit true opts this type into the current sync; null and false leave both
        /// required currents as entered.
        /// </summary>
        public bool? UseDeviceBatteryCurrentValues { get; set; }
        public bool? UseSubPointAddressing { get; set; }
        public decimal? AdditionalCurrentAlarm { get; set; }
        public decimal? AdditionalCurrentStandby { get; set; }
        public decimal? AdditionalWatts { get; set; }
        public bool? ResetCircuitVoltage { get; set; }
        public bool? UseStandbyCurrentForVoltageCalcs { get; set; }

        /// <summary>
        /// Navigation properties to related records; only CircuitDevices gets a starting value, so
        /// the others stay null until assigned.
        /// </summary>
        public virtual IList<CircuitDevice> CircuitDevices { get; set; }
        public virtual LimitType LimitType { get; set; }
        public virtual DeviceTypeTemplate DeviceTypeTemplate { get; set; }
        public virtual VoltageType VoltageType { get; set; }
        public virtual EntitiesTable EntitiesTable { get; set; }
        public virtual AssemblyConfiguration AssemblyConfiguration { get; set; }
        public virtual DeviceTable DeviceTable { get; set; }

        /// <summary>
        /// The other data model's creation time, which this model doesn't store: always null. Read
        /// only as a tie-breaker after the unique DeviceTypeId, so it never decides an order.
        /// </summary>
        [NotMapped]
        public DateTime? Created => null;
    }
}

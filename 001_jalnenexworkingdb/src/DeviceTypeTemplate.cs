/*
 * Holds one device type template's settings as a plain data entity. These cover required quantity
 * and currents, label options, optional ratings, circuit placement and voltage settings. It also
 * references its group, main circuit type, voltage type and limit type, and lists its device
 * types. The constructor is the only logic: a new template gets a quantity of one, zero currents
 * and ratings, a shown label formatted "None", and an empty device type list. Properties the
 * constructor does not set keep the language defaults: null for the remaining nullable values and
 * zero for ReqdBatteryCurrent.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class DeviceTypeTemplate
    {
        public DeviceTypeTemplate()
        {
            // A new template asks for one unit, while the required currents start at zero.
            ReqdQuantity = 1;
            ReqdStandbyCurrent = 0;
            ReqdAlarmCurrent = 0;
            ShowLabel = true;
            LabelFormat = "None";
            ReqWatts = 0;
            // The nullable ratings are set to zero rather than left null, so a fresh template
            // reads as zero instead of unset; the Additional* amounts and most bool? flags are not
            // set here and stay null.
            Candelas = 0;
            Temp = 0;
            Decibels = 0;
            CAX = 0;
            CAY = 0;
            CAZ = 0;
            DBDisp = 0;
            DBDist = 0;
            Area = 0;
            CircuitGroup = 0;
            PassthroughCurrent = 0;
            Voltage = 0;
            MinVoltage = 0;
            MaxQtyPerCircuit = 0;
            UseSubPointAddressing = false;
            // Starting with an empty list lets callers add device types to a newly built template
            // without checking for null.
            DeviceTypes = new List<DeviceType>();
        }

        public System.Guid DeviceTypeTemplateId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public System.Guid? TypeId { get; set; }
        public decimal ReqdQuantity { get; set; }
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
        public decimal ReqdBatteryCurrent { get; set; }
        public System.Guid? MainCircuitTypeId { get; set; }
        public Nullable<int> CircuitIndex { get; set; }
        public Nullable<int> VoltageTypeId { get; set; }
        public int? CircuitGroup { get; set; }
        public string CircuitSubGroup { get; set; }
        public string CircuitDescription { get; set; }
        public decimal? PassthroughCurrent { get; set; }
        public decimal? Voltage { get; set; }
        public decimal? MinVoltage { get; set; }
        public int? MaxQtyPerCircuit { get; set; }
        public System.Guid? DeviceTypeTemplateGroupId { get; set; }
        public System.Guid? VoltageTypeGuid { get; set; }
        public bool? UseDeviceBatteryCurrentValues { get; set; }
        public bool? UseSubPointAddressing { get; set; }
        public decimal? AdditionalCurrentAlarm { get; set; }
        public decimal? AdditionalCurrentStandby { get; set; }
        public decimal? AdditionalWatts { get; set; }
        public bool? ResetCircuitVoltage { get; set; }
        public bool? UseStandbyCurrentForVoltageCalcs { get; set; }

        /// <summary>
        /// This and the references below are virtual, so a proxy from the data access layer may
        /// override them, for example to load them lazily.
        /// </summary>
        public virtual IList<DeviceType> DeviceTypes { get; set; }
        public virtual DeviceTypeTemplateGroup DeviceTypeTemplateGroup { get; set; }
        public virtual LimitType LimitType { get; set; }
        public virtual MainCircuitType MainCircuitType { get; set; }
        public virtual VoltageType VoltageType { get; set; }
    }
}

/*
 * Defines a reusable circuit setup: electrical, report, addressing, battery and drawing defaults.
 * Each template belongs to one CircuitTemplateGroup through a non-nullable key. It owns limit
 * templates and lists the circuits built from it. The constructor gives only some of the nullable
 * settings a value.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb
{
    public class CircuitTemplate
    {
        public CircuitTemplate()
        {
            // Nullable flags set here start false; TTapWirefill, UsePowerLimitedCurrent and
            // UsePowerLimitedStandbyCurrent are not set and stay null.
            this.CircuitLimit = new Decimal?(Decimal.Zero);
            this.ReportOrder = 0;
            this.IncludeInDeviceScheduleReport = new bool?(false);
            this.IncludeInDecibelLossReport = new bool?(false);
            this.LockAddresses = new bool?(false);
            this.ShowEOL = new bool?(false);
            this.UseSubPointAddressing = new bool?(false);
            // The colour index defaults to 256 and not to null, so new templates carry a colour
            // value.
            this.DefaultColorIndex = new int?(256);
            // Both collections start empty, so limit templates and circuits can be added to a new
            // template without null checks.
            this.CircuitLimitTemplates = new List<CircuitLimitTemplate>();
            this.Circuits = new List<Circuit>();
        }

        public Guid CircuitTemplateId { get; set; }

        public string CircuitName { get; set; }

        public string CircuitLabel { get; set; }

        public Guid? CableId { get; set; }

        public Decimal? CircuitLimit { get; set; }

        public int? ClassId { get; set; }

        /// <summary>
        /// CurrentLimit, Voltage and Watts are non-nullable, so an unset template holds zero for
        /// each rather than null.
        /// </summary>
        public Decimal CurrentLimit { get; set; }

        public Decimal Voltage { get; set; }

        public Decimal Watts { get; set; }

        public bool GenerateCircuitReport { get; set; }

        public string Panel { get; set; }

        public string Building { get; set; }

        public int ReportOrder { get; set; }

        public bool? IncludeInDeviceScheduleReport { get; set; }

        public bool? IncludeInDecibelLossReport { get; set; }

        public bool? TTapWirefill { get; set; }

        public Decimal? MaxCircuitLength { get; set; }

        public Decimal? MinVoltage { get; set; }

        public Decimal? CurrentThreshhold { get; set; }

        public Decimal? WattThreshhold { get; set; }

        public bool? LockAddresses { get; set; }

        public bool? ShowEOL { get; set; }

        public string EOLValueString { get; set; }

        /// <summary>
        /// Non-nullable, so every template must name a group; Guid.Empty is the default when it is
        /// unset.
        /// </summary>
        public Guid CircuitTemplateGroupId { get; set; }

        public Guid? ClassGuid { get; set; }

        public bool? UseSubPointAddressing { get; set; }

        public Guid? MainCircuitTypeId { get; set; }

        public Guid? CircuitCategoryId { get; set; }

        public string DefaultLayer { get; set; }

        public int? DefaultColorIndex { get; set; }

        public bool? UsePowerLimitedCurrent { get; set; }

        public Decimal? PowerLimitedCurrent { get; set; }

        public Decimal? PowerLimitedStandbyCurrent { get; set; }

        public bool? UsePowerLimitedStandbyCurrent { get; set; }

        public int? PnlLoopTypeId { get; set; }

        public double? BatteryStandbyMultiplier { get; set; }

        public double? BatteryAlarmMultiplier { get; set; }

        public Decimal? WarnVoltage { get; set; }

        public double? MaxBranchLength { get; set; }

        public string ChannelCaps { get; set; }

        public int? CircuitLinesStyle { get; set; }

        public virtual IList<CircuitLimitTemplate> CircuitLimitTemplates { get; set; }

        public virtual IList<Circuit> Circuits { get; set; }

        public virtual Cable Cable { get; set; }

        public virtual CircuitClass CircuitClass { get; set; }

        public virtual CircuitTemplateGroup CircuitTemplateGroup { get; set; }
    }
}

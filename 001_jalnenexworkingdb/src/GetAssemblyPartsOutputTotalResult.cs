/*
 * Carries one totalled row for an assembly's output parts, tying part and device details to a
 * circuit. The circuit values are its name, cable and class ids, limit, total current, voltage,
 * watts, panel and building. The row also holds report inclusion flags and ordering, limits on
 * circuit length and minimum voltage, and threshold values for current, watts and quantity. All
 * members are private fields exposed through plain get/set pairs with no validation, set one by
 * one after the parameterless constructor. The class only stores values: none of its members
 * compares a total against a threshold or limit, so a total above its threshold is kept unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;

namespace jalnenex.workingdb
{
    public class GetAssemblyPartsOutputTotalResult
    {
        /// <summary>
        /// Qty is a nullable int and TotalQty a nullable decimal. They are independent values, with
        /// the same names and types as in GetAssemblyPartsInputTotalResult.
        /// </summary>
        private System.Nullable<System.Int32> qty;

        /// <summary>
        /// The assembly, sub-part and device ids are non-nullable Guids and cannot use null to
        /// signal absence.
        /// </summary>
        private System.Guid assemblyDeviceId;

        private System.Guid subPartDeviceId;

        private System.Guid deviceId;

        private System.Nullable<System.Int32> reportSequence;

        private System.String description;

        private System.String model;

        private System.String manufacturerName;

        private System.String templateName;

        private System.String selectionGroup;

        /// <summary>
        /// CircuitName is a string, and CableId and ClassGuid are nullable Guids, so a row may lack
        /// any of them. None of them is checked against the others.
        /// </summary>
        private System.String circuitName;

        private System.Nullable<System.Guid> cableId;

        /// <summary>
        /// CircuitLimit and TotalCurrent are stored side by side but never compared here, so a
        /// total above the limit is kept as is.
        /// </summary>
        private System.Nullable<System.Decimal> circuitLimit;

        private System.Nullable<System.Guid> classGuid;

        private System.Nullable<System.Decimal> totalCurrent;

        /// <summary>
        /// Voltage is a plain decimal that reads 0 when unset. GetAssemblyPartsInputTotalResult has
        /// a nullable Voltage, so copying from that class needs a rule for null.
        /// </summary>
        private System.Decimal voltage;

        private System.Nullable<System.Decimal> totalWatts;

        /// <summary>
        /// GenerateCircuitReport is a plain bool that reads false until set. The two Include flags
        /// below are nullable and can also be null, so each flag needs its own handling of an unset
        /// value.
        /// </summary>
        private System.Boolean generateCircuitReport;

        private System.String panel;

        private System.String building;

        /// <summary>
        /// ReportOrder is a non-nullable int that reads 0 when unset, whereas ReportSequence is
        /// nullable; the two are separate values.
        /// </summary>
        private System.Int32 reportOrder;

        private System.Nullable<System.Boolean> includeInDeviceScheduleReport;

        private System.Nullable<System.Boolean> includeInDecibelLossReport;

        /// <summary>
        /// Nullable flag kept as supplied; the class attaches no behavior to it.
        /// </summary>
        private System.Nullable<System.Boolean> tTapWirefill;

        /// <summary>
        /// MaxCircuitLength and MinVoltage are nullable limits with no range check, and nothing
        /// here relates them to Voltage or to any length.
        /// </summary>
        private System.Nullable<System.Decimal> maxCircuitLength;

        private System.Nullable<System.Decimal> minVoltage;

        /// <summary>
        /// The three threshold members pair by name with TotalCurrent, TotalWatts and TotalQty, but
        /// they are independent nullable decimals. A null threshold and a threshold of 0 are
        /// distinct values.
        /// </summary>
        private System.Nullable<System.Decimal> currentThreshhold;

        private System.Nullable<System.Decimal> wattThreshhold;

        private System.Nullable<System.Decimal> totalQty;

        private System.Nullable<System.Decimal> quantityThreshhold;

        private System.String typeName;

        /// <summary>
        /// TypeId cannot be null while TypeName can, so the two may disagree on whether a type was
        /// given.
        /// </summary>
        private System.Guid typeId;

        /// <summary>
        /// Leaves strings and nullable members null, ReportOrder and Voltage at 0,
        /// GenerateCircuitReport false and the Guids at their default.
        /// </summary>
        public GetAssemblyPartsOutputTotalResult()
        {
        }

        public System.Nullable<System.Int32> Qty
        {
            get
            {
                return qty;
            }

            set
            {
                this.qty = value;
            }
        }

        public System.Guid AssemblyDeviceId
        {
            get
            {
                return assemblyDeviceId;
            }

            set
            {
                this.assemblyDeviceId = value;
            }
        }

        public System.Guid SubPartDeviceId
        {
            get
            {
                return subPartDeviceId;
            }

            set
            {
                this.subPartDeviceId = value;
            }
        }

        public System.Guid DeviceId
        {
            get
            {
                return deviceId;
            }

            set
            {
                this.deviceId = value;
            }
        }

        public System.Nullable<System.Int32> ReportSequence
        {
            get
            {
                return reportSequence;
            }

            set
            {
                this.reportSequence = value;
            }
        }

        public System.String Description
        {
            get
            {
                return description;
            }

            set
            {
                this.description = value;
            }
        }

        public System.String Model
        {
            get
            {
                return model;
            }

            set
            {
                this.model = value;
            }
        }

        public System.String ManufacturerName
        {
            get
            {
                return manufacturerName;
            }

            set
            {
                this.manufacturerName = value;
            }
        }

        public System.String TemplateName
        {
            get
            {
                return templateName;
            }

            set
            {
                this.templateName = value;
            }
        }

        public System.String SelectionGroup
        {
            get
            {
                return selectionGroup;
            }

            set
            {
                this.selectionGroup = value;
            }
        }

        public System.String CircuitName
        {
            get
            {
                return circuitName;
            }

            set
            {
                this.circuitName = value;
            }
        }

        public System.Nullable<System.Guid> CableId
        {
            get
            {
                return cableId;
            }

            set
            {
                this.cableId = value;
            }
        }

        public System.Nullable<System.Decimal> CircuitLimit
        {
            get
            {
                return circuitLimit;
            }

            set
            {
                this.circuitLimit = value;
            }
        }

        public System.Nullable<System.Guid> ClassGuid
        {
            get
            {
                return classGuid;
            }

            set
            {
                this.classGuid = value;
            }
        }

        public System.Nullable<System.Decimal> TotalCurrent
        {
            get
            {
                return totalCurrent;
            }

            set
            {
                this.totalCurrent = value;
            }
        }

        public System.Decimal Voltage
        {
            get
            {
                return voltage;
            }

            set
            {
                this.voltage = value;
            }
        }

        public System.Nullable<System.Decimal> TotalWatts
        {
            get
            {
                return totalWatts;
            }

            set
            {
                this.totalWatts = value;
            }
        }

        public System.Boolean GenerateCircuitReport
        {
            get
            {
                return generateCircuitReport;
            }

            set
            {
                this.generateCircuitReport = value;
            }
        }

        public System.String Panel
        {
            get
            {
                return panel;
            }

            set
            {
                this.panel = value;
            }
        }

        public System.String Building
        {
            get
            {
                return building;
            }

            set
            {
                this.building = value;
            }
        }

        public System.Int32 ReportOrder
        {
            get
            {
                return reportOrder;
            }

            set
            {
                this.reportOrder = value;
            }
        }

        public System.Nullable<System.Boolean> IncludeInDeviceScheduleReport
        {
            get
            {
                return includeInDeviceScheduleReport;
            }

            set
            {
                this.includeInDeviceScheduleReport = value;
            }
        }

        public System.Nullable<System.Boolean> IncludeInDecibelLossReport
        {
            get
            {
                return includeInDecibelLossReport;
            }

            set
            {
                this.includeInDecibelLossReport = value;
            }
        }

        public System.Nullable<System.Boolean> TTapWirefill
        {
            get
            {
                return tTapWirefill;
            }

            set
            {
                this.tTapWirefill = value;
            }
        }

        public System.Nullable<System.Decimal> MaxCircuitLength
        {
            get
            {
                return maxCircuitLength;
            }

            set
            {
                this.maxCircuitLength = value;
            }
        }

        public System.Nullable<System.Decimal> MinVoltage
        {
            get
            {
                return minVoltage;
            }

            set
            {
                this.minVoltage = value;
            }
        }

        public System.Nullable<System.Decimal> CurrentThreshhold
        {
            get
            {
                return currentThreshhold;
            }

            set
            {
                this.currentThreshhold = value;
            }
        }

        public System.Nullable<System.Decimal> WattThreshhold
        {
            get
            {
                return wattThreshhold;
            }

            set
            {
                this.wattThreshhold = value;
            }
        }

        public System.Nullable<System.Decimal> TotalQty
        {
            get
            {
                return totalQty;
            }

            set
            {
                this.totalQty = value;
            }
        }

        public System.Nullable<System.Decimal> QuantityThreshhold
        {
            get
            {
                return quantityThreshhold;
            }

            set
            {
                this.quantityThreshhold = value;
            }
        }

        public System.String TypeName
        {
            get
            {
                return typeName;
            }

            set
            {
                this.typeName = value;
            }
        }

        public System.Guid TypeId
        {
            get
            {
                return typeId;
            }

            set
            {
                this.typeId = value;
            }
        }
    }
}

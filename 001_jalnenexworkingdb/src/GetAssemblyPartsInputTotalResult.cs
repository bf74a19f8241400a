/*
 * Carries one totalled row for an assembly's input parts. It holds quantities, ids of the
 * assembly, sub-part and device, a report sequence and descriptive text. It also holds nullable
 * totals for standby and alarm current, watts, candelas, voltage and minimum voltage, plus a type
 * name and id. Every member is a private field behind a plain get/set pair with no checks, filled
 * after the parameterless constructor. Its first ten members, TotalQty, TotalWatts, MinVoltage,
 * TypeName and TypeId match GetAssemblyPartsOutputTotalResult in name and type. Voltage differs:
 * it is nullable here and non-nullable there.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;

namespace jalnenex.workingdb
{
    public class GetAssemblyPartsInputTotalResult
    {
        /// <summary>
        /// Qty is a nullable int while TotalQty is a nullable decimal. The two are set
        /// independently and neither is derived from the other here.
        /// </summary>
        private System.Nullable<System.Int32> qty;

        /// <summary>
        /// The assembly, sub-part and device ids are non-nullable Guids. They cannot be null, so an
        /// unset one holds the Guid default rather than signalling absence.
        /// </summary>
        private System.Guid assemblyDeviceId;

        private System.Guid subPartDeviceId;

        private System.Guid deviceId;

        /// <summary>
        /// ReportSequence is nullable, so rows without a sequence stay null, and any sorting that
        /// uses it has to place nulls itself.
        /// </summary>
        private System.Nullable<System.Int32> reportSequence;

        private System.String description;

        private System.String model;

        private System.String manufacturerName;

        private System.String templateName;

        private System.String selectionGroup;

        /// <summary>
        /// The plain and numbered standby and alarm totals are separate nullable values. The class
        /// neither adds them together nor chooses between them.
        /// </summary>
        private System.Nullable<System.Decimal> totalQty;

        private System.Nullable<System.Decimal> totalStandby;

        private System.Nullable<System.Decimal> totalAlarm;

        private System.Nullable<System.Decimal> totalStandby2;

        private System.Nullable<System.Decimal> totalAlarm2;

        /// <summary>
        /// Three-state flag stored as given; this class does not use it to pick among the current
        /// totals.
        /// </summary>
        private System.Nullable<System.Boolean> useDeviceBatteryCurrentValues;

        private System.Nullable<System.Decimal> totalWatts;

        /// <summary>
        /// Candelas, Voltage and MinVoltage are nullable decimals with no range check, so nothing
        /// here ensures Voltage is at least MinVoltage.
        /// </summary>
        private System.Nullable<System.Decimal> candelas;

        private System.Nullable<System.Decimal> voltage;

        private System.Nullable<System.Decimal> minVoltage;

        private System.String typeName;

        /// <summary>
        /// TypeId is non-nullable while TypeName is a string that may be null, so the two can
        /// disagree on whether a type was supplied.
        /// </summary>
        private System.Guid typeId;

        /// <summary>
        /// Leaves strings and nullable members null and the Guid members at their default until a
        /// setter runs.
        /// </summary>
        public GetAssemblyPartsInputTotalResult()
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

        public System.Nullable<System.Decimal> TotalStandby
        {
            get
            {
                return totalStandby;
            }

            set
            {
                this.totalStandby = value;
            }
        }

        public System.Nullable<System.Decimal> TotalAlarm
        {
            get
            {
                return totalAlarm;
            }

            set
            {
                this.totalAlarm = value;
            }
        }

        public System.Nullable<System.Decimal> TotalStandby2
        {
            get
            {
                return totalStandby2;
            }

            set
            {
                this.totalStandby2 = value;
            }
        }

        public System.Nullable<System.Decimal> TotalAlarm2
        {
            get
            {
                return totalAlarm2;
            }

            set
            {
                this.totalAlarm2 = value;
            }
        }

        public System.Nullable<System.Boolean> UseDeviceBatteryCurrentValues
        {
            get
            {
                return useDeviceBatteryCurrentValues;
            }

            set
            {
                this.useDeviceBatteryCurrentValues = value;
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

        public System.Nullable<System.Decimal> Candelas
        {
            get
            {
                return candelas;
            }

            set
            {
                this.candelas = value;
            }
        }

        public System.Nullable<System.Decimal> Voltage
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

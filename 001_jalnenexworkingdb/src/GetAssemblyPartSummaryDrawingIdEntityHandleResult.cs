/*
 * Carries one row of an assembly part summary as plain settable properties. For the assembly it
 * holds the quantity, manufacturer, part number, description, block id and device id, and it holds
 * the same descriptive values for the part itself. It also holds total standby and alarm currents
 * and a battery-calculation flag. It has only a parameterless constructor and unvalidated get/set
 * pairs, so it is filled member by member and has no behavior of its own. Equals is not
 * overridden, so two instances with identical values are still unequal unless they are the same
 * object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;

namespace jalnenex.workingdb
{
    public class GetAssemblyPartSummaryDrawingIdEntityHandleResult
    {
        /// <summary>
        /// Nullable, so a missing quantity stays null and is not the same as a quantity of 0.
        /// </summary>
        private System.Nullable<System.Int32> qty;

        private System.String assemblyManufacturer;

        private System.String assemblyPartNo;

        private System.String assemblyDescription;

        /// <summary>
        /// AssemblyBlockId may be null, while AssemblyDeviceId and DeviceId are non-nullable Guids.
        /// Code reading those two cannot use null to test whether a value was supplied.
        /// </summary>
        private System.Nullable<System.Guid> assemblyBlockId;

        private System.Guid assemblyDeviceId;

        private System.String manufacturerName;

        private System.String partNo;

        private System.String description;

        private System.Guid deviceId;

        /// <summary>
        /// The two current totals are nullable decimals taken as supplied; nothing here sums them
        /// or recalculates them from Qty.
        /// </summary>
        private System.Nullable<System.Decimal> totalStandbyCurrent;

        private System.Nullable<System.Decimal> totalAlarmCurrent;

        /// <summary>
        /// A nullable bool has three states, so callers must decide how to treat null rather than
        /// assuming false.
        /// </summary>
        private System.Nullable<System.Boolean> includeInBatteryCalc;

        public GetAssemblyPartSummaryDrawingIdEntityHandleResult()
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

        public System.String AssemblyManufacturer
        {
            get
            {
                return assemblyManufacturer;
            }

            set
            {
                this.assemblyManufacturer = value;
            }
        }

        public System.String AssemblyPartNo
        {
            get
            {
                return assemblyPartNo;
            }

            set
            {
                this.assemblyPartNo = value;
            }
        }

        public System.String AssemblyDescription
        {
            get
            {
                return assemblyDescription;
            }

            set
            {
                this.assemblyDescription = value;
            }
        }

        public System.Nullable<System.Guid> AssemblyBlockId
        {
            get
            {
                return assemblyBlockId;
            }

            set
            {
                this.assemblyBlockId = value;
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

        public System.String PartNo
        {
            get
            {
                return partNo;
            }

            set
            {
                this.partNo = value;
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

        public System.Nullable<System.Decimal> TotalStandbyCurrent
        {
            get
            {
                return totalStandbyCurrent;
            }

            set
            {
                this.totalStandbyCurrent = value;
            }
        }

        public System.Nullable<System.Decimal> TotalAlarmCurrent
        {
            get
            {
                return totalAlarmCurrent;
            }

            set
            {
                this.totalAlarmCurrent = value;
            }
        }

        public System.Nullable<System.Boolean> IncludeInBatteryCalc
        {
            get
            {
                return includeInBatteryCalc;
            }

            set
            {
                this.includeInBatteryCalc = value;
            }
        }
    }
}

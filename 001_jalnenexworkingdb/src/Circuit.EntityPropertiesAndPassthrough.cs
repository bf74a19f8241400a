/*
 * Adds two circuit helpers. The first joins an entity's displayed property descriptions into one
 * line. The second is a static lookup that works only over entities the context already tracks: it
 * finds other circuits whose devices point, through CircuitDevicePassedId, at a device on the
 * circuit of a given device. Neither one queries the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class Circuit
    {
        [NotMapped]
        public string EntityPropertiesDescription
        {
            get
            {
                if (this.EntitiesTable?.EntityPropertiesTables == null || !this.EntitiesTable.EntityPropertiesTables.Any())
                    return string.Empty;

                // Only rows with a property type and a display flag of true count. Priority orders
                // them with null last and ties go by Description, so priorities 2, null and 1 come
                // out in the order 1, 2, null. If no row passes the filter, the result is an empty
                // string.
                var descriptions = this.EntitiesTable.EntityPropertiesTables
                    .Where(e => e.EntityPropertyTypeId != null).Where(e => e.DisplayInBlockDescription == true)
                    .OrderBy(e => e.Priority ?? int.MaxValue)
                    .ThenBy(e => e.Description)
                    .Select(e => e.Description);

                return string.Join(" | ", descriptions);
            }
        }

        public static List<Guid> GetPassthroughSubCircuitIds_CircuitDeviceId(Guid circuitDeviceId, WorkingDbModel dc)
        {
            var result = new List<Guid>();

            // Local holds only entities already tracked by the context, so a device that was not
            // loaded before this call gives an empty list.
            var circuitDevice = dc.CircuitDevices
                .Local
                .FirstOrDefault(cd => cd.DeviceId == circuitDeviceId);

            if (circuitDevice == null)
                return result;

            var limitTypeIds = dc.CircuitLimits.Local
                .Where(cl => cl.CircuitId == circuitDevice.CircuitId)
                .Select(c => c.LimitTypeId)
                .ToList();

            var supportedLimitTypeIds = dc.LimitTypes.Local
                .Where(lt => lt.IsActive == true)
                .Select(c => c.LimitTypeId)
                .ToList();

            var supportedLimits =
                supportedLimitTypeIds.Intersect(limitTypeIds);

            var allDevices = dc.CircuitDevices.Local
                .Where(cd => cd.CircuitId == circuitDevice.CircuitId)
                .ToList();

            var allSubCircuitIds = dc.Circuits.Local
                .Where(c => c.CircuitId == circuitDevice.CircuitId)
                .Select(c => c.CircuitId)
                .ToList();

            // Devices on the start circuit itself are left out. If none of the circuit's limit
            // types is an active limit type, supportedLimits is empty and no device is taken at
            // all.
            var explicitPassedCircuits = dc.CircuitDevices.Local
                .Where(cd => cd.CircuitDevicePassedId != null
                    && !allSubCircuitIds.Contains(cd.CircuitId)
                    && supportedLimits.Any())
                .ToList();

            foreach (var parentDevice in explicitPassedCircuits)
            {
                if (!allDevices.Any(d => d.DeviceId == parentDevice.CircuitDevicePassedId))
                    continue;

                var parentCircuitOfPassedDevice = allDevices
                    .FirstOrDefault(d => d.DeviceId == parentDevice.CircuitDevicePassedId);

                if (parentCircuitOfPassedDevice == null)
                    continue;

                // A circuit is added only once, however many of its devices point into the start
                // circuit.
                if (!result.Contains(parentDevice.CircuitId))
                    result.Add(parentDevice.CircuitId);
            }

            return result;
        }

    }
}

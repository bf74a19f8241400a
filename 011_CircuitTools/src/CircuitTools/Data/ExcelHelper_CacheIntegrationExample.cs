/*
 * Builds ConnectedDeviceDto rows for the devices of circuits, leaving out devices flagged IsEol or
 * IsOrigin and ordering each circuit's devices by MasterSequence. Device labels are generated in
 * one batch per circuit and then read back by device id, while wire labels are requested per
 * device. The single-circuit method also fills panel, node, circuit name and cable specs from
 * entities the context already tracks. The multi-circuit method fills only ids and labels. The
 * only state shared between methods is the three injected dependencies, and ShowCacheStatistics
 * prints the provider's counters to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

namespace CircuitTools.data
{
    /// <summary>
    /// EXAMPLE: How to integrate EntityCache into ExcelHelper.
    /// </summary>
    public class ExcelHelper_CacheIntegrationExample
    {
        /// <summary>
        /// Read only by ShowCacheStatistics; neither DTO builder touches it.
        /// </summary>
        private readonly ICacheProvider _cache;
        /// <summary>
        /// Takes a batch of device ids and returns labels that the builders index by
        /// CircuitDeviceId.
        /// </summary>
        private readonly IDeviceAddressLabelGenerator _deviceLabels;
        /// <summary>
        /// Queried once per device for the label of the wire arriving from the previous device and
        /// the one leaving to the next.
        /// </summary>
        private readonly IWirePathLabelGenerator _wireLabels;

        public ExcelHelper_CacheIntegrationExample(
            ICacheProvider cache,
            IDeviceAddressLabelGenerator deviceLabels,
            IWirePathLabelGenerator wireLabels)
        {
            _cache = cache;
            _deviceLabels = deviceLabels;
            _wireLabels = wireLabels;
        }

        /// <summary>
        /// Loads the devices of one circuit from the database; circuits and cables
        /// are looked up in the entities already loaded by the context.
        /// </summary>
        public List<ConnectedDeviceDto> GetConnectedDevicesWithCache(
            jalnenex.workingdb.WorkingDbModel dc,
            Guid circuitId)
        {
            // Query 1: Get devices (REQUIRED - always hits DB)
            var workingDevices = dc.CircuitDevices
                .Where(cd => cd.CircuitId == circuitId && !cd.IsEol && !cd.IsOrigin)
                .OrderBy(cd => cd.MasterSequence)
                .ToList();

            // Ids are gathered first so GenerateLabels runs once for the whole circuit, not once
            // per device; three devices mean one call with three ids.
            var deviceAddresses = workingDevices.Select(cd => cd.CircuitDeviceId).ToList();
            var labels = _deviceLabels.GenerateLabels(deviceAddresses);

            var result = new List<ConnectedDeviceDto>();

            foreach (var cd in workingDevices)
            {
                // Circuit of the device, from the locally loaded entities
                var circuit = dc.Circuits.Local.FirstOrDefault(c => c.CircuitId == cd.CircuitId);

                // Cable of the circuit, from the locally loaded entities
                var cable = circuit?.CableId.HasValue == true
                    ? dc.Cables.Local.FirstOrDefault(c => c.CableId == circuit.CableId.Value)
                    : null;

                // Every circuit and cable read is null-propagated, so a missing circuit, cable or
                // Manufacturer1 leaves those fields null instead of throwing.
                var dto = new ConnectedDeviceDto
                {
                    CircuitDeviceId = cd.CircuitDeviceId,
                    DeviceLabel = labels[cd.CircuitDeviceId],
                    Panel = circuit?.DynPanel,
                    CardNode = circuit?.DynNode,
                    Circuit = circuit?.CircuitName,
                    Address = cd.Sequence,
                    MasterSequence = cd.MasterSequence,
                    WireLabelFromPrevious = _wireLabels.GenerateWireLabelFromPrevious(cd.CircuitDeviceId),
                    WireLabelToNext = _wireLabels.GenerateWireLabelToNext(cd.CircuitDeviceId),
                    // WIRE DETAILS HYDRATED LAST
                    WireManufacturer = cable?.Manufacturer1?.ManufacturerName,
                    WirePartNo = cable?.PartNumber,
                    WireAWG = cable?.AWG,
                    WireCapacitancePfFt = cable?.CapacitancePfFt,
                    WireConductors = cable?.Conductors,
                    WireDescription = cable?.Description,
                    WireLabel = cable?.Label,
                    WireNominalOD = cable?.NominalOD,
                    WireResistanceMft = cable?.ResistanceMft,

                };

                result.Add(dto);
            }

            // An empty list comes back when the circuit has no devices left after the filter.
            return result;
        }

        /// <summary>
        /// Builds the device rows circuit by circuit, with device labels generated per circuit.
        /// </summary>
        public List<ConnectedDeviceDto> GetConnectedDevicesWithWarmCache(
            jalnenex.workingdb.WorkingDbModel dc,
            List<Guid> circuitIds)
        {
            //Does the batch per circuit so they don't get super mixed up.
            var result = new List<ConnectedDeviceDto>();

            // Output is grouped by circuit in the order of circuitIds, and by MasterSequence
            // within each group. A repeated id repeats its rows, and an empty list returns an
            // empty result.
            foreach (var circuitId in circuitIds)
            {
                // This query fetches only ids for label generation. It must keep the same filter
                // as the query below, or the later labels lookup by id would miss devices.
                var deviceAddressesCircuit = dc.CircuitDevices
                  .Where(cd => cd.CircuitId == circuitId && !cd.IsEol && !cd.IsOrigin)
                  .Select(cd => cd.CircuitDeviceId)
                  .ToList();

                var labels = _deviceLabels.GenerateLabels(deviceAddressesCircuit);

                // A second round trip loads the device entities themselves in MasterSequence
                // order, so each circuit costs two queries.
                var workingDevicesCircuit = dc.CircuitDevices
                  .Where(cd => cd.CircuitId == circuitId && !cd.IsEol && !cd.IsOrigin)
                  .OrderBy(cd => cd.MasterSequence)
                  .ToList();

                foreach (var cd in workingDevicesCircuit)
                {
                    // Only the id and the three labels are set; panel, circuit, Address and wire
                    // spec fields keep their defaults.
                    var dto = new ConnectedDeviceDto
                    {
                        CircuitDeviceId = cd.CircuitDeviceId,
                        DeviceLabel = labels[cd.CircuitDeviceId],
                        WireLabelFromPrevious = _wireLabels.GenerateWireLabelFromPrevious(cd.CircuitDeviceId),
                        WireLabelToNext = _wireLabels.GenerateWireLabelToNext(cd.CircuitDeviceId)
                    };

                    result.Add(dto);
                }
            }

            return result;
        }

        /// <summary>
        /// MONITOR CACHE STATISTICS
        /// </summary>
        public void ShowCacheStatistics()
        {
            var stats = _cache.GetStatistics();

            Console.WriteLine("=== CACHE STATISTICS ===");
            Console.WriteLine($"Total Entities: {stats.TotalEntities}");
            Console.WriteLine($"Dirty Entities: {stats.DirtyEntities}");
            // HitRate is printed as is with a percent sign, so it must already be on a 0 to 100
            // scale; 87.24 prints as 87.2%.
            Console.WriteLine($"Hit Rate: {stats.HitRate:F1}%");
            // Two decimals are printed, so 12.3 becomes 12.30 MB.
            Console.WriteLine($"Memory Usage: {stats.ApproximateMemoryUsageMB:F2} MB");

            Console.WriteLine($"Uptime: {stats.Uptime}");
            Console.WriteLine("========================");
        }

        /// <summary>
        /// Flat row of device, circuit and wire data. Neither builder sets PanelManufacturer,
        /// PanelPartNo, ManufacturerName, PartNo, the candela and watt fields, the currents,
        /// WirelengthFromPrevious or the HasWirepath flags, so those keep their defaults.
        /// </summary>
        public class ConnectedDeviceDto
        {
            public Guid CircuitDeviceId { get; set; }
            public string DeviceLabel { get; set; }
            public string Panel { get; set; }
            public string PanelManufacturer { get; set; }
            public string PanelPartNo { get; set; }
            public string CardNode { get; set; }
            public string Circuit { get; set; }
            /// <summary>
            /// Filled from the device's Sequence, which can be null, while MasterSequence carries
            /// the ordering key.
            /// </summary>
            public int? Address { get; set; }
            public int MasterSequence { get; set; }
            public string ManufacturerName { get; set; }
            public string PartNo { get; set; }
            // ************************
            // *CANDELA AND Watt STRINGS
            // ************************
            public string CandelaString { get; set; }
            public string WattString { get; set; }
            public decimal? StandbyCurrent { get; set; }
            public decimal? AlarmCurrent { get; set; }
            public decimal? Watts { get; set; }
            public decimal? WirelengthFromPrevious { get; set; }
            /// <summary>
            /// Stays false in rows from this class because no builder here assigns it.
            /// </summary>
            public bool HasWirepathFromPrevious { get; set; }
            public bool HasWirepathToNext { get; set; }
            public string WireLabelFromPrevious { get; set; }
            public string WireLabelToNext { get; set; }
            // ************************
            // *Wire Specs
            // ************************
            public string WireManufacturer { get; set; }
            public string WirePartNo { get; set; }
            public int? WireAWG { get; set; }
            public decimal? WireCapacitancePfFt { get; set; }
            public int? WireConductors { get; set; }
            public string WireDescription { get; set; }
            public string WireLabel { get; set; }
            public decimal? WireNominalOD { get; set; }
            public decimal? WireResistanceMft { get; set; }
        }
    }
}

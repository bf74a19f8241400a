/*
 * Carries one circuit's data for the battery calculation: identity, panel and node names, card amp
 * figures, power-limited settings and the device groups on the circuit.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class BatteryCalcCircuit
    {
        public Guid CircuitId { get; set; }
        public string CircuitName { get; set; } = string.Empty;
        public string? NodeName { get; set; }
        public string? PanelName { get; set; }
        public decimal? MaxCardAmps { get; set; }
        public decimal? UsedCardAmps { get; set; }
        public decimal? SpareCardAmps { get; set; }
        public bool IsEmpty { get; set; }
        public bool UsePowerLimitedCurrent { get; set; }
        public decimal? PowerLimitedStandbyCurrent { get; set; }
        public decimal? CurrentLimit { get; set; }
        public Guid? AssemblyConfigurationId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new circuit has no device groups rather than null.
        /// </summary>
        public List<BatteryCalcDeviceGroup> DeviceGroups { get; set; } = new();
    }
}

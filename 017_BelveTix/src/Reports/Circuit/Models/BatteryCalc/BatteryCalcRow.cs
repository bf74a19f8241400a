/*
 * Holds the battery calculation result for one source. It carries the source's identity,
 * components, circuits and boost lines, candidate battery sizes and box capacities, and the
 * standby and alarm current totals. It also holds the required amp hours, the recommended battery,
 * and flags for charging capacity and for an external battery box.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class BatteryCalcRow
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public string PartNo { get; set; } = string.Empty;
        public string PartType { get; set; } = string.Empty;
        public List<BatteryCalcComponent> Components { get; set; } = new();
        public List<BatteryCalcCircuit> Circuits { get; set; } = new();
        public List<BatteryCalcBoostLine> BoostLines { get; set; } = new();
        public List<double> AvailableBatterySizes { get; set; } = new();
        public List<double> BatteryBoxCapacities { get; set; } = new();
        public decimal TotalStandbyCurrent { get; set; }
        public decimal TotalAlarmCurrent { get; set; }
        public decimal RequiredAmpHours { get; set; }
        /// <summary>
        /// Both stay null until a recommendation is set.
        /// </summary>
        public double? RecommendedBatterySize { get; set; }
        public int? BatteryQuantity { get; set; }
        public bool ExceedsChargingCapacity { get; set; }
        public bool RequiresExternalBatteryBox { get; set; }
    }
}

/*
 * Carries per-circuit figures: origin device, connection and address counts, five parent links,
 * electrical totals and cable data. The end voltage, the drop percentage and the over-limit flag
 * are computed from the stored totals on every read, so they never go stale against them.
 */
using System;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Lightweight summary of a circuit for listing and hierarchy purposes.
    /// </summary>
    public class CircuitSummary
    {
        // Identity
        public Guid CircuitId { get; set; }
        public string CircuitName { get; set; } = string.Empty;

        // Origin
        public Guid? OriginDrawingId { get; set; }
        public string? OriginEntityHandle { get; set; }
        public Guid? OriginDeviceId { get; set; }
        public string? OriginPartNo { get; set; }

        // Connections
        public int ConnectionCount { get; set; }
        public int AddressCount { get; set; }

        // Parent links
        public Guid? ParentVoltageCircuitId { get; set; }
        public Guid? ParentCurrentCircuitId { get; set; }
        public Guid? ParentWattsCircuitId { get; set; }
        public Guid? ParentLengthCircuitId { get; set; }
        public Guid? ParentAddressingCircuitId { get; set; }

        // Totals
        public decimal NominalVoltage { get; set; }
        public decimal StartVoltage { get; set; }
        public decimal TotalStandbyCurrent { get; set; }
        public decimal TotalRequiredCurrent { get; set; }
        public decimal TotalWatts { get; set; }
        public decimal TotalLength { get; set; }
        public decimal TotalResistance { get; set; }
        /// <summary>
        /// Subtracted from StartVoltage to give EndVoltage; e.g. a 24 start with a 3 drop gives 21.
        /// </summary>
        public decimal TotalVoltageDrop { get; set; }

        // Computed
        public decimal EndVoltage => StartVoltage - TotalVoltageDrop;
        /// <summary>
        /// Drop as a percentage of nominal voltage, or 0 when nominal is zero or negative, which
        /// avoids dividing by zero; e.g. a 3 drop on 24 nominal gives 12.5.
        /// </summary>
        public decimal VoltageDropPercent => NominalVoltage > 0 ? (TotalVoltageDrop / NominalVoltage) * 100 : 0;
        /// <summary>
        /// Strictly greater than 10, so exactly 10 percent is not flagged, while 12.5 is.
        /// </summary>
        public bool IsOverVoltageDropLimit => VoltageDropPercent > 10;

        // Cable
        public Guid? CableId { get; set; }
        public string? CableName { get; set; }
        public decimal CableResistancePerUnit { get; set; }

        // Hierarchy helpers
        public bool HasPassthroughParent =>
            ParentVoltageCircuitId != null ||
            ParentCurrentCircuitId != null ||
            ParentWattsCircuitId != null ||
            ParentLengthCircuitId != null ||
            ParentAddressingCircuitId != null;

        /// <summary>
        /// True only when all five parent links are null.
        /// </summary>
        public bool IsRootCircuit => !HasPassthroughParent;
    }
}

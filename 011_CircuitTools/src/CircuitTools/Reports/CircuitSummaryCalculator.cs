/*
 * Defines two plain, mutable data holders for circuit summary figures, with no methods, validation
 * or shared state, so whatever code fills them decides every value.
 */
using System;

namespace CircuitTools.Reports
{
    /// <summary>
    /// Every property has a public setter and nothing is derived, so EndVoltage is not kept equal
    /// to StartVoltage minus TotalVoltageDrop unless callers keep it so.
    /// </summary>
    public class CircuitSummaryData
    {
        public Guid CircuitId { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so it can be read without a null check.
        /// </summary>
        public string CircuitName { get; set; } = string.Empty;
        public decimal StartVoltage { get; set; }
        public decimal TotalVoltageDrop { get; set; }
        public decimal EndVoltage { get; set; }
        public decimal VoltageDropPercent { get; set; }
        public decimal TotalStandbyCurrent { get; set; }
        public decimal TotalRequiredCurrent { get; set; }
        public decimal TotalWatts { get; set; }
        public decimal TotalLength { get; set; }
        public decimal TotalResistance { get; set; }
        public int ConnectionCount { get; set; }
        public int AddressCount { get; set; }
        /// <summary>
        /// Both origin fields stay null when unset, unlike DrawingId below, which defaults to
        /// Guid.Empty.
        /// </summary>
        public Guid? OriginDrawingId { get; set; }
        public string? OriginEntityHandle { get; set; }
    }

    /// <summary>
    /// Does not inherit from CircuitSummaryData, so matching figures must be copied field by field.
    /// </summary>
    public class PtpCircuitSummaryData
    {
        public decimal StartVoltage { get; set; }
        public decimal MinVoltage { get; set; }
        public decimal TotalVoltageDrop { get; set; }
        public decimal TotalVoltageDropPercent { get; set; }
        public decimal TotalCircuitCurrent { get; set; }
        public decimal TotalCircuitWatts { get; set; }
        public int TotalDeviceQty { get; set; }
        public decimal TotalLength { get; set; }
        public decimal TotalResistance { get; set; }
        public decimal CircuitCurrentLimit { get; set; }
        public decimal CardCurrentLimit { get; set; }
        public decimal CurrentThreshold { get; set; }
        public decimal CircuitWattLimit { get; set; }
        public decimal CardWattLimit { get; set; }
        public decimal WattThreshold { get; set; }
        public decimal MinVoltageLimit { get; set; }
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
        /// <summary>
        /// The only member in this class that can be null.
        /// </summary>
        public Guid? AssemblyConfigurationId { get; set; }
    }
}

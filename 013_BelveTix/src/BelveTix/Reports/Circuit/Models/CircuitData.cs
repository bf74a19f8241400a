using System;
using System.Collections.Generic;
using System.Linq;

namespace BelveTix.Reports.Circuit.Models
{
    /// <summary>
    /// One circuit source (panel, node or assembly) with the circuits fed from it, used to group
    /// circuits in the reports.
    /// </summary>
    public class CircuitSource
    {
        public Guid DrawingId { get; set; }

        public string EntityHandle { get; set; } = string.Empty;
        public string PanelName { get; set; } = string.Empty;

        public string NodeName { get; set; } = string.Empty;

        /// <summary>
        /// Type of source ("Panel", "Node", "Assembly")
        /// </summary>
        public string PartType { get; set; } = string.Empty;

        /// <summary>
        /// Part number of the source device
        /// </summary>
        public string SourceDevicePartNo { get; set; } = string.Empty;

        /// <summary>
        /// List of circuits associated with this source
        /// </summary>
        public List<CircuitReportData> Circuits { get; set; } = new List<CircuitReportData>();
    }

    /// <summary>
    /// Calculation data for circuit reports
    /// </summary>
    public class CircuitCalculationData
    {
        /// <summary>
        /// Starting voltage of the circuit
        /// </summary>
        public double StartVoltage { get; set; }

        /// <summary>
        /// Total voltage drop in volts
        /// </summary>
        public double TotalVoltageDrop { get; set; }

        /// <summary>
        /// Total voltage drop as percentage
        /// </summary>
        public double TotalVoltageDropPercent { get; set; }

        /// <summary>
        /// Minimum voltage at any device in the circuit
        /// </summary>
        public double MinVoltage { get; set; }

        /// <summary>
        /// Total current in the circuit (amps)
        /// </summary>
        public double TotalCircuitCurrent { get; set; }

        /// <summary>
        /// Total length of the circuit (feet)
        /// </summary>
        public double TotalLength { get; set; }

        /// <summary>
        /// Total resistance of the circuit (ohms)
        /// </summary>
        public double TotalResistance { get; set; }

        /// <summary>
        /// Number of connections/devices in the circuit
        /// </summary>
        public int ConnectionCount { get; set; }

        /// <summary>
        /// Spare current capacity (amps)
        /// </summary>
        public double SpareCircuitCurrent { get; set; }

        /// <summary>
        /// Spare current capacity as percentage
        /// </summary>
        public double SpareCircuitCurrentPercent { get; set; }

        /// <summary>
        /// Total watts load
        /// </summary>
        public double TotalCircuitWatts { get; set; }

        /// <summary>
        /// Spare watts capacity
        /// </summary>
        public double SpareCircuitWatts { get; set; }

        /// <summary>
        /// Spare watts as percentage
        /// </summary>
        public double SpareCircuitWattsPercent { get; set; }

        /// <summary>
        /// Maximum watts allowed by the card
        /// </summary>
        public double CardWattLimit { get; set; }
    }

    /// <summary>
    /// Cable information
    /// </summary>
    public class CableInfo
    {
        /// <summary>
        /// Cable ID
        /// </summary>
        public Guid CableId { get; set; }

        /// <summary>
        /// Cable friendly name
        /// </summary>
        public string CableFriendlyName { get; set; } = string.Empty;

        /// <summary>
        /// Cable resistance in milliohms per foot
        /// </summary>
        public decimal? ResistanceMft { get; set; }

        /// <summary>
        /// Wire gauge (AWG)
        /// </summary>
        public int? AWG { get; set; }

    }

    /// <summary>
    /// Card summary information
    /// </summary>
    public class CardSummary
    {
        /// <summary>
        /// Total card standby current (amps)
        /// </summary>
        public double TotalCardStandbyCurrent { get; set; }

        /// <summary>
        /// Total card required current (amps)
        /// </summary>
        public double TotalCardRequiredCurrent { get; set; }

        /// <summary>
        /// Total card watts
        /// </summary>
        public double TotalCardWatts { get; set; }

    }

    /// <summary>
    /// Circuit information
    /// </summary>
    public class CircuitInfo
    {
        /// <summary>
        /// Identity fields of one circuit as read from the database; the nullable values stay null
        /// where the source has no row or value.
        /// </summary>
        public Guid CircuitId { get; set; }

        public string? CircuitName { get; set; }

        public Guid? AssemblyConfigurationId { get; set; }

        public bool? UsePowerLimitedCurrent { get; set; }

        public decimal? PowerLimitedStandbyCurrent { get; set; }

        public decimal? CurrentLimit { get; set; }

        public string? NodeName { get; set; }

        public string? PanelName { get; set; }

        public Guid? CardDeviceId { get; set; }

        /// <summary>
        /// Card ratings used for the card totals. A null here means no limit value is available,
        /// not a limit of zero.
        /// </summary>
        public decimal? MaxCardAmps { get; set; }

        public decimal? MaxCardWatts { get; set; }
    }

    /// <summary>
    /// Circuit report data
    /// </summary>
    public class CircuitReportData
    {
        /// <summary>
        /// Entity handle from the drawing
        /// </summary>
        public string EntityHandle { get; set; } = string.Empty;

        /// <summary>
        /// Circuit ID
        /// </summary>
        public Guid CircuitId { get; set; }

        /// <summary>
        /// Drawing ID
        /// </summary>
        public Guid? DrawingId { get; set; }

        /// <summary>
        /// Circuit name
        /// </summary>
        public string CircuitName { get; set; } = string.Empty;

        /// <summary>
        /// Panel name the circuit belongs to
        /// </summary>
        public string PanelName { get; set; } = string.Empty;

        /// <summary>
        /// Node name the circuit belongs to
        /// </summary>
        public string NodeName { get; set; } = string.Empty;

        /// <summary>
        /// Type of circuit source ("Panel", "Node", "Assembly")
        /// </summary>
        public string PartType { get; set; } = string.Empty;

        /// <summary>
        /// Source name ("SourceNodeName:SourceDeviceName" or "SourcePanelName:SourceDeviceName")
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// Maximum current allowed for the circuit (amps)
        /// </summary>
        public double CurrentLimit { get; set; }

        /// <summary>
        /// Minimum voltage requirement
        /// </summary>
        public double MinVoltage { get; set; }

        /// <summary>
        /// Warning voltage threshold
        /// </summary>
        public double? WarnVoltage { get; set; }

        /// <summary>
        /// Current threshold for balancing (amps)
        /// </summary>
        public double CurrentThreshhold { get; set; }

        /// <summary>
        /// Assembly configuration ID for assembly-based circuits
        /// </summary>
        public Guid? AssemblyConfigurationId { get; set; }

        /// <summary>
        /// Cable ID used for the circuit
        /// </summary>
        public Guid? CableId { get; set; }

        /// <summary>
        /// Card current limit (amps)
        /// </summary>
        public double CardCurrentLimit { get; set; }

        /// <summary>
        /// Card part number
        /// </summary>
        public string? CardPartNo { get; set; }
    }
}

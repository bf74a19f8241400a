/*
 * Holds computed results for one circuit: start voltage, total drop and drop percent, minimum
 * voltage, total current, length and resistance, and connection count. It also holds the spare
 * current, watt figures and card watt limit.
 */
namespace BelveTix.Reports.Circuit.Models
{
public class CircuitCalculationData
        {
            public double StartVoltage { get; set; }
            public double TotalVoltageDrop { get; set; }
            public double TotalVoltageDropPercent { get; set; }
            public double MinVoltage { get; set; }
            public double TotalCircuitCurrent { get; set; }
            public double TotalLength { get; set; }
            public double TotalResistance { get; set; }
            public int ConnectionCount { get; set; }
            public double SpareCircuitCurrent { get; set; }
            public double SpareCircuitCurrentPercent { get; set; }
            public double TotalCircuitWatts { get; set; }
            public double SpareCircuitWatts { get; set; }
            public double SpareCircuitWattsPercent { get; set; }
            public double CardWattLimit { get; set; }
        }
}

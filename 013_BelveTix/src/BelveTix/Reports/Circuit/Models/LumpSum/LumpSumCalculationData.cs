/*
 * Holds one circuit's voltage-drop results: start and minimum voltage, drop in volts and percent,
 * current, length, resistance, connection count and spare current.
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumCalculationData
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
}

/*
 * Describes one part line in a battery calculation: part number, description, quantity, standby
 * and alarm current, and an assembly-part flag.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcComponent
{
    public string PartNo { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int Quantity { get; set; }

    public decimal StandbyCurrent { get; set; }

    public decimal AlarmCurrent { get; set; }

    public bool IsAssemblyPart { get; set; }
}

/*
 * One component line of an assembly: part number, description, quantity, and optional standby and
 * alarm currents for battery calculation.
 */
namespace BelveTix.Data.Interfaces;

public class AssemblyComponentInfo
{
    public Guid AssemblyId { get; set; }
    public int Quantity { get; set; }
    public string PartNo { get; set; }
    public string Description { get; set; }
    public decimal? BatteryCalcCurrentStdby { get; set; }
    public decimal? BatteryCalcCurrentAlarm { get; set; }
}

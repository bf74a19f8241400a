/*
 * Holds one panel's battery calculation, located by drawing id and entity handle. It carries
 * components, circuits, total standby and alarm currents, boost lines, required amp-hours, and
 * battery sizing results, including box capacities.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcRow
{
    public Guid DrawingId { get; set; }

    public string EntityHandle { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string PartNo { get; set; } = string.Empty;

    public string PartType { get; set; } = string.Empty;

    public List<BatteryCalcComponent> Components { get; set; } = new List<BatteryCalcComponent>();

    public List<BatteryCalcCircuit> Circuits { get; set; } = new List<BatteryCalcCircuit>();

    /// <summary>
    /// The currents and required amp-hours are decimals, while battery sizes and box capacities are
    /// doubles, so comparing them needs an explicit cast.
    /// </summary>
    public decimal TotalStandbyCurrent { get; set; }

    public decimal TotalAlarmCurrent { get; set; }

    public List<BatteryCalcBoostLine> BoostLines { get; set; } = new List<BatteryCalcBoostLine>();

    public decimal RequiredAmpHours { get; set; }

    /// <summary>
    /// Nullable, like `BatteryQuantity`, so a row can carry no chosen size.
    /// </summary>
    public double? RecommendedBatterySize { get; set; }

    public List<double> AvailableBatterySizes { get; set; } = new List<double>();

    public int? BatteryQuantity { get; set; }

    public bool ExceedsChargingCapacity { get; set; }

    public bool RequiresExternalBatteryBox { get; set; }

    public List<double> BatteryBoxCapacities { get; set; } = new List<double>();
}

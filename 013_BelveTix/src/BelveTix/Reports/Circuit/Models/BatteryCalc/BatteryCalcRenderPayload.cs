/*
 * Wraps battery-calculation rows for rendering, pairing each row with its own formatting options
 * so items can differ in settings.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public sealed class BatteryCalcRenderPayload
{
    public List<BatteryCalcRenderItem> Items { get; set; } = [];
}

public sealed class BatteryCalcRenderItem
{
    public Models.BatteryCalc.BatteryCalcRow Data { get; set; } = new();

    public BatteryCalcFormattingOptions Options { get; set; } = new();
}

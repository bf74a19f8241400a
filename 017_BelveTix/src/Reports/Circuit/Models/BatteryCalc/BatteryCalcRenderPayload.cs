using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    /// <summary>
    /// Renderer input for the battery calculation report — a concrete, serializable
    /// payload of the data rows and the report's formatting options.
    /// </summary>
    public sealed class BatteryCalcRenderItem
    {
        /// <summary>
        /// Each item carries its own options so the renderer needs nothing besides this payload.
        /// </summary>
        public BatteryCalcRow Data { get; set; } = new BatteryCalcRow();
        public BatteryCalcFormattingOptions Options { get; set; } = new BatteryCalcFormattingOptions();
    }

    public sealed class BatteryCalcRenderPayload
    {
        public List<BatteryCalcRenderItem> Items { get; set; } = new List<BatteryCalcRenderItem>();
    }
}

using System.Collections.Generic;

namespace BelveTix.Reports.Device.Models
{
    /// <summary>
    /// Typed render input for device data tables.
    /// </summary>
    public sealed class DeviceReportRenderPayload
    {
        /// <summary>
        /// Gets or sets the render mode for this payload.
        /// </summary>
        public DeviceReportVariant Variant { get; set; }
        /// <summary>
        /// Parent device rows to render.
        /// </summary>
        public List<DeviceReportRow> Devices { get; set; } = new List<DeviceReportRow>();

        /// <summary>
        /// Component rows to render for assembly worksheets.
        /// </summary>
        public List<DeviceReportRow> AssemblyComponents { get; set; }

        /// <summary>
        /// Mapped assembly component rows keyed by parent device id.
        /// </summary>
        public Dictionary<string, List<DeviceReportRow>> AssemblyComponentsByDeviceId { get; set; } = new Dictionary<string, List<DeviceReportRow>>();

        /// <summary>
        /// Formatting options and the worksheet base name are never null by default. An instance
        /// left unset carries default formatting and an empty base name. AssemblyComponents, by
        /// contrast, has no initializer and starts out null. Code that reads it must allow for the
        /// null value, even when Devices and the per-device component dictionary are populated.
        /// </summary>
        public DeviceReportFormattingOptions Options { get; set; } = new DeviceReportFormattingOptions();
        public string WorksheetBaseName { get; set; } = string.Empty;
    }
}

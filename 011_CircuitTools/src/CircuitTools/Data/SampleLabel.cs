using System;

namespace CircuitTools.Data
{
    /// <summary>
    /// Sample label with device info for testing
    /// </summary>
    public class SampleLabel
    {
        /// <summary>
        /// Identifies the device the label belongs to.
        /// </summary>
        public Guid DeviceId { get; set; }
        public string DeviceLabel { get; set; }
        /// <summary>
        /// Both wire ends are optional and may be null.
        /// </summary>
        public string? WireFrom { get; set; }
        public string? WireTo { get; set; }
    }
}

using System;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Data object containing device validation flags.
    /// </summary>
    public class DeviceValidationData
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = null!;
        /// <summary>
        /// Null means the flag has not been computed, as opposed to a computed false.
        /// </summary>
        public bool? DynHasUnconnectedDeviceTypes { get; set; }
        public bool? DynHasNoAssignedDeviceTypes { get; set; }
    }
}

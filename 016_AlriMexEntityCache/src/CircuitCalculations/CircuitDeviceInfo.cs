using System;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Represents a device within a circuit with its position and connection info.
    /// </summary>
    public class CircuitDeviceInfo
    {
        public Guid CircuitDeviceId { get; set; }
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;

        public int Sequence { get; set; }
        public bool IsOrigin { get; set; }
        public bool IsEol { get; set; }

        // Connection info
        public Guid? ConnectionTypeId { get; set; }
        public string? ConnectionTypeName { get; set; }

        // Device info
        public Guid? DeviceId { get; set; }
        public string? PartNo { get; set; }
        public string? Description { get; set; }
        public bool AllowsPassthrough { get; set; }

        // Addressing
        public int AddressQuantity { get; set; } = 1;

        // Passthrough info
        public bool IsPassthroughDevice { get; set; }
        /// <summary>
        /// Set only when another circuit originates at this device and its device table allows
        /// passthrough; otherwise stays null.
        /// </summary>
        public Guid? OutputCircuitId { get; set; }
        public string? OutputCircuitName { get; set; }
    }
}

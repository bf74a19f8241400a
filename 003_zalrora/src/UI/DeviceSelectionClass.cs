namespace zalrora.UI
{
    /// <summary>
    /// Device Selection Class
    /// Represents the device selection state and properties for device selection operations.
    /// </summary>
    public class DeviceSelectionClass
    {
        /// <summary>
        /// AutoCAD entity handle as string for the selected device
        /// </summary>
        private string _EntityHandle;

        /// <summary>
        /// Drawing GUID identifier for the drawing containing the device
        /// </summary>
        private System.Guid _DrawingId;

        /// <summary>
        /// Gets or sets the AutoCAD entity handle as string for the selected device
        /// </summary>
        public string EntityHandle
        {
            // Stored as given; null and empty handles are not rejected.
            get => _EntityHandle;
            set => _EntityHandle = value;
        }

        /// <summary>
        /// Gets or sets the Drawing GUID identifier for the drawing containing the device
        /// </summary>
        public System.Guid DrawingId
        {
            // Defaults to Guid.Empty when never set.
            get => _DrawingId;
            set => _DrawingId = value;
        }
    }
}

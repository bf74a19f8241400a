using System.Collections.Generic;
using System.Linq;

namespace zalrora.UI
{
    /// <summary>
    /// Data structure to hold device success information for display
    /// </summary>
    public class DeviceSuccessInfo
    {
        /// <summary>
        /// Device ID of the added device
        /// </summary>
        private string _DeviceId = string.Empty;

        /// <summary>
        /// Device name of the added device
        /// </summary>
        private string _DeviceName = string.Empty;

        /// <summary>
        /// Manufacturer of the added device
        /// </summary>
        private string _Manufacturer = string.Empty;

        /// <summary>
        /// Category of the added device
        /// </summary>
        private string _Category = string.Empty;

        /// <summary>
        /// Gets or sets the device ID of the added device
        /// </summary>
        public string DeviceId
        {
            get => _DeviceId;
            set => _DeviceId = value;
        }

        /// <summary>
        /// Gets or sets the device name of the added device
        /// </summary>
        public string DeviceName
        {
            get => _DeviceName;
            set => _DeviceName = value;
        }

        /// <summary>
        /// Gets or sets the manufacturer of the added device
        /// </summary>
        public string Manufacturer
        {
            get => _Manufacturer;
            set => _Manufacturer = value;
        }

        /// <summary>
        /// Gets or sets the category of the added device
        /// </summary>
        public string Category
        {
            get => _Category;
            set => _Category = value;
        }

        /// <summary>
        /// Gets the formatted display name for the device
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Empty or null fields are skipped so no label appears without a value.
                var parts = new List<string>();
                
                if (!string.IsNullOrEmpty(DeviceName))
                    parts.Add(DeviceName);
                
                if (!string.IsNullOrEmpty(Manufacturer))
                    parts.Add($"Manufacturer: {Manufacturer}");
                    
                if (!string.IsNullOrEmpty(Category))
                    parts.Add($"Category: {Category}");
                
                // Example: name "Smoke 1", manufacturer "Acme", no category gives "Smoke 1 |
                // Manufacturer: Acme (ID: 42)" for DeviceId "42".
                var displayInfo = parts.Count > 0 ? string.Join(" | ", parts) : "No additional information";
                
                // The ID suffix is always appended, even when DeviceId is empty, giving "(ID: )".
                return $"{displayInfo} (ID: {DeviceId})";
            }
        }

        /// <summary>
        /// Returns a string representation of the device success information
        /// </summary>
        /// <returns>The formatted display name</returns>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}

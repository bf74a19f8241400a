namespace BelveTix.Reports.Device.Models
{
    /// <summary>
    /// Specifies the type of device report variant being generated.
    /// </summary>
    public enum DeviceReportVariant
    {
        /// <summary>
        /// Device Legend variant (FireCAD.Reports.DeviceLegend).
        /// Uses Manufacturer labels from ManufacturerManufacturer models.
        /// </summary>
        DeviceLegend,

        /// <summary>
        /// Bill of Material variant (FireCAD.Reports.BillOfMaterial).
        /// Uses Vendor labels from ManufacturerVendor models.
        /// </summary>
        BillOfMaterial
    }
}

/*
 * Names the two device report variants: device legend and bill of material.
 */
namespace BelveTix.Reports.Device.Models;

public enum DeviceReportVariant
{
    DeviceLegend,
    BillOfMaterial
}

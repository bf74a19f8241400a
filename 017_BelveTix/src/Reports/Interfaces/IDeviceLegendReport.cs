using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for device legend report generation.
    /// Extends the device report functionality specifically for FireCAD.Reports Device Legend templates.
    /// </summary>
    public interface IDeviceLegendReport
    {
        /// <summary>
        /// Generates the device legend report worksheet with column customization.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing device data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <returns>The generated report worksheet.</returns>
        ReportWorksheet GenerateLegendWorksheet(
            WorkingDbModel db,
            DeviceReportQueryOptions queryOptions,
            DeviceReportFormattingOptions formattingOptions);

        /// <summary>
        /// Gets device and assembly component data for legend report without generating the full worksheet.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing device data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <returns>Tuple containing parent device data, assembly component data, and assembly component grouping.</returns>
        (List<DeviceReportRow> DeviceData, List<DeviceReportRow> AssemblyComponentData, Dictionary<string, List<DeviceReportRow>> AssemblyComponentsByGrouping)
            GetLegendData(
                WorkingDbModel db,
                DeviceReportQueryOptions queryOptions,
                DeviceReportFormattingOptions formattingOptions);
    }
}

using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.Reports.Interfaces
{
    /// <summary>
    /// Interface for Bill of Material device report generation.
    /// Extends the device report functionality specifically for FireCAD.Reports Bill of Material templates.
    /// </summary>
    public interface IBillOfMaterialReport
    {
        /// <summary>
        /// Generates the Bill of Material device report worksheet.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing device data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <returns>The generated report worksheet.</returns>
        ReportWorksheet GenerateBillOfMaterialWorksheet(
            WorkingDbModel db,
            DeviceReportQueryOptions queryOptions,
            DeviceReportFormattingOptions formattingOptions);

        /// <summary>
        /// Gets device and assembly component data for Bill of Material report without generating the full worksheet.
        /// </summary>
        /// <param name="db">The database working model.</param>
        /// <param name="queryOptions">Options for filtering and processing device data.</param>
        /// <param name="formattingOptions">Options for formatting the report output.</param>
        /// <returns>Tuple containing parent device data, assembly component data, and assembly component grouping.</returns>
        (List<DeviceReportRow> DeviceData, List<DeviceReportRow> AssemblyComponentData, Dictionary<string, List<DeviceReportRow>> AssemblyComponentsByGrouping)
            GetBillOfMaterialData(
                WorkingDbModel db,
                DeviceReportQueryOptions queryOptions,
                DeviceReportFormattingOptions formattingOptions);
    }
}

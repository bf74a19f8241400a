using BelveTix.Reports.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace BelveTix.Reports.Device.Models
{
    /// <summary>
    /// Controls how device data is loaded and ordered before report rendering.
    /// </summary>
    public class DeviceReportQueryOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether existing devices should be included. Default value is true.
        /// </summary>
        public bool IncludeExistingParts { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether assembly devices should also produce component rows. Default value is true.
        /// </summary>
        public bool IncludeAssemblyComponents { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether component rows should be appended after all parent rows. Default value is true.
        /// </summary>
        public bool PlaceAssemblyComponentsLast { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether rows must have legend exclusion disabled. Default value is true.
        /// </summary>
        public bool EnforceExcludeFromLegend { get; set; } = true;

        /// <summary>
        /// Gets or sets the output columns requested by the caller.
        /// </summary>
        public List<ReportColumn> ReportColumns { get; set; } = new List<ReportColumn>();

        /// <summary>
        /// Optional explicit parent handle filter.
        /// </summary>
        public List<string> HandlesList { get; set; }

        /// <summary>
        /// Optional explicit drawing GUID filter.
        /// </summary>
        public Guid DrawingGuid { get; set; }

        /// <summary>
        /// Default query options for color fingerprint generation
        /// </summary>
        public static DeviceReportQueryOptions FingerprintQueryOptions = new DeviceReportQueryOptions
        {
            ReportColumns = new List<ReportColumn>
            {
                new ReportColumn
                {
                    // The fingerprint preset asks for only three columns: device type,
                    // manufacturer and device handle. Every other option keeps its default, so
                    // existing parts and assembly components are included, components come after
                    // parents, and legend exclusion is enforced. The preset is a static field
                    // holding one shared instance, so any caller that changes it changes it for
                    // every later fingerprint query. Copy it before adjusting columns or flags.
                    // QueryColumnName values are qualified as table and column, such as
                    // DEVICES.MG_HANDLE, while ColumnName is the header shown to the user.
                    QueryColumnName = "DEVICE_TYPES.DT_NAME",
                    ColumnName = "Device Type"
                },
                new ReportColumn
                {
                    QueryColumnName = "MANUFACTURERS.MAN_NAME",
                    ColumnName = "Manufacturer"
                },
                new ReportColumn
                {
                    QueryColumnName = "DEVICES.MG_HANDLE",
                    ColumnName = "Device Handle"
                }
            }
        };

    }

}

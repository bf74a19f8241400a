/*
 * Holds a query that joins device count detail rows to their BOM header, and a method that turns
 * such rows, as DeviceRow objects, into one BomFile. Header fields are taken from the first row
 * alone. Devices are collapsed by name, shape handle and style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Serilog;
using System.Text.Json;
using SytaRa.VectorDb;
using SytaRa.VectorDb.Json;

namespace SytaRa
{
    public static class AnalyticsHelper
    {
        /// <summary>
        /// The LEFT JOIN keeps detail rows that have no header, and their header columns come back
        /// null. COALESCE turns a missing bom_id into an empty string. WITH (NOLOCK) reads without
        /// shared locks, so uncommitted rows can appear.
        /// </summary>
        public static readonly FormattableString Sql = $@"
SELECT
    COALESCE(b.bom_id, '') AS bom_id,
    b.bom_name,
    b.project_zip_code,
    b.project_city,
    b.project_state,
    b.construction_type,
    b.occupancy_classification,
    b.project_type,
    b.vertical,
    d.device_name,
    d.device_qty,
    d.shape_handle,
    d.cset_color,
    d.cset_style AS utype,
    d.cset_id,
    d.layer
FROM
    [dbo].[device_count_details] d WITH (NOLOCK)
LEFT JOIN
    [dbo].[device_count_header] b WITH (NOLOCK)
    ON d.bom_id = b.bom_id;
";
        public static BomFile CreateBomFile(List<VectorDb.Json.DeviceRow> result)
        {
            // An empty list gives a default BomFile with nothing set.
            if (!result.Any())
            {
                return new BomFile();
            }

            var first = result.First();

            var bomFile = new BomFile
            {
                BomId = Guid.TryParse(first.BomId, out var bomId) ? bomId : Guid.Empty,
                BomName = first.BomName,
                ProjectZipCode = first.ProjectZipCode ?? string.Empty,
                ProjectCity = first.ProjectCity ?? string.Empty,
                ProjectState = first.ProjectState ?? string.Empty,
                ConstructionType = first.ConstructionType ?? string.Empty,
                OccupancyClassification = first.OccupancyClassification ?? string.Empty,
                ProjectType = first.ProjectType ?? string.Empty,
                Vertical = first.Vertical ?? string.Empty,
                Devices = result
                    .GroupBy(r => new { r.DeviceName, r.ShapeHandle, r.UType })
                    .Select(g =>
                    {
                        // Only the first row of each group is kept. Two rows with the same name,
                        // handle and style and quantities 2 and 3 give Qty 2, not 5.
                        var r = g.First();

                        return new Device
                        {
                            DeviceName = r.DeviceName,
                            Qty = r.DeviceQty,
                            ObjectHandle = r.ShapeHandle,
                            UType = r.UType,
                            Layer = r.Layer,
                            chartColorRGB = r.CsetColor,
                            ChartLineType = r.CsetId
                        };
                    })
                    .ToList()
            };

            return bomFile;
        }
    }
}

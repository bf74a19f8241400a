/*
 * Turns flat device rows into the nested IxtaTo payload and translates FireCAD category names into
 * IxtaTo ones along the way. Sql holds a chained CTE query that joins a project's default panels
 * to their circuits and devices. PanelsPayload drops PanelDeviceRow entries without a zone, groups
 * the rest by zone and then circuit, and calls MapCategoryToIxtaTo for each device's category. The
 * category table and the logger are static and read-only, and every call shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRa
{
    public static class IxtaToIntegrationHelper
    {
        /// <summary>
        /// Mapping misses, blank categories and skipped rows are reported here as warnings instead
        /// of stopping the payload from being built.
        /// </summary>
        private static readonly Serilog.ILogger _logger = 
            Serilog.Log.ForContext(typeof(IxtaToIntegrationHelper));

        // Dictionary mapping FireCAD category names to IxtaTo categories
        private static readonly System.Collections.Generic.Dictionary<string, string> _categoryMappings = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
        /* ---- Multicast EWE names ---- */
        ["Alarm mültecast"]             = "Megafon",
        ["Anons mültecast"]             = "Megafon",
        ["Megafon mültecast"]           = "Megafon",
        ["Damper panel"]                = "Megafon",
        ["Yükseltici panel"]            = "Megafon",
        ["Input unit (16 AI) mültecast"]= "Input unit,16AI",
        ["Input unit (8 AI) mültecast"] = "Input unit,16AI",
        ["Input unit (4 AI) mültecast"] = "Input unit,16AI",
        ["Input unit (2 AI) mültecast"] = "Input unit 2AI",
        ["Input unit (IO) mültecast"]   = "Input unit 2AI",
        ["Output unit (16 IO) mültecast"]= "Output unit 16IO",
        ["Output unit (12 IO) mültecast"]= "Output unit 16IO",
        ["Output unit (8 IO) mültecast"] = "Output unit 16IO",
        ["Output unit (4 O) mültecast"]  = "Output unit 16IO",
        ["Input unit (16 AI)"]          = "Input unit,16AI",
        ["Input unit (2 AI)"]           = "Input unit 2AI",
        ["Output unit (16 O)"]          = "Output unit 16O",
        ["Tuşlu panel"]                 = "Repeater",
        ["Asenkron ara tuşlu panel"]    = "Repeater",
        ["LOP ekran"]                   = "BMZ",

        /* ---- Custom FireCAD names ---- */
        ["DedektörBlockWithBase"]      = "DedektörBlockWithBase",
        ["ManuelIhbarButonuBlock"]     = "ManuelIhbarButonuBlock",
        ["SmoodsAlarm"]                = "SmoodsAlarm",
        ["SmoodsTahliye"]              = "SmoodsTahliye",
        ["TestEdge"]                   = "TestEdge",
        ["TestNode"]                   = "TestNode",
        ["TestYonlendirme"]            = "TestYonlendirme",
        ["Yangın Anons Panel"]         = "Yangın Anons Panel",
        ["Yangın Tuşlu Panel"]         = "Yangın Tuşlu Panel",
        ["Yönlendirme Panel"]          = "Yönlendirme Panel",

        /* ---- Normal FireCAD names ---- */
        ["Dedektörler"]                = "DedektörBlockWithBase",
        ["Manuel DP"]                  = "ManuelIhbarButonuBlock",
        ["Alarm hoparloru"]            = "SmoodsAlarm",
        ["Anons hoparlörü"]            = "Megafon",
        ["Tahliye hoparlörü"]          = "SmoodsTahliye",
        ["DKM"]                        = "TestEdge",
        ["Anons denetim devresi"]      = "TestNode",
        ["TestNode"]                   = "TestNode",
        ["Mesnet"]                     = "TestYonlendirme",
        ["Yangın Anons Panel"]         = "Megafon",
        ["Yangın Tuşlu Panel"]         = "Repeater",
        ["Yönlendirme Panel"]          = "TestYonlendirme",
        ["Alarm flaşörü"]              = "SmoodsAlarm",
        ["Işıklı yönlendirme levhası"] = "SmoodsTahliye",
        ["Monitör girişi"]             = "ManuelIhbarButonuBlock",
        ["Gösterge paneli"]            = "ManuelIhbarButonuBlock",
        ["IO ara tuşlu panel"]         = "TestEdge",
        ["Seslendirme devre testi ünitesi"] = "TestYonlendirme",
        ["Arıza izleme"]               = "TestYonlendirme",
        ["Topraklama"]                 = "TestYonlendirme",
        ["Anahtar devre testi"]        = "TestYonlendirme",
        ["Monitör girişi (CAN)"]       = "ManuelIhbarButonuBlock",
        };

        /// <summary>
        /// Each CTE extends the previous one. Phase0 keeps the project's panels whose link is
        /// flagged as the default device list, Phase1 adds their circuits and uses the circuit
        /// address as circuit_name, Phase2 adds circuit-device links with quantity, and Phase3
        /// joins the device details. Because every join is inner, a panel with no circuits or a
        /// circuit with no devices yields no rows. The doubled braces leave a literal '{0}' in
        /// quotes in the format text, so this FormattableString carries no arguments.
        /// </summary>
        public static readonly FormattableString Sql = $@"WITH
Phase0 AS (
    -- initial proj and panel (infra/projects & panels) grabing those info
    SELECT
        p.id AS project_id,
        p.name AS project_name,
        pa.id AS panel_id,
        pa.name_24 AS panel_name,
        SUBSTRING(p.cloud_storage_id::text, '[^/]+$') AS XmlId
    FROM infra.projects p
    INNER JOIN infra.project_panels pp ON p.id = pp.project_id
    INNER JOIN infra.panels pa ON pp.panel_id = pa.id
    WHERE p.id = '{{0}}' AND pp.is_default_device_list = true
),
Phase1 AS (
    -- concat circuits with panel
    SELECT
        p0.panel_id,
        p0.panel_name,
        c.id AS circuit_id,
        c.address AS circuit_name -- ad circuit name
    FROM Phase0 p0
    INNER JOIN infra.panel_circuits pc ON p0.panel_id = pc.panel_id
    INNER JOIN infra.circuits c ON pc.circuit_id = c.id
),
Phase2 AS (
    -- concat circuit device  
    SELECT
        pc.panel_id,
        pc.panel_name,
        pc.circuit_id,
        pc.circuit_name,
        cd.device_id,
        cd.quantity -- if circuit have multiple device
    FROM infra.circuit_devices cd
    INNER JOIN Phase1 pc ON cd.circuit_id = pc.circuit_id
),
Phase3 AS (
    SELECT
        p2.panel_id,
        p2.panel_name,
        p2.circuit_id,
        p2.circuit_name,
        d.id AS device_id,
        d.quantity AS device_quantity,
        d.part_number,
        d.manufacturer_name,
        d.category_name,
        d.address,
        d.zone,
        d.location
    FROM Phase2 p2
    INNER JOIN infra.devices d ON p2.device_id = d.id -- burada lazim olan her device
)
SELECT *
FROM Phase3
";

        /// <summary>
        /// The lookup ignores case through the table's OrdinalIgnoreCase comparer. The table is
        /// filled with indexer assignments, so a key listed twice keeps its last value: 'Yangın
        /// Anons Panel' ends as 'Megafon', 'Yangın Tuşlu Panel' as 'Repeater' and 'Yönlendirme
        /// Panel' as 'TestYonlendirme'.
        /// </summary>
        public static string MapCategoryToIxtaTo(string fireCadCategory)
        {
            // Check if the category is null or empty
            if (string.IsNullOrWhiteSpace(fireCadCategory))
            {
                // Null, empty and whitespace-only input all give an empty string. PanelsPayload
                // turns a null category into an empty one before calling, so every such device
                // logs this warning.
                _logger.Warning("FireCAD category is null or empty");
                return string.Empty;
            }

            // Try to find a matching IxtaTo category
            if (_categoryMappings.TryGetValue(fireCadCategory, out string? ixtaToCategory))
            {
                // This comparison is ordinal and case-sensitive, unlike the lookup. An identity
                // entry such as 'TestEdge' logs nothing, but 'testedge' still matches and logs
                // because it differs from the returned 'TestEdge'.
                if (fireCadCategory != ixtaToCategory)
                {
                    _logger.Debug("Category mapping: '{Original}' → '{Mapped}'", 
                        fireCadCategory, ixtaToCategory);
                }
                return ixtaToCategory;
            }
            else
            {
                // No mapping found - return original with warning
                _logger.Warning("No IxtaTo mapping found for category '{Category}', using original", 
                    fireCadCategory);
                // A name absent from the table comes back unchanged, so the payload can hold
                // categories outside the mapped set.
                return fireCadCategory;
            }
        }

        /// <summary>
        /// The result list must not be null, because result.Count would throw. The out list is
        /// filled before any grouping and holds, in input order, the rows whose Zone is null, empty
        /// or whitespace. Those rows never reach the payload.
        /// </summary>
        public static IpBomFile? PanelsPayload (
            List<PanelDeviceRow> result,
            out List<PanelDeviceRow> skippedDevices)
        {
            // Count total devices before any processing
            int totalInputDevices = result.Count;
            
            // Filter out devices with null/empty zones and track them
            var validDevices = result.Where(r => !string.IsNullOrWhiteSpace(r.Zone)).ToList();
            skippedDevices = result.Where(r => string.IsNullOrWhiteSpace(r.Zone)).ToList();
            int totalValidDevices = validDevices.Count;
            
            // Process valid devices only
            // Extract distinct panels
            var panelNames = validDevices
                .Select(r => r.Zone ?? string.Empty)
                .Distinct()
                .ToList();
            
            // Zone is the panel key here: each distinct non-blank zone becomes one IpPanel. The
            // default comparer is case-sensitive, so 'Z1' and 'z1' become two panels, and the ??
            // fallback cannot trigger after the zone filter.
            _logger.Information("Total devices from database: {Count}", totalInputDevices);
            
            if (skippedDevices.Count > 0)
            {
                _logger.Warning("Skipping {Count} devices with null/empty zone field", skippedDevices.Count);
            }
            
            _logger.Information("Processing {PanelCount} panels with {DeviceCount} total devices", 
                panelNames.Count, totalValidDevices);
            // Only this log line sorts panel names. GroupBy keeps first-appearance order, so the
            // payload's panels, circuits and devices follow the order of the input rows.
            _logger.Information("Panel breakdown: {Panels}", string.Join(", ", panelNames.OrderBy(p => p)));

            // Build hierarchy: Panel → Circuit → Devices
            var ipBomFile = new IpBomFile
            {
                Panels = validDevices.GroupBy(r => r.Zone ?? string.Empty)
                    .Select(panelGroup => new IpPanel
                    {
                        PanelName = panelGroup.Key,
                        Circuits = panelGroup.GroupBy(d => d.CircuitName ?? "Unknown Circuit")
                            .Select(circuitGroup => new IpCircuit
                            {
                                CircuitName = circuitGroup.Key,
                                Devices = circuitGroup.Select(d => new IpDevice
                                {
                                    Id = d.Id,
                                    PartNo = d.PartNumber ?? string.Empty,
                                    Category = MapCategoryToIxtaTo(d.Category ?? string.Empty),
                                    Manufacturer = d.ManufacturerName ?? string.Empty,
                                    Address = d.Address ?? string.Empty,
                                    Zone = d.Zone ?? string.Empty,
                                    Location = d.Location ?? string.Empty
                                }).ToList()
                            }).ToList()
                    }).ToList()
            };

            // For example, rows (Z1, C1), (Z1, C1), (Z1, null), (Z2, C2) plus one blank-zone row
            // give panel Z1 with circuit C1 holding two devices and 'Unknown Circuit' holding one,
            // and panel Z2 with C2 holding one device; the blank row goes to skippedDevices.
            // Missing string fields become empty strings, and each device's Zone repeats its panel
            // name.
            return ipBomFile;
        }
    }
}

/*
 * Turns circuit data held in a ProjectCache into DataTable reports: a device schedule for one or
 * several circuits, a flattened circuit tree, per-circuit summaries and a voltage-drop table. Each
 * public method first requires a non-null cache, then pulls its input from the cache's device,
 * summary or hierarchy views and either hands it to a private builder or fills the table itself.
 * The builders add all columns first and then one row per input item, so the options that decide
 * which columns exist must also decide which cells are written. Column names come from Texts, so
 * one key such as TotalVoltageDrop names a column in several report shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using System.Data;
using jalnenex.workingdb;

namespace AlriMex.ReportEngine.Generators
{
    /// <summary>
    /// Generator für Stromkreis-Übersichtsberichte auf Basis des ProjectCache.
    /// Unterstützt einzelne Stromkreise, mehrere Stromkreise oder den gesamten Stromkreis-Baum.
    /// </summary>
    public class CircuitScheduleReportGenerator
    {
        private readonly WorkingDbModel _context;
        /// <summary>
        /// Sole data source for every report; the constructor accepts null here, and the check is
        /// deferred to each Generate method.
        /// </summary>
        private readonly ProjectCache _cache;

        /// <summary>
        /// Initialisiert einen neuen Circuit Schedule Report Generator
        /// </summary>
        /// <param name="context">Datenbankkontext</param>
        /// <param name="cache">ProjectCache mit Stromkreis-Informationen</param>
        public CircuitScheduleReportGenerator(WorkingDbModel context, ProjectCache cache)
        {
            _context = context;
            _cache = cache;
        }

        /// <summary>
        /// Generiert einen Stromkreis-Plan für einen einzelnen Stromkreis
        /// </summary>
        /// <param name="circuitId">Die GUID des Stromkreises</param>
        /// <param name="options">Konfigurationsoptionen für den Bericht</param>
        /// <returns>DataTable mit Stromkreis-Plan-Daten</returns>
        public DataTable GenerateCircuitSchedule(Guid circuitId, CircuitReportOptions options)
        {
            // Checked before any cache access, so a missing cache gives this
            // InvalidOperationException instead of a NullReferenceException on the next line.
            if (_cache == null)
                throw new InvalidOperationException(
                    "ProjectCache ist nicht verfügbar. Der Stromkreis-Bericht kann ohne ProjectCache nicht generiert werden.");

            // Batch-Operation: Hole gesamten Stromkreis mit allen Details
            var circuitDevices = _cache.CircuitDeviceData.GetCircuitDevices(circuitId);
            // The summary may be null; CreateScheduleReport then falls back to looking up the
            // circuit name for each device row.
            var circuitSummary = _cache.CircuitSummary.GetCircuitSummary(circuitId);

            return CreateScheduleReport(circuitDevices, circuitSummary, options);
        }

        /// <summary>
        /// Generiert einen Stromkreis-Plan für mehrere Stromkreise
        /// </summary>
        /// <param name="circuitIds">Liste der Stromkreis-GUIDs</param>
        /// <param name="options">Konfigurationsoptionen für den Bericht</param>
        /// <returns>DataTable mit Stromkreis-Plan-Daten</returns>
        public DataTable GenerateMultiCircuitSchedule(List<Guid> circuitIds, CircuitReportOptions options)
        {
            if (_cache == null)
                throw new InvalidOperationException(
                    "ProjectCache ist nicht verfügbar. Der Stromkreis-Bericht kann ohne ProjectCache nicht generiert werden.");

            // Devices from all requested circuits go into one list, so the result is a single
            // table rather than one per circuit.
            var allCircuitDevices = new List<CircuitDeviceData>();
            var allSummaries = new List<CircuitSummary>();

            // Devices are appended circuit by circuit in list order; a duplicated id adds its
            // devices twice, an empty list gives a table with columns but no rows, and a null list
            // throws when iterated.
            foreach (var circuitId in circuitIds)
            {
                var circuitDevices = _cache.CircuitDeviceData.GetCircuitDevices(circuitId);
                allCircuitDevices.AddRange(circuitDevices);

                // Summary für jeden Stromkreis abrufen
                var circuitSummary = _cache.CircuitSummary.GetCircuitSummary(circuitId);
                if (circuitSummary != null)
                    allSummaries.Add(circuitSummary);
            }

            // With no summary passed, each row's name comes from GetCircuitName for that device's
            // own CircuitId. CreateScheduleReport sorts the combined list by Sequence only, and
            // OrderBy is stable, so circuits interleave: circuit A with sequences 1,2 and B with
            // 1,2 yield rows A1, B1, A2, B2.
            return CreateScheduleReport(allCircuitDevices, null, options);
        }

        /// <summary>
        /// Generiert einen hierarchischen Stromkreis-Übersichtsbericht: Stromkreise mit ihren Geräten
        /// und Durchgangsgeräten, je Stromkreis-Ebene.
        /// </summary>
        /// <param name="options">Konfiguration für den Bericht</param>
        /// <returns>DataTable mit hierarchischen Stromkreis-Informationen</returns>
        public DataTable GenerateHierarchyReport(CircuitReportOptions options)
        {
            if (_cache == null)
                throw new InvalidOperationException(
                    "ProjectCache ist nicht verfügbar. Der Hierarchie-Bericht kann ohne ProjectCache nicht generiert werden.");

            // Each tuple becomes exactly one output row; ToList enumerates the cache's hierarchy
            // once before the table is built.
            var flatHierarchy = _cache.CircuitHierarchy.GetFlatHierarchyWithDevices().ToList();

            return CreateHierarchyReport(flatHierarchy, options);
        }

        /// <summary>
        /// Generiert einen Stromkreis-Zusammenfassungsbericht
        /// </summary>
        /// <param name="circuitIds">Liste der Stromkreis-GUIDs (null für alle)</param>
        /// <returns>DataTable mit Stromkreis-Zusammenfassungsdaten</returns>
        public DataTable GenerateCircuitSummaryReport(List<Guid> circuitIds = null)
        {
            if (_cache == null)
                throw new InvalidOperationException(
                    "ProjectCache ist nicht verfügbar. Der Stromkreis-Zusammenfassungsbericht kann ohne ProjectCache nicht generiert werden.");

            // Null means all circuits, but an empty list means none and gives an empty table. Ids
            // whose summary comes back null are dropped, and a duplicated id yields a duplicate
            // row.
            var summaries = circuitIds != null
                ? circuitIds.Select(id => _cache.CircuitSummary.GetCircuitSummary(id)).Where(s => s != null)
                : _cache.CircuitSummary.GetAllCircuitSummaries();

            // ToList runs the lazy Select, so each summary is fetched once before the builder
            // sorts them.
            return CreateSummaryReport(summaries.ToList());
        }

        /// <summary>
        /// Generiert einen Spannungsabfall-Bericht für einen Stromkreis
        /// </summary>
        /// <param name="circuitId">Die GUID des Stromkreises</param>
        /// <returns>DataTable mit Spannungsabfall-Analyse</returns>
        public DataTable GenerateVoltageDropReport(Guid circuitId)
        {
            if (_cache == null)
                throw new InvalidOperationException(
                    "ProjectCache ist nicht verfügbar. Der Spannungsabfall-Bericht kann ohne ProjectCache nicht generiert werden.");

            // Devices flagged IsOrigin are left out. Rows follow Sequence, so each row's drop
            // builds on the row before it.
            var circuitDevices = _cache.CircuitDeviceData.GetCircuitDevices(circuitId)
                .Where(d => !d.IsOrigin) // Nur lokale Geräte für Spannungsabfall-Berechnung
                .OrderBy(d => d.Sequence)
                .ToList();

            // Fixed column set, independent of any options; values are rounded per column below,
            // whereas the schedule report writes its voltage-drop values unrounded.
            var dataTable = new DataTable();

            // Spalten für Spannungsabfall-Analyse
            dataTable.Columns.Add(Texts.Sequence, typeof(int));
            dataTable.Columns.Add(Texts.PartNo, typeof(string));
            dataTable.Columns.Add(Texts.Description, typeof(string));
            dataTable.Columns.Add(Texts.LengthFromPrevious, typeof(decimal));
            dataTable.Columns.Add(Texts.ResistanceFromPrevious, typeof(decimal));
            dataTable.Columns.Add(Texts.CurrentAtDevice, typeof(decimal));
            dataTable.Columns.Add(Texts.VoltageDropFromPrevious, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalVoltageDrop, typeof(decimal));
            dataTable.Columns.Add(Texts.VoltageAtDevice, typeof(decimal));
            dataTable.Columns.Add(Texts.VoltageDropPercent, typeof(decimal));
            dataTable.Columns.Add(Texts.OverLimit, typeof(bool));

            // One row per remaining device in Sequence order; if no device remains, the table has
            // its columns but no rows.
            foreach (var device in circuitDevices)
            {
                var row = dataTable.NewRow();
                row[Texts.Sequence] = device.Sequence;
                row[Texts.PartNo] = device.PartNo;
                row[Texts.Description] = device.Description;
                // Rounding is for display: 2 decimals for length, voltage and percent, 4 for
                // resistance, 3 for current and drops. Math.Round without a mode rounds midpoints
                // to the nearest even digit.
                row[Texts.LengthFromPrevious] = Math.Round(device.LengthFromPrevious, 2);
                row[Texts.ResistanceFromPrevious] = Math.Round(device.ResistanceFromPrevious, 4);
                // Uses EffectiveCurrentAtDevice, not the RequiredCurrent that the schedule report
                // shows as temporary current.
                row[Texts.CurrentAtDevice] = Math.Round(device.EffectiveCurrentAtDevice, 3);
                row[Texts.VoltageDropFromPrevious] = Math.Round(device.VoltageDropFromPrevious, 3);
                row[Texts.TotalVoltageDrop] = Math.Round(device.TotalVoltageDrop, 3);
                row[Texts.VoltageAtDevice] = Math.Round(device.VoltageAtDevice, 2);
                row[Texts.VoltageDropPercent] = Math.Round(device.VoltageDropPercent, 2);
                // Copied from the cache as is, not derived from the rounded percent in this row.
                row[Texts.OverLimit] = device.IsOverVoltageDropLimit;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        #region Private Methods

        /// <summary>
        /// Erstellt einen Stromkreis-Plan-Bericht aus Stromkreis-Geräten
        /// </summary>
        private DataTable CreateScheduleReport(List<CircuitDeviceData> circuitDevices, CircuitSummary summary,
            CircuitReportOptions options)
        {
            // Eleven base columns are always added, then up to five optional groups in a fixed
            // order; with a default CircuitReportOptions every group except wirepath is on. The
            // same flags are read again for each row, so a group's columns and its cell writes
            // must stay under the same flag, because writing a cell whose column was not added
            // throws ArgumentException. A null options object throws at the first flag read.
            var dataTable = new DataTable();

            dataTable.Columns.Add(Texts.CircuitId, typeof(string));
            dataTable.Columns.Add(Texts.CircuitName, typeof(string));
            dataTable.Columns.Add(Texts.Sequence, typeof(int));
            dataTable.Columns.Add(Texts.MasterSequence, typeof(int));
            dataTable.Columns.Add(Texts.OriginDevice, typeof(bool));
            dataTable.Columns.Add(Texts.EolDevice, typeof(bool));
            dataTable.Columns.Add(Texts.Branch, typeof(int));
            dataTable.Columns.Add(Texts.DeviceId, typeof(string));
            dataTable.Columns.Add(Texts.PartNo, typeof(string));
            dataTable.Columns.Add(Texts.Description, typeof(string));
            dataTable.Columns.Add(Texts.Manufacturer, typeof(string));

            // Standortspalten
            if (options.IncludeLocationInfo)
            {
                dataTable.Columns.Add(Texts.Location, typeof(string));
                dataTable.Columns.Add(Texts.Building, typeof(string));
                dataTable.Columns.Add(Texts.Floor, typeof(string));
            }

            // Adress-Informationen (SubAddressing)
            if (options.IncludeAddressInfo)
            {
                dataTable.Columns.Add(Texts.NumberInGroup, typeof(int));
                dataTable.Columns.Add(Texts.ApplySubAddressing, typeof(bool));
            }

            // Strom-/Watt-Info-Spalten
            if (options.IncludePowerInfo)
            {
                dataTable.Columns.Add(Texts.RequiredWatts, typeof(decimal));
                dataTable.Columns.Add(Texts.StandbyCurrent, typeof(decimal));
                dataTable.Columns.Add(Texts.TemporaryCurrent, typeof(decimal));
                dataTable.Columns.Add(Texts.WattString, typeof(string));
                dataTable.Columns.Add(Texts.CandelaString, typeof(string));
                dataTable.Columns.Add(Texts.DecibelString, typeof(string));
            }

            // Spannungsabfall-Spalten
            if (options.IncludeVoltageDropInfo)
            {
                // The first three use Schedule-prefixed names, while the last three reuse the keys
                // of the voltage-drop report, and TotalVoltageDrop also appears in the summary
                // report.
                dataTable.Columns.Add(Texts.ScheduleLengthFromPrevious, typeof(decimal));
                dataTable.Columns.Add(Texts.ScheduleResistanceFromPrevious, typeof(decimal));
                dataTable.Columns.Add(Texts.ScheduleVoltageDropFromPrevious, typeof(decimal));
                dataTable.Columns.Add(Texts.TotalVoltageDrop, typeof(decimal));
                dataTable.Columns.Add(Texts.VoltageAtDevice, typeof(decimal));
                dataTable.Columns.Add(Texts.VoltageDropPercent, typeof(decimal));
            }

            // Kabelwege-Informationen
            if (options.IncludeWirepathInfo)
            {
                dataTable.Columns.Add(Texts.HasWirepathFromPrevious, typeof(bool));
                dataTable.Columns.Add(Texts.HasWirepathToNext, typeof(bool));
            }

            // Daten befüllen
            foreach (var device in circuitDevices.OrderBy(d => d.Sequence))
            {
                var row = dataTable.NewRow();

                row[Texts.CircuitId] = device.CircuitId.ToString();
                // A non-null summary supplies the name for every row; if the summary or its name
                // is null, GetCircuitName looks it up for this row and gives an empty string when
                // the circuit is not found.
                row[Texts.CircuitName] = summary?.CircuitName ?? GetCircuitName(device.CircuitId);
                row[Texts.Sequence] = device.Sequence;
                row[Texts.MasterSequence] = device.MasterSequence;
                row[Texts.OriginDevice] = device.IsOrigin;
                row[Texts.EolDevice] = device.IsEol;
                // A missing branch number is written as 0, so no branch and branch 0 look the same
                // in the report.
                row[Texts.Branch] = device.BranchNo ?? 0;
                row[Texts.DeviceId] = device.DeviceId.ToString();
                row[Texts.PartNo] = device.PartNo;
                row[Texts.Description] = device.Description;
                row[Texts.Manufacturer] = device.Manufacturer;

                // Location data
                if (options.IncludeLocationInfo)
                {
                    row[Texts.Location] = device.LocationString;
                    row[Texts.Building] = device.BuildingString;
                    row[Texts.Floor] = device.FloorString;
                }

                if (options.IncludeAddressInfo)
                {
                    // NumberInGroup is filled from AddressQuantity.
                    row[Texts.NumberInGroup] = device.AddressQuantity;
                    row[Texts.ApplySubAddressing] = device.ApplySubAddressing;
                }

                if (options.IncludePowerInfo)
                {
                    row[Texts.RequiredWatts] = device.RequiredWatts;
                    row[Texts.StandbyCurrent] = device.StandbyCurrent;
                    // The TemporaryCurrent column carries the device's RequiredCurrent.
                    row[Texts.TemporaryCurrent] = device.RequiredCurrent;
                    row[Texts.WattString] = device.WattString;
                    row[Texts.CandelaString] = device.CandelaString;
                    row[Texts.DecibelString] = device.DecibelString;
                }

                if (options.IncludeVoltageDropInfo)
                {
                    // Written unrounded, unlike the same quantities in the voltage-drop report.
                    row[Texts.ScheduleLengthFromPrevious] = device.LengthFromPrevious;
                    row[Texts.ScheduleResistanceFromPrevious] = device.ResistanceFromPrevious;
                    row[Texts.ScheduleVoltageDropFromPrevious] = device.VoltageDropFromPrevious;
                    row[Texts.TotalVoltageDrop] = device.TotalVoltageDrop;
                    row[Texts.VoltageAtDevice] = device.VoltageAtDevice;
                    row[Texts.VoltageDropPercent] = device.VoltageDropPercent;
                }

                if (options.IncludeWirepathInfo)
                {
                    row[Texts.HasWirepathFromPrevious] = device.HasWirepathFromPrevious;
                    row[Texts.HasWirepathToNext] = device.HasWirepathToNext;
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Erstellt einen hierarchischen Bericht mit Stromkreisbaum-Informationen
        /// </summary>
        private DataTable CreateHierarchyReport(
            List<(CircuitHierarchyNode Node, CircuitDeviceInfo Device)> flatHierarchy,
            CircuitReportOptions options)
        {
            // Rows are emitted in the order of the cache's flat hierarchy; nothing here re-sorts
            // or groups them, so the tree layout depends on that list.
            var dataTable = new DataTable();

            dataTable.Columns.Add(Texts.CircuitLevel, typeof(int));
            dataTable.Columns.Add(Texts.CircuitPath, typeof(string));
            dataTable.Columns.Add(Texts.CircuitName, typeof(string));
            dataTable.Columns.Add(Texts.CircuitId, typeof(string));
            dataTable.Columns.Add(Texts.OriginDevicePartNo, typeof(string));
            dataTable.Columns.Add(Texts.RowType, typeof(string));
            dataTable.Columns.Add(Texts.DevicePartNo, typeof(string));
            dataTable.Columns.Add(Texts.DeviceDescription, typeof(string));
            dataTable.Columns.Add(Texts.Sequence, typeof(int));
            dataTable.Columns.Add(Texts.IsPassthrough, typeof(bool));
            dataTable.Columns.Add(Texts.OutputCircuit, typeof(string));

            // The tuple is split so each pair yields one row: circuit columns from the node,
            // device columns from the device when present.
            foreach (var (node, device) in flatHierarchy)
            {
                var row = dataTable.NewRow();

                row[Texts.CircuitLevel] = node.CircuitLevel;
                row[Texts.CircuitPath] = node.CircuitPath;
                row[Texts.CircuitName] = node.CircuitName;
                row[Texts.CircuitId] = node.CircuitId.ToString();
                row[Texts.OriginDevicePartNo] = node.CircuitOriginPartNo;

                // A null device marks the row for the circuit itself; its device columns stay
                // DBNull and show blank, while IsPassthrough gets false rather than DBNull.
                if (device == null)
                {
                    // Stromkreis-Zeile ohne Gerät
                    row[Texts.RowType] = Texts.RowTypeCircuit;
                    row[Texts.DevicePartNo] = DBNull.Value;
                    row[Texts.DeviceDescription] = DBNull.Value;
                    row[Texts.Sequence] = DBNull.Value;
                    row[Texts.IsPassthrough] = false;
                    row[Texts.OutputCircuit] = DBNull.Value;
                }
                else
                {
                    row[Texts.RowType] = Texts.RowTypeDevice;
                    // Null device strings become empty strings, so in these columns DBNull appears
                    // only on circuit rows.
                    row[Texts.DevicePartNo] = device.PartNo ?? string.Empty;
                    row[Texts.DeviceDescription] = device.Description ?? string.Empty;
                    row[Texts.Sequence] = device.Sequence;
                    row[Texts.IsPassthrough] = device.IsPassthroughDevice;
                    row[Texts.OutputCircuit] = device.OutputCircuitName ?? string.Empty;
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Erstellt einen einfachen Stromkreis-Übersichtsbericht (ohne Baum-Informationen)
        /// </summary>
        private DataTable CreateSummaryReport(List<CircuitSummary> summaries)
        {
            // One flat row per summary with no tree columns; HasPassthroughParent is the only
            // column that relates a circuit to another.
            var dataTable = new DataTable();

            dataTable.Columns.Add(Texts.CircuitId, typeof(string));
            dataTable.Columns.Add(Texts.CircuitName, typeof(string));
            dataTable.Columns.Add(Texts.OriginDevicePartNo, typeof(string));
            dataTable.Columns.Add(Texts.ConnectionCount, typeof(int));
            dataTable.Columns.Add(Texts.AddressCount, typeof(int));
            dataTable.Columns.Add(Texts.NominalVoltage, typeof(decimal));
            dataTable.Columns.Add(Texts.StartVoltage, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalStandbyCurrent, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalTemporaryCurrent, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalWatts, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalLength, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalResistance, typeof(decimal));
            dataTable.Columns.Add(Texts.TotalVoltageDrop, typeof(decimal));
            dataTable.Columns.Add(Texts.EndVoltage, typeof(decimal));
            dataTable.Columns.Add(Texts.VoltageDropPercent, typeof(decimal));
            dataTable.Columns.Add(Texts.OverLimit, typeof(bool));
            dataTable.Columns.Add(Texts.Cable, typeof(string));
            dataTable.Columns.Add(Texts.HasPassthroughParent, typeof(bool));

            // Sorted by CircuitName with the default string comparer, which follows the current
            // culture and places null names first.
            foreach (var summary in summaries.OrderBy(s => s.CircuitName))
            {
                var row = dataTable.NewRow();

                row[Texts.CircuitId] = summary.CircuitId.ToString();
                row[Texts.CircuitName] = summary.CircuitName;
                // A missing origin part number or cable name becomes an empty string.
                row[Texts.OriginDevicePartNo] = summary.OriginPartNo ?? string.Empty;
                row[Texts.ConnectionCount] = summary.ConnectionCount;
                row[Texts.AddressCount] = summary.AddressCount;
                // Nominal and start voltage are written unrounded; the totals below are rounded
                // like the voltage-drop report, with watts to 2 decimals.
                row[Texts.NominalVoltage] = summary.NominalVoltage;
                row[Texts.StartVoltage] = summary.StartVoltage;
                row[Texts.TotalStandbyCurrent] = Math.Round(summary.TotalStandbyCurrent, 3);
                // The TotalTemporaryCurrent column carries TotalRequiredCurrent, matching the
                // RequiredCurrent-to-TemporaryCurrent mapping in the schedule report.
                row[Texts.TotalTemporaryCurrent] = Math.Round(summary.TotalRequiredCurrent, 3);
                row[Texts.TotalWatts] = Math.Round(summary.TotalWatts, 2);
                row[Texts.TotalLength] = Math.Round(summary.TotalLength, 2);
                row[Texts.TotalResistance] = Math.Round(summary.TotalResistance, 4);
                row[Texts.TotalVoltageDrop] = Math.Round(summary.TotalVoltageDrop, 3);
                row[Texts.EndVoltage] = Math.Round(summary.EndVoltage, 2);
                row[Texts.VoltageDropPercent] = Math.Round(summary.VoltageDropPercent, 2);
                row[Texts.OverLimit] = summary.IsOverVoltageDropLimit;
                row[Texts.Cable] = summary.CableName ?? string.Empty;
                row[Texts.HasPassthroughParent] = summary.HasPassthroughParent;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Holt den Stromkreis-Namen für eine gegebene GUID
        /// </summary>
        private string GetCircuitName(Guid circuitId)
        {
            // The null-conditional on _cache makes this return an empty string rather than throw,
            // as does a circuit not found or one without an entity or name. It is called once per
            // schedule row that lacks a summary name, so a circuit with n devices is looked up n
            // times.
            var circuit = _cache?.Circuits.Get(circuitId);
            return circuit?.Entity?.CircuitName ?? string.Empty;
        }

        #endregion
    }
}

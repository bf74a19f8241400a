using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;

namespace BelveTix.AutocadDrawing.Interfaces;

/// <summary>
/// Provides a unified set of methods to embed, retrieve, and modify report-related metadata
/// ("fingerprints") on AutoCAD drawing entities. Abstracting the fingerprinting logic into
/// a service centralizes how report worksheets, device rows, and embedded column/settings
/// information are stored in and read from the AutoCAD database.
/// </summary>
public interface IDrawingFingerprintService
{
    /// <summary>
    /// Embeds a fingerprint of a report worksheet into the specified AutoCAD table (DBObject).
    /// This typically includes column layout, generation settings, and any other relevant data.
    /// </summary>
    void SetReportFingerprint(DBObject tb, jalnenex.workingdb.WorkingDbModel dc, Transaction tr, ReportWorksheet reportWorksheet);

    /// <summary>
    /// Embeds a pre-constructed fingerprint into the specified AutoCAD table (DBObject).
    /// </summary>
    void SetReportFingerprint(DBObject tableEntity, Transaction transaction, ReportFingerprintInfo fingerprint);

    /// <summary>
    /// Retrieves any embedded report fingerprint from the specified DBObject (typically a table entity).
    /// </summary>
    ReportFingerprintInfo GetReportFingerprint(DBObject tableEntity);

    /// <summary>
    /// Retrieves the embedded report fingerprint of the table with the given ObjectId
    /// within a Database and Transaction.
    /// </summary>
    ReportFingerprintInfo GetReportFingerprint(Database db, Transaction transaction, ObjectId tableId);

    /// <summary>
    /// Finds all report tables of a specified report type (e.g., DeviceLegend, BillOfMaterial)
    /// within a database/transaction context. Useful for queries that target a particular report variant.
    /// </summary>
    List<ObjectId> FindReportTablesByType(Database db, Transaction transaction, ReportType reportType);

    /// <summary>
    /// Generates a deterministic integer hash ("fingerprint") of the device schedule inputs
    /// for the given circuits.
    /// This allows the application to detect when re-reading circuits/devices is unnecessary
    /// because only formatting options changed.
    /// </summary>
    /// <param name="workingDb">Top-level working database model.</param>
    /// <param name="circuitIds">Child circuit IDs for the report.</param>
    /// <returns>Integer fingerprint representing the full set of device/calculation inputs.</returns>
    int CalculateDeviceScheduleFingerprint(
        jalnenex.workingdb.WorkingDbModel workingDb,
        List<Guid> circuitIds);

    /// <summary>
    /// Calculates detailed fingerprints for device schedule reports, returning both the individual circuit fingerprints 
    /// and the combined fingerprint in a single pass to avoid duplicate data retrieval.
    /// </summary>
    /// <param name="workingDb">The working database model.</param>
    /// <param name="circuitIds">List of circuit IDs to include in the calculation.</param>
    /// <returns>A tuple containing (Fingerprint, DeviceCountPerCircuit dictionary).</returns>
    (int Fingerprint, Dictionary<Guid, int> DeviceCountPerCircuit) CalculateDeviceScheduleFingerprintDetailed(
        jalnenex.workingdb.WorkingDbModel workingDb,
        List<Guid> circuitIds);

    /// <summary>
    /// Generates a deterministic fingerprint hash for device report data including devices and assembly components.
    /// </summary>
    /// <param name="devices">The device data rows.</param>
    /// <param name="assemblyComponents">The assembly component data rows.</param>
    /// <returns>An integer fingerprint hash for the combined device report data.</returns>
    int CalculateDeviceReportFingerprint(
        List<DeviceReportRow> devices,
        List<DeviceReportRow> assemblyComponents);

    /// <summary>
    /// Generates a deterministic fingerprint hash for BatteryCalc report data and query options.
    /// This fingerprint captures all data that affects the report output, allowing detection of when
    /// a new report should be generated versus reusing an existing one.
    /// </summary>
    /// <param name="batteryCalcData">The battery calculation data row</param>
    /// <param name="queryOptions">The query options used for filtering and grouping data</param>
    /// <param name="alarmMinutes">The alarm duration in minutes</param>
    /// <returns>An integer fingerprint hash representing the current state of data and options</returns>
    int CalculateBatteryCalcFingerprint(BatteryCalcRow batteryCalcData, BatteryCalcQueryOptions queryOptions, int alarmMinutes);

    /// <summary>
    /// Generates a deterministic fingerprint hash for PanelSummary report data and query options.
    /// This fingerprint captures all data that affects the report output, allowing detection of when
    /// a new report should be generated versus reusing an existing one.
    /// </summary>
    /// <param name="panelSummaryData">The panel summary data row</param>
    /// <param name="queryOptions">The query options used for filtering and grouping data</param>
    /// <param name="alarmMinutes">The alarm duration in minutes</param>
    /// <returns>An integer fingerprint hash representing the current state of data and options</returns>
    int CalculatePanelSummaryFingerprint(PanelSummaryRow panelSummaryData, PanelSummaryQueryOptions queryOptions, int alarmMinutes);

    /// <summary>
    /// Calculates a deterministic fingerprint hash for LumpSum report data and query options.
    /// This fingerprint captures all data that affects the report output, allowing detection of when
    /// a new report should be generated versus reusing an existing one.
    /// </summary>
    /// <param name="lumpSumData">The lump sum data row</param>
    /// <param name="queryOptions">The query options used for filtering and grouping data</param>
    /// <returns>An integer fingerprint hash representing the current state of data and options</returns>
    int CalculateLumpSumFingerprint(LumpSumRow lumpSumData, LumpSumQueryOptions queryOptions);

    /// <summary>
    /// Generates a deterministic fingerprint for the lump sum summary report by combining individual circuit fingerprints.
    /// </summary>
    /// <param name="individualCircuitFingerprints">List of fingerprints for each circuit</param>
    /// <returns>Combined fingerprint representing the entire lump sum summary</returns>
    int CalculateLumpSumSummaryFingerprint(List<int> individualCircuitFingerprints);

    /// <summary>
    /// Generates a deterministic fingerprint hash for PointToPoint report data and query options.
    /// This fingerprint captures all data that affects the report output, allowing detection of when
    /// a new report should be generated versus reusing an existing one.
    /// </summary>
    /// <param name="pointToPointData">The point to point data row</param>
    /// <param name="queryOptions">The query options used for filtering and grouping data</param>
    /// <returns>An integer fingerprint hash representing the current state of data and options</returns>
    int CalculatePointToPointFingerprint(PointToPointRow pointToPointData, PointToPointQueryOptions queryOptions);

    /// <summary>
    /// Generates a deterministic fingerprint for the point to point summary report by combining individual circuit fingerprints.
    /// </summary>
    /// <param name="individualCircuitFingerprints">List of fingerprints for each circuit</param>
    /// <returns>Combined fingerprint representing the entire point to point summary</returns>
    int CalculatePointToPointSummaryFingerprint(List<int> individualCircuitFingerprints);

    /// <summary>
    /// Embeds riser device data into a block reference entity using centralized validation.
    /// </summary>
    /// <param name="blockReference">The block reference to embed data in</param>
    /// <param name="transaction">The current transaction</param>
    /// <param name="riserData">The riser device data to embed</param>
    void SetRiserDeviceData(BlockReference blockReference, Transaction transaction, RiserDeviceXData riserData);

    /// <summary>
    /// Retrieves riser device data from a block reference entity.
    /// </summary>
    /// <param name="blockReference">The block reference to read data from</param>
    /// <returns>The riser device data if found and valid, null otherwise</returns>
    RiserDeviceXData GetRiserDeviceData(BlockReference blockReference);

    /// <summary>
    /// Searches for riser devices by checking for embedded metadata rather than block names.
    /// </summary>
    /// <param name="db">The database to search in</param>
    /// <param name="tr">The transaction context</param>
    /// <returns>List of riser devices found in the drawing</returns>
    List<RiserDeviceXData> FindRiserDeviceElements(Database db, Transaction tr);

    /// <summary>
    /// Calculates a deterministic fingerprint for Decibel Loss report data including devices, query options, and circuit context.
    /// </summary>
    /// <param name="devices">The device data rows.</param>
    /// <param name="circuitData">The circuit context data.</param>
    /// <param name="queryOptions">The query options.</param>
    /// <returns>An integer fingerprint hash for the decibel loss data combination.</returns>
    int CalculateDecibelLossFingerprint(List<Data.Interfaces.DecibelLossDevice> devices, CircuitCalculationData circuitData, DecibelLossQueryOptions queryOptions);

    /// <summary>
    /// Calculates a deterministic fingerprint for the Decibel Loss Summary report by combining individual fingerprints.
    /// </summary>
    /// <param name="individualDecibelLossFingerprints">Collection of fingerprints for individual circuit decibel loss tables.</param>
    /// <returns>An integer fingerprint hash representing the entire summary set.</returns>
    int CalculateDecibelLossSummaryFingerprint(List<int> individualDecibelLossFingerprints);

    /// <summary>
    /// Calculates a deterministic fingerprint for Speaker Schedule report data including devices, query options, circuit context, and amplifier information.
    /// </summary>
    /// <param name="devices">The device data rows.</param>
    /// <param name="circuitData">The circuit context data.</param>
    /// <param name="queryOptions">The query options.</param>
    /// <returns>An integer fingerprint hash for the speaker schedule data combination.</returns>
    int CalculateSpeakerScheduleFingerprint(List<Reports.Circuit.Models.SpeakerSchedule.SpeakerScheduleDevice> devices, CircuitCalculationData circuitData, SpeakerScheduleQueryOptions queryOptions);

    /// <summary>
    /// Calculates a deterministic fingerprint for the Speaker Schedule Summary report by combining individual fingerprints.
    /// </summary>
    /// <param name="individualFingerprints">Collection of fingerprints for individual circuit speaker schedule tables.</param>
    /// <returns>An integer fingerprint hash representing the entire summary set.</returns>
    int CalculateSpeakerScheduleSummaryFingerprint(List<int> individualFingerprints);
}

/*
 * Loads the device rows of one circuit by running the EndPoints.GetDeviceDataForCircuit stored
 * procedure through a WorkingDbModel and copying each DataRow, column by column, into view
 * objects. The loaders come as sync and async pairs. The T5 pair first runs a separate SQL text
 * and also reads four voltage columns. The plain pair reads fewer columns and then passes its list
 * through ApplyAssemblySubPartOverrides, which edits rows in place from CacheHelper lookups, so
 * its results depend on what that cache returns at call time. The limited loader copies only
 * identity and display fields, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using jalnenex.workingdb;

namespace jalnenex.SQL
{
    public static class DataHelper
    {
        /// <summary>
        /// Columns read with a direct cast (Guid, int, bool) must be non-null in every row, because
        /// a DBNull there throws InvalidCastException and aborts the whole load. Columns read with
        /// `as` become null both for DBNull and for a value of another type, so a double in
        /// PrevLength would silently become null rather than fail. An empty result set gives an
        /// empty list.
        /// </summary>
        public static List<VwCircuitDeviceDataT5> GetCircuitDeviceDataExtSql(WorkingDbModel dc, Guid circuitId)
        {
            List<VwCircuitDeviceDataT5> list = new List<VwCircuitDeviceDataT5>();
            // Runs the SQL text held in Strings.DeviceDataForCircuitSql on the same model before
            // the procedure call and discards what it returns; only the second call's rows are
            // mapped.
            dc.DataTable(Strings.DeviceDataForCircuitSql);
            // The circuit id is passed as a SqlParameter rather than spliced into the command
            // text.
            DataTable sQLData = dc.DataTable("EXEC EndPoints.GetDeviceDataForCircuit @circuitId", new SqlParameter("@circuitId", circuitId));
            foreach (DataRow row in sQLData.Rows)
            {
                // Besides the columns the plain loader reads, this mapping also reads
                // DynVoltageDropFromPrevious, DynTotalVoltageDrop, DynStartVoltage and
                // DynVoltageAtDevice. If the result set lacks any named column, the DataRow
                // indexer throws ArgumentException. Rows keep the order the DataTable holds, and
                // no sub-part overrides are applied, so catalogue fields stay as the database
                // returned them.
                list.Add(new VwCircuitDeviceDataT5
                {
                    CircuitId = (Guid)row["CircuitId"],
                    Address = row["Address"] as string,
                    BranchCircuitDeviceId = row["BranchCircuitDeviceId"] as Guid?,
                    EntityHandle = row["EntityHandle"] as string,
                    CircuitDeviceId = (Guid)row["CircuitDeviceId"],
                    DeviceTypeId = row["DeviceTypeId"] as Guid?,
                    Sequence = (int)row["Sequence"],
                    IsOrigin = (bool)row["IsOrigin"],
                    IsEol = (bool)row["IsEol"],
                    LimitId = row["LimitId"] as Guid?,
                    TypeId = row["TypeId"] as Guid?,
                    DeviceId = (Guid)row["DeviceId"],
                    MasterSequence = (int)row["MasterSequence"],
                    OverrideLength = row["OverrideLength"] as bool?,
                    PrevLength = row["PrevLength"] as decimal?,
                    OverideAddress = row["OverideAddress"] as bool?,
                    BranchNo = row["BranchNo"] as int?,
                    DynNominalCircuitVoltage = row["DynNominalCircuitVoltage"] as decimal?,
                    DynWattString = row["DynWattString"] as string,
                    DynCandelaString = row["DynCandelaString"] as string,
                    DynDecibelString = row["DynDecibelString"] as string,
                    DynManufacturer = row["DynManufacturer"] as string,
                    DynPartNo = row["DynPartNo"] as string,
                    DynDescription = row["DynDescription"] as string,
                    DynExcludeFromReport = row["DynExcludeFromReport"] as bool?,
                    DynExcludeFromRiser = row["DynExcludeFromRiser"] as bool?,
                    DynLocationString = row["DynLocationString"] as string,
                    DynBuildingString = row["DynBuildingString"] as string,
                    DynFloorString = row["DynFloorString"] as string,
                    DynIsExisting = row["DynIsExisting"] as bool?,
                    DynHasWirepathFromPrevious = (int)row["DynHasWirepathFromPrevious"],
                    DrawingId = (Guid)row["DrawingId"],
                    DynHasWirepathToNext = (int)row["DynHasWirepathToNext"],
                    DynWattsAtDevice = row["DynWattsAtDevice"] as decimal?,
                    DynStandbyCurrentAtDevice = row["DynStandbyCurrentAtDevice"] as decimal?,
                    DynRequiredCurrentAtDevice = row["DynRequiredCurrentAtDevice"] as decimal?,
                    DynResistanceFromPrevious = row["DynResistanceFromPrevious"] as decimal?,
                    DynVoltageDropFromPrevious = row["DynVoltageDropFromPrevious"] as decimal?,
                    DynTotalVoltageDrop = row["DynTotalVoltageDrop"] as decimal?,
                    DynStartVoltage = row["DynStartVoltage"] as decimal?,
                    DynVoltageAtDevice = row["DynVoltageAtDevice"] as decimal?
                });
            }
            return list;
        }

        /// <summary>
        /// Async twin of GetCircuitDeviceDataExtSql, with the same two calls in the same order and
        /// the same mapping and null rules.
        /// </summary>
        public static async Task<List<VwCircuitDeviceDataT5>> GetCircuitDeviceDataExtSqlAsync(WorkingDbModel dc, Guid circuitId, System.Threading.CancellationToken token)
        {
            List<VwCircuitDeviceDataT5> list = new List<VwCircuitDeviceDataT5>();
            // Awaited to completion before the procedure call starts, keeping the order the sync
            // version uses.
            await dc.DataTableAsync(Strings.DeviceDataForCircuitSql);
            DataTable sQLData = await dc.DataTableAsync("EXEC EndPoints.GetDeviceDataForCircuit @circuitId", new SqlParameter("@circuitId", circuitId));
            foreach (DataRow row in sQLData.Rows)
            {
                list.Add(new VwCircuitDeviceDataT5
                {
                    CircuitId = (Guid)row["CircuitId"],
                    Address = row["Address"] as string,
                    BranchCircuitDeviceId = row["BranchCircuitDeviceId"] as Guid?,
                    EntityHandle = row["EntityHandle"] as string,
                    CircuitDeviceId = (Guid)row["CircuitDeviceId"],
                    DeviceTypeId = row["DeviceTypeId"] as Guid?,
                    Sequence = (int)row["Sequence"],
                    IsOrigin = (bool)row["IsOrigin"],
                    IsEol = (bool)row["IsEol"],
                    LimitId = row["LimitId"] as Guid?,
                    TypeId = row["TypeId"] as Guid?,
                    DeviceId = (Guid)row["DeviceId"],
                    MasterSequence = (int)row["MasterSequence"],
                    OverrideLength = row["OverrideLength"] as bool?,
                    PrevLength = row["PrevLength"] as decimal?,
                    OverideAddress = row["OverideAddress"] as bool?,
                    BranchNo = row["BranchNo"] as int?,
                    DynNominalCircuitVoltage = row["DynNominalCircuitVoltage"] as decimal?,
                    DynWattString = row["DynWattString"] as string,
                    DynCandelaString = row["DynCandelaString"] as string,
                    DynDecibelString = row["DynDecibelString"] as string,
                    DynManufacturer = row["DynManufacturer"] as string,
                    DynPartNo = row["DynPartNo"] as string,
                    DynDescription = row["DynDescription"] as string,
                    DynExcludeFromReport = row["DynExcludeFromReport"] as bool?,
                    DynExcludeFromRiser = row["DynExcludeFromRiser"] as bool?,
                    DynLocationString = row["DynLocationString"] as string,
                    DynBuildingString = row["DynBuildingString"] as string,
                    DynFloorString = row["DynFloorString"] as string,
                    DynIsExisting = row["DynIsExisting"] as bool?,
                    DynHasWirepathFromPrevious = (int)row["DynHasWirepathFromPrevious"],
                    DrawingId = (Guid)row["DrawingId"],
                    DynHasWirepathToNext = (int)row["DynHasWirepathToNext"],
                    DynWattsAtDevice = row["DynWattsAtDevice"] as decimal?,
                    DynStandbyCurrentAtDevice = row["DynStandbyCurrentAtDevice"] as decimal?,
                    DynRequiredCurrentAtDevice = row["DynRequiredCurrentAtDevice"] as decimal?,
                    DynResistanceFromPrevious = row["DynResistanceFromPrevious"] as decimal?,
                    DynVoltageDropFromPrevious = row["DynVoltageDropFromPrevious"] as decimal?,
                    DynTotalVoltageDrop = row["DynTotalVoltageDrop"] as decimal?,
                    DynStartVoltage = row["DynStartVoltage"] as decimal?,
                    DynVoltageAtDevice = row["DynVoltageAtDevice"] as decimal?
                });
            }
            return list;
        }

        /// <summary>
        /// Replaces catalogue fields on circuit rows whose device type resolves to a sub-part
        /// device table, editing the passed rows in place and returning nothing. A null list throws
        /// NullReferenceException from the foreach; an empty list does nothing.
        /// </summary>
        public static void ApplyAssemblySubPartOverrides(List<VwCircuitDeviceData> rows)
        {
            foreach (VwCircuitDeviceData row in rows)
            {
                // Origin rows and rows with no device type are left exactly as loaded, as are rows
                // whose type yields no sub-part table below.
                if (row.IsOrigin || !row.DeviceTypeId.HasValue)
                    continue;
                DeviceTable type = CacheHelper.GetEffectiveSubPartDeviceTable(row.DeviceTypeId);
                if (type == null)
                    continue;
                // Prefers the identity table found for this type and the row's current device,
                // falling back to the sub-part table itself when that lookup returns null. For
                // example, a row with type T and no identity match gets DeviceId, part number,
                // description and manufacturer all from T's sub-part table.
                DeviceTable dev = CacheHelper.GetIdentityDeviceTable(row.DeviceTypeId, CacheHelper.GetDeviceTable(row.DeviceId)) ?? type;
                // GetDeviceTable(row.DeviceId) above has already read the database's device id, so
                // the identity lookup sees the original device, not this replacement.
                row.DeviceId = dev.DeviceId;
                row.DynPartNo = dev.PartNo;
                row.DynDescription = dev.Description;
                row.DynManufacturer = CacheHelper.GetManufacturerName(dev.ManufacturerGuid);
                // Report and riser exclusion and address quantity always come from the sub-part
                // table `type`, even when `dev` is the identity table; only the four fields above
                // follow `dev`.
                row.DynExcludeFromReport = type.ExcludeFromReport;
                row.DynExcludeFromRiser = type.ExcludeFromRiser;
                row.DynAddressQty = type.AddressQuantity;
            }
        }

        /// <summary>
        /// Maps the same procedure without the preliminary SQL and without the four voltage columns
        /// the T5 loader reads. It then applies sub-part overrides, so DeviceId, DynPartNo,
        /// DynDescription and DynManufacturer in the returned rows can differ from the database
        /// values.
        /// </summary>
        public static List<VwCircuitDeviceData> GetCircuitDeviceDataSql(WorkingDbModel dc, Guid circuitId)
        {
            List<VwCircuitDeviceData> list = new List<VwCircuitDeviceData>();
            DataTable sQLData = dc.DataTable("EXEC EndPoints.GetDeviceDataForCircuit @circuitId", new SqlParameter("@circuitId", circuitId));
            foreach (DataRow row in sQLData.Rows)
            {
                list.Add(new VwCircuitDeviceData
                {
                    CircuitId = (Guid)row["CircuitId"],
                    Address = row["Address"] as string,
                    BranchCircuitDeviceId = row["BranchCircuitDeviceId"] as Guid?,
                    EntityHandle = row["EntityHandle"] as string,
                    CircuitDeviceId = (Guid)row["CircuitDeviceId"],
                    DeviceTypeId = row["DeviceTypeId"] as Guid?,
                    Sequence = (int)row["Sequence"],
                    IsOrigin = (bool)row["IsOrigin"],
                    IsEol = (bool)row["IsEol"],
                    LimitId = row["LimitId"] as Guid?,
                    TypeId = row["TypeId"] as Guid?,
                    DeviceId = (Guid)row["DeviceId"],
                    MasterSequence = (int)row["MasterSequence"],
                    OverrideLength = row["OverrideLength"] as bool?,
                    PrevLength = row["PrevLength"] as decimal?,
                    OverideAddress = row["OverideAddress"] as bool?,
                    BranchNo = row["BranchNo"] as int?,
                    DynNominalCircuitVoltage = row["DynNominalCircuitVoltage"] as decimal?,
                    DynWattString = row["DynWattString"] as string,
                    DynCandelaString = row["DynCandelaString"] as string,
                    DynDecibelString = row["DynDecibelString"] as string,
                    DynManufacturer = row["DynManufacturer"] as string,
                    DynPartNo = row["DynPartNo"] as string,
                    DynDescription = row["DynDescription"] as string,
                    DynExcludeFromReport = row["DynExcludeFromReport"] as bool?,
                    DynExcludeFromRiser = row["DynExcludeFromRiser"] as bool?,
                    DynLocationString = row["DynLocationString"] as string,
                    DynBuildingString = row["DynBuildingString"] as string,
                    DynFloorString = row["DynFloorString"] as string,
                    DynIsExisting = row["DynIsExisting"] as bool?,
                    DynHasWirepathFromPrevious = (int)row["DynHasWirepathFromPrevious"],
                    DrawingId = (Guid)row["DrawingId"],
                    DynHasWirepathToNext = (int)row["DynHasWirepathToNext"],
                    DynWattsAtDevice = row["DynWattsAtDevice"] as decimal?,
                    DynStandbyCurrentAtDevice = row["DynStandbyCurrentAtDevice"] as decimal?,
                    DynRequiredCurrentAtDevice = row["DynRequiredCurrentAtDevice"] as decimal?,
                    DynResistanceFromPrevious = row["DynResistanceFromPrevious"] as decimal?
                });
            }
            // Must follow the mapping loop, since the overrides read IsOrigin, DeviceTypeId and
            // DeviceId from the mapped rows and overwrite the catalogue fields just copied from
            // SQL.
            ApplyAssemblySubPartOverrides(list);
            return list;
        }

        /// <summary>
        /// Async twin of GetCircuitDeviceDataSql; only the query is awaited, and the mapping and
        /// override pass run synchronously once it returns.
        /// </summary>
        public static async Task<List<VwCircuitDeviceData>> GetCircuitDeviceDataSqlAsync(WorkingDbModel dc, Guid circuitId, System.Threading.CancellationToken token)
        {
            List<VwCircuitDeviceData> list = new List<VwCircuitDeviceData>();
            DataTable sQLData = await dc.DataTableAsync("EXEC EndPoints.GetDeviceDataForCircuit @circuitId", new SqlParameter("@circuitId", circuitId));
            foreach (DataRow row in sQLData.Rows)
            {
                list.Add(new VwCircuitDeviceData
                {
                    CircuitId = (Guid)row["CircuitId"],
                    Address = row["Address"] as string,
                    BranchCircuitDeviceId = row["BranchCircuitDeviceId"] as Guid?,
                    EntityHandle = row["EntityHandle"] as string,
                    CircuitDeviceId = (Guid)row["CircuitDeviceId"],
                    DeviceTypeId = row["DeviceTypeId"] as Guid?,
                    Sequence = (int)row["Sequence"],
                    IsOrigin = (bool)row["IsOrigin"],
                    IsEol = (bool)row["IsEol"],
                    LimitId = row["LimitId"] as Guid?,
                    TypeId = row["TypeId"] as Guid?,
                    DeviceId = (Guid)row["DeviceId"],
                    MasterSequence = (int)row["MasterSequence"],
                    OverrideLength = row["OverrideLength"] as bool?,
                    PrevLength = row["PrevLength"] as decimal?,
                    OverideAddress = row["OverideAddress"] as bool?,
                    BranchNo = row["BranchNo"] as int?,
                    DynNominalCircuitVoltage = row["DynNominalCircuitVoltage"] as decimal?,
                    DynWattString = row["DynWattString"] as string,
                    DynCandelaString = row["DynCandelaString"] as string,
                    DynDecibelString = row["DynDecibelString"] as string,
                    DynManufacturer = row["DynManufacturer"] as string,
                    DynPartNo = row["DynPartNo"] as string,
                    DynDescription = row["DynDescription"] as string,
                    DynExcludeFromReport = row["DynExcludeFromReport"] as bool?,
                    DynExcludeFromRiser = row["DynExcludeFromRiser"] as bool?,
                    DynLocationString = row["DynLocationString"] as string,
                    DynBuildingString = row["DynBuildingString"] as string,
                    DynFloorString = row["DynFloorString"] as string,
                    DynIsExisting = row["DynIsExisting"] as bool?,
                    DynHasWirepathFromPrevious = (int)row["DynHasWirepathFromPrevious"],
                    DrawingId = (Guid)row["DrawingId"],
                    DynHasWirepathToNext = (int)row["DynHasWirepathToNext"],
                    DynWattsAtDevice = row["DynWattsAtDevice"] as decimal?,
                    DynStandbyCurrentAtDevice = row["DynStandbyCurrentAtDevice"] as decimal?,
                    DynRequiredCurrentAtDevice = row["DynRequiredCurrentAtDevice"] as decimal?,
                    DynResistanceFromPrevious = row["DynResistanceFromPrevious"] as decimal?
                });
            }
            ApplyAssemblySubPartOverrides(list);
            return list;
        }

        /// <summary>
        /// Lightweight load that copies only CircuitId, EntityHandle, CircuitDeviceId, DrawingId
        /// and the watt and candela strings; every other property keeps its default and no
        /// overrides are applied. The same procedure runs, so only the copying is reduced, and the
        /// three Guid columns must still be non-null in every row.
        /// </summary>
        public static List<VwCircuitDeviceData> GetCircuitDeviceDataLimitedSql(WorkingDbModel dc, Guid circuitId)
        {
            List<VwCircuitDeviceData> list = new List<VwCircuitDeviceData>();
            DataTable sQLData = dc.DataTable("EXEC EndPoints.GetDeviceDataForCircuit @circuitId", new SqlParameter("@circuitId", circuitId));
            foreach (DataRow row in sQLData.Rows)
            {
                list.Add(new VwCircuitDeviceData
                {
                    CircuitId = (Guid)row["CircuitId"],
                    EntityHandle = row["EntityHandle"] as string,
                    CircuitDeviceId = (Guid)row["CircuitDeviceId"],
                    DynWattString = row["DynWattString"] as string,
                    DynCandelaString = row["DynCandelaString"] as string,
                    DrawingId = (Guid)row["DrawingId"],
                });
            }
            return list;
        }
    }
}

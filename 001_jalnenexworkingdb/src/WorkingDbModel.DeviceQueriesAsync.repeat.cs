/*
 * Runs raw SQL reads on the context's own connection and maps each result row into a result object
 * by column name. Each method opens the connection only when it finds it closed, and closes it in
 * its finally block only in that case. A connection the caller already holds open therefore stays
 * open. Parameters are bound by name, and a null argument is sent as DBNull. A result property is
 * set only when its column is in the result set and not NULL, so a column the query lacks never
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Returns one GetCompatibleDeviceResult for each row the command yields, filled from the
        /// Drawing_Id and EntityHandle columns when they are present. It prepares the connection,
        /// parameters and reader loop the same way as GetCompatibleDevice.
        /// </summary>
        public async Task<List<GetCompatibleDeviceResult>> GetConnectedDevice(global::System.Guid? deviceId, global::System.Guid? drawingId)
        {
            List<GetCompatibleDeviceResult> connectedDeviceResults = new List<GetCompatibleDeviceResult>();
            DbConnection dbConnection = this.Database.GetDbConnection();
            // Records whether this call opened the connection, so that the finally block closes
            // only a connection this method opened itself.
            bool shouldClose = false;
            if (dbConnection.State != ConnectionState.Open)
            {
                await dbConnection.OpenAsync();
                shouldClose = true;
            }
            try
            {
                using DbCommand dbCommand = dbConnection.CreateCommand();
                // The context's command timeout is used when one is set; otherwise the command
                // keeps the provider's default.
                dbCommand.CommandTimeout = (int)(this.Database.GetCommandTimeout() ?? dbCommand.CommandTimeout);
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = "";
                DbParameter deviceParameter = dbCommand.CreateParameter();
                deviceParameter.ParameterName = "EntityId";
                deviceParameter.Direction = ParameterDirection.Input;
                deviceParameter.DbType = DbType.Guid;
                // A null id reaches the server as SQL NULL rather than as a Guid.
                if (deviceId.HasValue)
                {
                    deviceParameter.Value = deviceId;
                }
                else
                {
                    deviceParameter.Size = -1;
                    deviceParameter.Value = DBNull.Value;
                }
                dbCommand.Parameters.Add(deviceParameter);
                DbParameter drawingParameter = dbCommand.CreateParameter();
                drawingParameter.ParameterName = "Drawing_Id";
                drawingParameter.Direction = ParameterDirection.Input;
                drawingParameter.DbType = DbType.Guid;
                if (drawingId.HasValue)
                {
                    drawingParameter.Value = drawingId;
                }
                else
                {
                    drawingParameter.Size = -1;
                    drawingParameter.Value = DBNull.Value;
                }
                dbCommand.Parameters.Add(drawingParameter);
                using DbDataReader reader = await dbCommand.ExecuteReaderAsync();
                {
                    // Column names are read once, so each row can test whether a column exists
                    // before calling GetOrdinal, which throws for a name the reader does not have.
                    string[] columns = Enumerable.Range(0, reader.FieldCount).Select((int i) => reader.GetName(i)).ToArray();
                    while (reader.Read())
                    {
                        GetCompatibleDeviceResult connectedDeviceResult = new GetCompatibleDeviceResult();
                        // Both the presence check and the null check must pass. A row whose
                        // Drawing_Id is NULL leaves DrawingId as the new object has it.
                        if (Enumerable.Contains(columns, "Drawing_Id") && !reader.IsDBNull(reader.GetOrdinal("Drawing_Id")))
                        {
                            // Convert.ChangeType returns a value that is already a Guid unchanged;
                            // a value of any other type throws InvalidCastException.
                            connectedDeviceResult.DrawingId = (Guid)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("Drawing_Id")), typeof(Guid));
                        }
                        if (Enumerable.Contains(columns, "EntityHandle") && !reader.IsDBNull(reader.GetOrdinal("EntityHandle")))
                        {
                            connectedDeviceResult.EntityHandle = (string)Convert.ChangeType(reader.GetValue(reader.GetOrdinal("EntityHandle")), typeof(string));
                        }
                        // Every row read adds one entry, even when both columns were absent or
                        // NULL, so the list length equals the number of rows.
                        connectedDeviceResults.Add(connectedDeviceResult);
                    }
                }
            }
            finally
            {
                // The reader and the command are disposed by their using declarations when the try
                // block exits, before this check runs. The connection is closed only if this call
                // opened it.
                if (shouldClose)
                {
                    dbConnection.Close();
                }
            }
            return connectedDeviceResults;
        }

        /// <summary>
        /// Lists the Drawing_Id and EntityHandle of every entity whose drawing differs from
        /// drawingId, one result per entity row.
        /// </summary>
        public async Task<List<GetCompatibleDeviceResult>> GetCompatibleDevice(global::System.Guid? deviceId, global::System.Guid? drawingId)
        {
            List<GetCompatibleDeviceResult> getCompatibleDeviceResults = new List<GetCompatibleDeviceResult>();
            DbConnection sqlConnection = this.Database.GetDbConnection();
            bool shouldClose = false;
            if (sqlConnection.State != ConnectionState.Open)
            {
                await sqlConnection.OpenAsync();
                shouldClose = true;
            }
            try
            {
                using DbCommand sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandTimeout = (int)(this.Database.GetCommandTimeout() ?? sqlCommand.CommandTimeout);
                sqlCommand.CommandType = CommandType.Text;
                // Under standard SQL comparison, Drawing_Id != NULL is never true, so a null
                // drawingId returns an empty list. Entities whose own Drawing_Id is NULL are
                // excluded for the same reason.
                sqlCommand.CommandText = "\r\nSELECT \r\n    e.[Drawing_Id],\r\n    e.[EntityHandle]\r\nFROM \r\n    jalnenex.Entities e\r\nWHERE \r\n    e.Drawing_Id != @Drawing_Id\r\n\r\n";
                DbParameter dbParameter = sqlCommand.CreateParameter();
                dbParameter.ParameterName = "EntityId";
                dbParameter.Direction = ParameterDirection.Input;
                dbParameter.DbType = DbType.Guid;
                if (deviceId.HasValue)
                {
                    dbParameter.Value = deviceId;
                }
                else
                {
                    dbParameter.Size = -1;
                    dbParameter.Value = DBNull.Value;
                }
                sqlCommand.Parameters.Add(dbParameter);
                DbParameter dbParameter2 = sqlCommand.CreateParameter();
                dbParameter2.ParameterName = "Drawing_Id";
                dbParameter2.Direction = ParameterDirection.Input;
                dbParameter2.DbType = DbType.Guid;
                if (drawingId.HasValue)
                {
                    dbParameter2.Value = drawingId;
                }
                else
                {
                    dbParameter2.Size = -1;
                    dbParameter2.Value = DBNull.Value;
                }
                sqlCommand.Parameters.Add(dbParameter2);
                using DbDataReader dr = await sqlCommand.ExecuteReaderAsync();
                {
                    // The same name check as in GetConnectedDevice lets a column missing from the
                    // result set leave its property untouched instead of throwing.
                    string[] lstColumns = Enumerable.Range(0, dr.FieldCount).Select((int i) => dr.GetName(i)).ToArray();
                    while (dr.Read())
                    {
                        GetCompatibleDeviceResult getCompatibleDeviceResult = new GetCompatibleDeviceResult();
                        if (Enumerable.Contains(lstColumns, "Drawing_Id") && !dr.IsDBNull(dr.GetOrdinal("Drawing_Id")))
                        {
                            getCompatibleDeviceResult.DrawingId = (Guid)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("Drawing_Id")), typeof(Guid));
                        }
                        if (Enumerable.Contains(lstColumns, "EntityHandle") && !dr.IsDBNull(dr.GetOrdinal("EntityHandle")))
                        {
                            getCompatibleDeviceResult.EntityHandle = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("EntityHandle")), typeof(string));
                        }
                        // Rows are kept in the order the server returns them. The query has no
                        // ORDER BY, so that order is not fixed between calls.
                        getCompatibleDeviceResults.Add(getCompatibleDeviceResult);
                    }
                }
            }
            finally
            {
                if (shouldClose)
                {
                    sqlConnection.Close();
                }
            }
            return getCompatibleDeviceResults;
        }

        /// <summary>
        /// Returns one row for each devicetypedevicetable link whose DeviceTypeId equals deviceId.
        /// Each row carries the assembly device a, the part device d, the part's manufacturer name,
        /// the link row's standby current, alarm current and battery flag, and QTY from the
        /// partstable row for that assembly and hexEntityHandle.
        /// </summary>
        public async Task<List<GetAssemblyPartSummaryDrawingIdEntityHandleResult>> GetAssemblyPartSummaryDrawingIdEntityHandle(global::System.Guid? deviceId, string hexEntityHandle)
        {
            List<GetAssemblyPartSummaryDrawingIdEntityHandleResult> getAssemblyPartSummaryDrawingIdEntityHandleResults = new List<GetAssemblyPartSummaryDrawingIdEntityHandleResult>();
            DbConnection sqlConnection = this.Database.GetDbConnection();
            bool shouldClose = false;
            if (sqlConnection.State != ConnectionState.Open)
            {
                await sqlConnection.OpenAsync();
                shouldClose = true;
            }
            try
            {
                using DbCommand sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandTimeout = (int)(this.Database.GetCommandTimeout() ?? sqlCommand.CommandTimeout);
                sqlCommand.CommandType = CommandType.Text;
                // Both joins to devicetable are inner, so a link whose assembly or part device is
                // missing yields no row. The manufacturer and partstable joins are left joins: a
                // part without a manufacturer, or a handle with no partstable row, still yields a
                // row with ManufacturerName or QTY NULL. Each partstable row matching the same
                // assembly and handle adds its own copy of the row. A null deviceId matches no
                // a.Id, so the list is empty.
                sqlCommand.CommandText = "\r\nSELECT \r\n    pt.QTY,\r\n    a.Manufacturer as AssemblyManufacturer,\r\n    a.Model as AssemblyPartNo,\r\n    a.Description as AssemblyDescription,\r\n    a.BlockId as AssemblyBlockId,\r\n    a.Id as AssemblyDeviceId,\r\n    m.Name as ManufacturerName,\r\n    d.Model as PartNo,\r\n    d.Description as [Description],\r\n    d.Id as DeviceId,\r\n    dt.StandbyCurrent as TotalStandbyCurrent,\r\n    dt.AlarmCurrent as TotalAlarmCurrent,\r\n    dt.IncludeInBatteryCalc as IncludeInBatteryCalc\r\nFROM \r\n    devicetypedevicetable dt\r\nINNER JOIN \r\n    devicetable a ON \r\n    a.Id = dt.DeviceTypeId\r\nINNER JOIN \r\n    devicetable d ON \r\n    d.Id = dt.DeviceTableId\r\nLEFT JOIN\r\n    manufacturer m ON \r\n    m.Id = d.Manufacturer \r\nLEFT JOIN\r\n    partstable pt ON \r\n    pt.DeviceId = a.Id AND pt.EntityHandle = @HexEntityHandle\r\nWHERE \r\n    a.Id = @DeviceId\r\n";
                DbParameter dbParameter = sqlCommand.CreateParameter();
                dbParameter.ParameterName = "DeviceId";
                dbParameter.Direction = ParameterDirection.Input;
                dbParameter.DbType = DbType.Guid;
                if (deviceId.HasValue)
                {
                    dbParameter.Value = deviceId;
                }
                else
                {
                    dbParameter.Size = -1;
                    dbParameter.Value = DBNull.Value;
                }
                sqlCommand.Parameters.Add(dbParameter);
                DbParameter dbParameter2 = sqlCommand.CreateParameter();
                dbParameter2.ParameterName = "HexEntityHandle";
                dbParameter2.Direction = ParameterDirection.Input;
                dbParameter2.DbType = DbType.String;
                // The handle parameter is declared with Size 16. A null handle is sent as SQL
                // NULL, and pt.EntityHandle = NULL never matches, so every QTY then comes back
                // NULL.
                dbParameter2.Size = 16;
                if (hexEntityHandle != null)
                {
                    dbParameter2.Value = hexEntityHandle;
                }
                else
                {
                    dbParameter2.Value = DBNull.Value;
                }
                sqlCommand.Parameters.Add(dbParameter2);
                using DbDataReader dr = await sqlCommand.ExecuteReaderAsync();
                {
                    // Column names are read once per call and reused for every row's presence
                    // checks.
                    string[] lstColumns = Enumerable.Range(0, dr.FieldCount).Select((int i) => dr.GetName(i)).ToArray();
                    while (dr.Read())
                    {
                        GetAssemblyPartSummaryDrawingIdEntityHandleResult getAssemblyPartSummaryDrawingIdEntityHandleResult = new GetAssemblyPartSummaryDrawingIdEntityHandleResult();
                        if (Enumerable.Contains(lstColumns, "QTY") && !dr.IsDBNull(dr.GetOrdinal("QTY")))
                        {
                            // ChangeType converts any IConvertible number to int, so a stored
                            // smallint or bigint 3 gives Qty 3. A value outside the int range
                            // throws OverflowException.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.Qty = (int)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("QTY")), typeof(int));
                        }
                        else
                        {
                            // The nullable fields are set to null explicitly when their column is
                            // absent or NULL.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.Qty = null;
                        }
                        if (Enumerable.Contains(lstColumns, "AssemblyManufacturer") && !dr.IsDBNull(dr.GetOrdinal("AssemblyManufacturer")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyManufacturer = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("AssemblyManufacturer")), typeof(string));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyManufacturer = null;
                        }
                        // AssemblyPartNo has no else branch, so a NULL model leaves the property
                        // as the new object has it. AssemblyDeviceId, PartNo and DeviceId behave
                        // the same way.
                        if (Enumerable.Contains(lstColumns, "AssemblyPartNo") && !dr.IsDBNull(dr.GetOrdinal("AssemblyPartNo")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyPartNo = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("AssemblyPartNo")), typeof(string));
                        }
                        if (Enumerable.Contains(lstColumns, "AssemblyDescription") && !dr.IsDBNull(dr.GetOrdinal("AssemblyDescription")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyDescription = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("AssemblyDescription")), typeof(string));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyDescription = null;
                        }
                        if (Enumerable.Contains(lstColumns, "AssemblyBlockId") && !dr.IsDBNull(dr.GetOrdinal("AssemblyBlockId")))
                        {
                            // ChangeType returns the Guid boxed as an object, which then unboxes
                            // directly to Guid?.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyBlockId = (Guid?)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("AssemblyBlockId")), typeof(Guid));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyBlockId = null;
                        }
                        if (Enumerable.Contains(lstColumns, "AssemblyDeviceId") && !dr.IsDBNull(dr.GetOrdinal("AssemblyDeviceId")))
                        {
                            // a.Id is filtered to equal @DeviceId, so every row returned carries
                            // the deviceId argument here.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.AssemblyDeviceId = (Guid)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("AssemblyDeviceId")), typeof(Guid));
                        }
                        if (Enumerable.Contains(lstColumns, "ManufacturerName") && !dr.IsDBNull(dr.GetOrdinal("ManufacturerName")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.ManufacturerName = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("ManufacturerName")), typeof(string));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.ManufacturerName = null;
                        }
                        if (Enumerable.Contains(lstColumns, "PartNo") && !dr.IsDBNull(dr.GetOrdinal("PartNo")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.PartNo = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("PartNo")), typeof(string));
                        }
                        if (Enumerable.Contains(lstColumns, "Description") && !dr.IsDBNull(dr.GetOrdinal("Description")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.Description = (string)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("Description")), typeof(string));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.Description = null;
                        }
                        // This is the part device d.Id, not the assembly. The inner join on d.Id =
                        // dt.DeviceTableId means it is never NULL in a returned row.
                        if (Enumerable.Contains(lstColumns, "DeviceId") && !dr.IsDBNull(dr.GetOrdinal("DeviceId")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.DeviceId = (Guid)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("DeviceId")), typeof(Guid));
                        }
                        if (Enumerable.Contains(lstColumns, "TotalStandbyCurrent") && !dr.IsDBNull(dr.GetOrdinal("TotalStandbyCurrent")))
                        {
                            // A float or real current converts to decimal through ChangeType; for
                            // example, a stored 0.05 becomes 0.05m.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.TotalStandbyCurrent = (decimal)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("TotalStandbyCurrent")), typeof(decimal));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.TotalStandbyCurrent = null;
                        }
                        if (Enumerable.Contains(lstColumns, "TotalAlarmCurrent") && !dr.IsDBNull(dr.GetOrdinal("TotalAlarmCurrent")))
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.TotalAlarmCurrent = (decimal)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("TotalAlarmCurrent")), typeof(decimal));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.TotalAlarmCurrent = null;
                        }
                        if (Enumerable.Contains(lstColumns, "IncludeInBatteryCalc") && !dr.IsDBNull(dr.GetOrdinal("IncludeInBatteryCalc")))
                        {
                            // A bit column arrives as a bool and passes through unchanged. An
                            // integer value would convert with any nonzero value read as true.
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.IncludeInBatteryCalc = (bool)Convert.ChangeType(dr.GetValue(dr.GetOrdinal("IncludeInBatteryCalc")), typeof(bool));
                        }
                        else
                        {
                            getAssemblyPartSummaryDrawingIdEntityHandleResult.IncludeInBatteryCalc = null;
                        }
                        // Each row is added after every column has been checked, so a row with all
                        // columns NULL still appears with its nullable fields null.
                        getAssemblyPartSummaryDrawingIdEntityHandleResults.Add(getAssemblyPartSummaryDrawingIdEntityHandleResult);
                    }
                }
            }
            finally
            {
                // The reader and the command have already been disposed at this point; only a
                // connection opened by this call is closed.
                if (shouldClose)
                {
                    sqlConnection.Close();
                }
            }
            return getAssemblyPartSummaryDrawingIdEntityHandleResults;
        }

    }
}

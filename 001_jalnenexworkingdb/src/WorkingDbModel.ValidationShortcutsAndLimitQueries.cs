/*
 * Adds change detection, private validation shortcuts and two data queries to the database
 * context. The shortcuts pass the context to helper classes and return their results unchanged.
 * One query calls a stored procedure through the context's own connection and maps each row by
 * column name. The other finds entity handles on a drawing whose device types fall within a
 * circuit's limits, excluding device types that already have circuit devices and devices whose
 * system compatibility bits don't overlap the circuit's.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using SytaRa;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        #region context

        public bool HasChanges()
        {
            // True when any tracked entry is in a state other than Unchanged, so any entry not yet
            // saved counts as a change.
            return ChangeTracker.Entries().Any(entry => entry.State != EntityState.Unchanged);
        }

        private ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplyResult ApplyCircuitTemplateOption() => ApplySelectedDeviceCircuitTemplateOption();

        private List<ApplySelectedDeviceCircuitTemplateOptionResult> ApplyDeviceCircuitTemplateOptions()
        {
            ApplySelectedDeviceCircuitTemplateOptionsHelper.ApplySelectedDeviceCircuitTemplateOptions(this);
            // The helper's work is done on the context; the list returned here is newly created
            // and empty.
            return new List<ApplySelectedDeviceCircuitTemplateOptionResult>();
        }

        private ValidationResult ValidateEntityHandles() => UpdateEntityHandlesHelper.UpdateEntityHandles(this);

        private ValidationResult ValidateIncomingCircuitSelections() => UpdateIncomingCircuitSelectionsHelper.UpdateIncomingCircuitSelectionsEntityList(this);

        private ValidationResult ValidateSegmentHandles() => UpdateSegmentHandlesHelper.UpdateSegmentHandles(this);

        private ValidationResult ValidateCircuits() => CircuitValidationHelper.ValidateCircuits(this);

        private ValidationResult ValidateDeviceTypes() => DeviceTypeValidationHelper.ValidateDeviceTypes(this);

        private ValidationResult ValidateEntities() => ValidateEntity();

        #endregion context

        #region Methods

        public async Task<List<DynAssignedConduitId>> GetDynAssignedConduitIdsAsync()
        {
            var l_results = new List<DynAssignedConduitId>();

            var l_conn = Database.GetDbConnection();
            // Records whether this method opened the connection, so that the finally block closes
            // it only in that case and leaves an already open connection open.
            var l_opened = false;
            try
            {
                if (l_conn.State != ConnectionState.Open)
                {
                    await l_conn.OpenAsync();
                    l_opened = true;
                }

                using var l_cmd = l_conn.CreateCommand();
                // Uses the context's configured timeout when one is set; otherwise the command
                // keeps its own default.
                l_cmd.CommandTimeout = Database.GetCommandTimeout() ?? l_cmd.CommandTimeout;
                l_cmd.CommandType = CommandType.StoredProcedure;
                l_cmd.CommandText = "SAMT.Report_Assigned_Conduit_Numbers";

                using var l_reader = await l_cmd.ExecuteReaderAsync();
                // Column names are read once so that columns the procedure doesn't return are
                // skipped rather than looked up; the name checks below are case-sensitive.
                var l_readerFields = Enumerable.Range(0, l_reader.FieldCount)
                                                    .Select(l_reader.GetName)
                                                    .ToArray();

                while (l_reader.Read())
                {
                    var l_row = new DynAssignedConduitId();

                    // Id is assigned only when the column exists and is not null; otherwise it is
                    // left unassigned.
                    if (l_readerFields.Contains("id") && !l_reader.IsDBNull(l_reader.GetOrdinal("id")))
                        l_row.Id = (Guid)Convert.ChangeType(l_reader.GetValue(l_reader.GetOrdinal("id")), typeof(Guid));

                    if (l_readerFields.Contains("dynConduitId") && !l_reader.IsDBNull(l_reader.GetOrdinal("dynConduitId")))
                        l_row.DynConduitId = (int? )Convert.ChangeType(l_reader.GetValue(l_reader.GetOrdinal("dynConduitId")), typeof(int));
                    else
                        l_row.DynConduitId = null;

                    if (l_readerFields.Contains("dynSegmentLabel") && !l_reader.IsDBNull(l_reader.GetOrdinal("dynSegmentLabel")))
                        l_row.DynSegmentLabel = (string)Convert.ChangeType(l_reader.GetValue(l_reader.GetOrdinal("dynSegmentLabel")), typeof(string));
                    else
                        l_row.DynSegmentLabel = null;

                    l_results.Add(l_row);
                }
            }
            finally
            {
                if (l_opened)
                    l_conn.Close();
            }

            return l_results;
        }

        /// <summary>
        /// this method will return the DrawingId and EntityHandle of the entities.
        /// </summary>
        public async Task<List<(Guid DrawingId, string EntityHandle)>> GetEntitesIdsInLimitAsync(Guid? circuitId, Guid? drawingId)
        {
            // on null
            if (!(circuitId.HasValue && drawingId.HasValue))
                return [];

            // A circuit with no limit rows yields no type ids, and the method returns an empty
            // list.
            var type_Ids = await CircuitLimits.Where(x => x.CircuitId == circuitId.Value).Select(x => x.TypeId).ToListAsync();

            if (!type_Ids.Any())
                return [];

            // The set of type ids is what the query below checks each device type against.
            var type_id_set = type_Ids.ToHashSet();

            var systemCompatibilityId = GetSystemCompatibilityIdForCircuit(circuitId);

            // An entity is kept when any of its device types is among the limited types and has no
            // circuit devices. A null on either compatibility side counts as compatible; otherwise
            // the bitmasks must share a bit. For example, 5 & 4 = 4 keeps the entity, but 2 & 4 =
            // 0 drops it.
            var limitedEntites = await EntitiesTables.Where(x => x.DrawingId == drawingId.Value
                                                                        && x.DeviceTypes.Any(t => type_id_set.Contains(t.TypeId)
                                                                                                    && !t.CircuitDevices.Any())
                                                                        && (x.DeviceTable == null || x.DeviceTable.SystemCompatibilityId == null || systemCompatibilityId == null || (x.DeviceTable.SystemCompatibilityId & systemCompatibilityId) != 0))
                                                                        .Select(x => new { x.DrawingId, x.EntityHandle })
                                                                        .ToListAsync();

            // Only the two columns are fetched, and they are repacked into named tuples in memory.
            return limitedEntites.Select(x => (x.DrawingId, x.EntityHandle)).ToList();
        }

        #endregion Methods
    }
}

/*
 * Counts the non-origin devices each requested circuit has in the working database, and finds
 * device entities that are listed under more than one of those circuits. RiserPriorityData.Read
 * does both from one query; RiserPreviewOffer only holds values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using jalnenex.workingdb;

namespace zalrora.UI
{
    public sealed record RiserPreviewOffer(
        string Title, byte[] Png, string Settings, string Numbers, string Sheet,
        string Error = null, string SheetFit = null, bool FitsSheet = true);

    public static class RiserPriorityData
    {
        public static (Dictionary<Guid, int> circuitCounts, List<IReadOnlyCollection<Guid>> mismatches) Read(
            IEnumerable<Guid> circuitIds)
        {
            // A null input is treated as empty and duplicate ids collapse, so an empty set returns
            // two empty collections without opening the database.
            var wanted = new HashSet<Guid>(circuitIds ?? Enumerable.Empty<Guid>());
            var circuitCounts = new Dictionary<Guid, int>();
            var mismatches = new List<IReadOnlyCollection<Guid>>();
            if (wanted.Count == 0) return (circuitCounts, mismatches);

            using var workingDb = new WorkingDbModel(
                jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(
                    AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
            jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(workingDb, jalnenex.Data.TimeoutType.Medium);
            // All non-origin rows are loaded first, and the wanted-id filter then runs in memory
            // rather than in the query.
            var rows = workingDb.CircuitDevices
                .Where(item => !item.IsOrigin)
                .Select(item => new
                {
                    item.CircuitId,
                    DrawingId = item.DrawingId,
                    EntityHandle = item.EntityHandle
                })
                .ToList()
                .Where(item => wanted.Contains(item.CircuitId))
                .ToList();

            foreach (var group in rows.GroupBy(item => item.CircuitId))
            {
                circuitCounts[group.Key] = group.Count();
            }

            // A device entity listed under circuits A and B yields one entry [A, B]; entities tied
            // to a single circuit are dropped.
            foreach (var group in rows
                .GroupBy(item => (item.DrawingId, item.EntityHandle))
                .Select(item => item.Select(value => value.CircuitId).Distinct().ToList())
                .Where(item => item.Count > 1))
            {
                mismatches.Add(group);
            }

            return (circuitCounts, mismatches);
        }
    }
}

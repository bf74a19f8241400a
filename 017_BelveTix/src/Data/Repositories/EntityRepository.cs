/*
 * Reads every row of the given working database's entities table and returns each row's drawing
 * id, entity handle and device id as a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;

namespace BelveTix.Data.Repositories
{
    public class EntityRepository : IEntityRepository
    {
        public List<EntityInfo> GetAllEntities(WorkingDbModel db, CancellationToken cancellationToken = default)
        {
            // The token is checked only here, before any rows are read; the ToList call below does
            // not observe it.
            cancellationToken.ThrowIfCancellationRequested();

            // The projection is deferred and reads nothing until ToList.
            var query = db.EntitiesTables.Select(e => new EntityInfo
            {
                DrawingId = e.DrawingId,
                EntityHandle = e.EntityHandle,
                DeviceId = e.DeviceId
            });

            var results = query.ToList();

            return results;
        }
    }
}

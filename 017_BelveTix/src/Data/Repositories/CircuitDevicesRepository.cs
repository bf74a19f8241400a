using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// Repository implementation for CircuitDevice data access operations
    /// </summary>
    public class CircuitDevicesRepository : ICircuitDevicesRepository
    {
        /// <summary>
        /// A stable key for a device placement: the same drawing and entity handle always give the
        /// same Guid.
        /// </summary>
        public static System.Guid Identity(System.Guid drawingId, string entityHandle) =>
            new System.Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes($"{drawingId}::{entityHandle}")));

        /// <summary>
        /// For a device on a branch, the identity of the device the branch leaves from and the
        /// branch number; null for a device on the main run or whose branch device is not loaded.
        /// </summary>
        public static (System.Guid ParentIdentity, int BranchNo)? MirrorParentKey(CircuitDevice cd)
        {
            if (cd.BranchCircuitDeviceId is not { } parentId || cd.Circuit?.CircuitDevices == null)
                return null;
            var parent = cd.Circuit.CircuitDevices.FirstOrDefault(p => p.CircuitDeviceId == parentId);
            return parent == null ? null : (Identity(parent.DrawingId, parent.EntityHandle), cd.BranchNo ?? 0);
        }

        /// <summary>
        /// Gets unique entity GUIDs from the CircuitDevices collection in the database.
        /// Returns one entry for each distinct combination of entity GUID and line type.
        /// </summary>
        /// <param name="db">Database context to query</param>
        /// <param name="cancellationToken">Cancellation token for async operation</param>
        /// <returns>List of unique entity GUIDs with their line types</returns>
        public System.Collections.Generic.List<CircuitDeviceEntityInfo> GetUniqueCircuitDeviceEntities(WorkingDbModel db, CancellationToken cancellationToken = default)
        {
            // Checked first so a cancelled caller never triggers the database read.
            cancellationToken.ThrowIfCancellationRequested();

            // The whole CircuitDevices table is loaded into memory here, so the grouping below
            // runs on the client rather than being translated to SQL. Cancellation is only
            // observed before and after this load, not during it.
            System.Collections.Generic.List<CircuitDevice> entities = db.CircuitDevices.ToList();

            cancellationToken.ThrowIfCancellationRequested();

            // Now perform client-side deduplication
            System.Collections.Generic.List<CircuitDeviceEntityInfo> result = entities
                .GroupBy(ed => new { ed.DrawingId, ed.EntityHandle })
                .Select(g => g.First())
                .Select(de => new CircuitDeviceEntityInfo
                {
                    DrawingId = de.DrawingId,
                    EntityHandle = de.EntityHandle,
                    DeviceId = de.DeviceId
                })
                .ToList();

            // An empty table gives an empty list.
            return result;
        }
    }
}

using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public static partial class CircuitValidationHelper
    {
        /// <summary>
        /// A previous-segment row saved without its circuit takes the circuit of the circuit
        /// device it leads to. Rows with no circuit device stay as they are.
        /// </summary>
        private static void Part7FixNullCircuitId(WorkingDbModel dc)
        {
            var rows = dc.PreviousSegmentsTables
                .Where(p => p.CircuitId == null && p.CircuitDeviceId != null)
                .Join(dc.CircuitDevices, p => p.CircuitDeviceId, cd => (Guid?)cd.CircuitDeviceId, (p, cd) => new { Row = p, cd.CircuitId })
                .ToList();
            if (rows.Count == 0)
                return;

            foreach (var item in rows)
                item.Row.CircuitId = item.CircuitId;
            // Change detection is off during validation, so the edits are detected here.
            dc.ChangeTracker.DetectChanges();
            dc.SaveChanges();
        }
    }
}

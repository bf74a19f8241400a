using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>The segment rows the remove-all-segments command deletes.</summary>
internal static partial class SelectionHelpers
{
    /// <summary>The ids of the segment rows, of <paramref name="drawingIds"/> when given, else of the whole project.</summary>
    internal static List<Guid> GetSegmentIds(WorkingDbModel context, IEnumerable<Guid> drawingIds)
    {
        IQueryable<SegmentTable> segments = context.SegmentTables.AsNoTracking();
        if (drawingIds != null)
        {
            List<Guid> drawings = drawingIds.ToList();
            segments = segments.Where(s => drawings.Contains(s.DrawingId));
        }
        return segments.Select(s => s.SegmentId).ToList();
    }

    /// <summary>
    /// The segments among <paramref name="segmentIds"/> that belong to other drawings and carry
    /// the paths of circuit devices of the drawing <paramref name="drawingId"/> (consumed by its
    /// circuits), and how many there are.
    /// </summary>
    internal static (HashSet<Guid>, int) FindConsumedSegmentsAndItsCount(WorkingDbModel context, Guid drawingId, IEnumerable<Guid> segmentIds)
    {
        var candidates = new HashSet<Guid>(segmentIds ?? Enumerable.Empty<Guid>());
        List<Guid> devices = context.CircuitDevices.AsNoTracking().Where(c => c.DrawingId == drawingId).Select(c => c.CircuitDeviceId).ToList();
        HashSet<Guid> own = context.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId).Select(s => s.SegmentId).ToHashSet();
        HashSet<Guid> consumed = context.PreviousSegmentsTables.AsNoTracking()
            .Where(p => p.CircuitDeviceId != null && devices.Contains(p.CircuitDeviceId.Value))
            .Select(p => p.SegmentId).ToList()
            .Where(id => candidates.Contains(id) && !own.Contains(id))
            .ToHashSet();
        return (consumed, consumed.Count);
    }

    /// <summary>
    /// Deletes every segment row of the drawing <paramref name="drawingId"/> and the rows of
    /// <paramref name="segmentIds"/>, with their circuit-path and label rows. Returns how many
    /// segment rows were deleted.
    /// </summary>
    internal static int DeleteSegmentsFromTableAddConsumedToList(WorkingDbModel context, Guid drawingId, IEnumerable<Guid> segmentIds)
    {
        List<Guid> listed = (segmentIds ?? Enumerable.Empty<Guid>()).ToList();
        List<SegmentTable> segments = context.SegmentTables.Where(s => s.DrawingId == drawingId || listed.Contains(s.SegmentId)).ToList();
        List<Guid> ids = segments.Select(s => s.SegmentId).ToList();
        context.PreviousSegmentsTables.RemoveRange(context.PreviousSegmentsTables.Where(p => ids.Contains(p.SegmentId)).ToList());
        context.LabelTables.RemoveRange(context.LabelTables.Where(l => l.SegmentId != null && ids.Contains(l.SegmentId.Value)).ToList());
        context.SegmentTables.RemoveRange(segments);
        context.SaveChanges();
        return segments.Count;
    }
}

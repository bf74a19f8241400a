using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>Working-database selections of circuits and segments that the commands act on.</summary>
internal static partial class SelectionHelpers
{
    /// <summary>
    /// The circuits that own wirefill drawn for real (previous segments that are not virtual; a
    /// missing flag counts as not virtual), limited to circuitIds when given.
    /// </summary>
    internal static List<Guid> SelectAllNonVirtualCircuits(WorkingDbModel context, IEnumerable<Guid> circuitIds)
    {
        List<Guid> ids = context.PreviousSegmentsTables.AsNoTracking()
            .Where(s => (s.IsVirtual == false || s.IsVirtual == null) && s.CircuitId != null)
            .Select(s => s.CircuitId.Value)
            .Distinct()
            .ToList();
        return circuitIds == null ? ids : ids.Intersect(circuitIds).ToList();
    }
}

using System;
using System.Collections.Generic;

internal static partial class EntityIndex
{
    /// <summary>How far a wire path's trace got; the overrule marks the path by it.</summary>
    internal enum WirePathStatus
    {
        None,
        TraceWithoutMaster,
        TraceSuccess,
    }

    private static object old_obj;
    private static bool is_refreshing;
    /// <summary>
    /// Single lock object for this partial class; readonly so every caller synchronizes on one
    /// instance.
    /// </summary>
    private static readonly object lock_obj = new object();
    /// <summary>
    /// Outer key is a project Guid, inner key a wire path name.
    /// </summary>
    private static readonly Dictionary<Guid, Dictionary<string, WirePathStatus>> wire_status_cache = new Dictionary<Guid, Dictionary<string, WirePathStatus>>();

    /// <summary>
    /// The cached status of a wire path segment (by handle) of a drawing; None when the entity's
    /// database holds another drawing or nothing is cached for it.
    /// </summary>
    internal static WirePathStatus GetMarkerStatus(Guid drawingId, string handle, Guid databaseDrawingId)
    {
        if (drawingId != databaseDrawingId || handle == null)
            return WirePathStatus.None;
        lock (lock_obj)
        {
            return wire_status_cache.TryGetValue(drawingId, out var statuses) && statuses.TryGetValue(handle, out var status)
                ? status
                : WirePathStatus.None;
        }
    }
}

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
}

using System;
using System.Collections.Generic;

/// <summary>
/// Every access to the session map and the removed-key set should go through syncRoot so the two
/// collections stay consistent with each other.
/// </summary>
internal sealed class KeyedCache
{
    private readonly object syncRoot = new();
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case or culture are distinct sessions.
    /// </summary>
    private readonly Dictionary<string, PreviewSession> sessions = new(StringComparer.Ordinal);
    private readonly HashSet<string> removedKeys = new(StringComparer.Ordinal);

    public KeyedCache()
    {
    }
}

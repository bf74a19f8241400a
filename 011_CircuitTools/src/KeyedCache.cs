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

    /// <summary>Sessions taken by an apply in progress, so a second apply of the same key finds none.</summary>
    private readonly Dictionary<string, PreviewSession> taken = new(StringComparer.Ordinal);

    public KeyedCache()
    {
    }

    internal void Add(string key, PreviewSession session)
    {
        lock (syncRoot)
        {
            sessions[key] = session;
            removedKeys.Remove(key);
        }
    }

    /// <summary>Takes the session out of the map until it is released or removed; null when none waits under the key.</summary>
    internal PreviewSession Take(string key)
    {
        lock (syncRoot)
        {
            if (removedKeys.Contains(key) || !sessions.Remove(key, out PreviewSession session)) return null;
            taken[key] = session;
            return session;
        }
    }

    /// <summary>Puts a taken session back, so it can be applied later.</summary>
    internal void Release(string key)
    {
        lock (syncRoot)
        {
            if (taken.Remove(key, out PreviewSession session)) sessions[key] = session;
        }
    }

    /// <summary>Consumes the session for good.</summary>
    internal void Remove(string key)
    {
        lock (syncRoot)
        {
            sessions.Remove(key);
            taken.Remove(key);
            removedKeys.Add(key);
        }
    }
}

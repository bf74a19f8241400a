/*
 * Plans which cached attachment files to delete and returns their paths without touching disk.
 * Evict trims the least recently read files to fit file-count and byte caps. PlanPrune drops files
 * past an age limit, then the oldest-written survivors until a byte cap fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.Assistant.Engine;

internal static class AttachmentLru
{
    public const long DefaultMaxBytes = 64L * 1024 * 1024;
    public const int DefaultMaxFiles = 8;
    public static readonly TimeSpan BriefMaxAge = TimeSpan.FromDays(90);
    public const long BriefMaxBytes = 50L * 1024 * 1024;

    public static IReadOnlyList<string> Evict(
        IEnumerable<(string Path, long Bytes, long LastRead)> held,
        long maxBytes, int maxFiles)
    {
        var list = held.OrderBy(h => h.LastRead).ToList();
        long total = list.Sum(h => h.Bytes);
        int count = list.Count;
        var evicted = new List<string>();
        foreach (var h in list)
        {
            // The most recently read file is always kept, even if it alone exceeds maxBytes; three
            // 30 MB files against a 64 MB cap evict only the oldest, leaving 60 MB.
            if (count <= 1) break;
            if (count <= maxFiles && total <= maxBytes) break;
            evicted.Add(h.Path);
            total -= h.Bytes;
            count--;
        }
        return evicted;
    }

    public static IReadOnlyList<string> PlanPrune(
        IEnumerable<(string Path, long Bytes, DateTime LastWrite)> files,
        DateTime now, TimeSpan maxAge, long maxBytes)
    {
        var doomed = new List<string>();
        var survivors = new List<(string Path, long Bytes, DateTime LastWrite)>();
        foreach (var f in files)
        {
            if (now - f.LastWrite > maxAge) doomed.Add(f.Path);
            else survivors.Add(f);
        }
        long total = survivors.Sum(f => f.Bytes);
        foreach (var f in survivors.OrderBy(f => f.LastWrite))
        {
            // Unlike Evict, no file is kept back, so every survivor can be removed when the cap is
            // small enough.
            if (total <= maxBytes) break;
            doomed.Add(f.Path);
            total -= f.Bytes;
        }
        return doomed;
    }
}

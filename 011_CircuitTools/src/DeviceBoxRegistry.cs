/*
 * Maps a native-sized integer key to per-database state: a weak database reference, layout and
 * block ids, and a device box cache. It also defines counters for circuit processing tallies and
 * tick timings.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using zalrora.Helpers.CircuitLines;

/// <summary>
/// Keeps one device box cache per open drawing database.
/// </summary>
internal static class DeviceBoxRegistry
{
    private static bool _handlersAttached;
    private static readonly object _syncRoot = new object();
    /// <summary>
    /// Keyed by a native-sized integer, not by the Database object.
    /// </summary>
    private static readonly Dictionary<nint, DatabaseState> _databases = new Dictionary<nint, DatabaseState>();

    private sealed class DatabaseState
    {
        /// <summary>
        /// Held weakly so this entry does not keep a closed database alive; TryGetTarget can return
        /// false once the database has been collected.
        /// </summary>
        public readonly WeakReference<Database> DatabaseRef;
        public ObjectId LayoutId;
        public ObjectId BlockId;
        public readonly DeviceBoxCache DeviceCache = new DeviceBoxCache();

        public DatabaseState(Database database)
        {
            DatabaseRef = new WeakReference<Database>(database);
        }
    }

    /// <summary>
    /// Counts and timings collected while processing circuits.
    /// </summary>
    internal sealed class CircuitCounters
    {
        public int DeviceCount;
        public int WireCount;
        public int LineCount;
        public long ElapsedTicks;
        public long StartTicks;
        public long EndTicks;
    }
}

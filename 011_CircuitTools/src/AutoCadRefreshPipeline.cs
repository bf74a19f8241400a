/*
 * Holds the shared state and data records for AutoCAD export requests and refresh tracking. A
 * static slot holds one pending request, alongside a load counter, a three-minute duration and
 * compact JSON settings. PendingRequest carries a command's names and a TaskCompletionSource
 * through which an ExportRequest result reaches its awaiter. RefreshTracker keeps Guid-keyed
 * refresh entries and version stamps, two sequence counters, a flush flag and a lock object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.WPF_Controls;

internal static partial class CommandHost
{
    private static PendingRequest pendingCommand;

    private static int activeLoads;

    private static readonly TimeSpan cacheDuration = TimeSpan.FromMinutes(3d);

    /// <summary>
    /// Writes single-line JSON and omits any property whose value is null; one shared instance is
    /// kept because options become read-only after first use.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal sealed record PendingRequest
    {
        private readonly string commandName;
        private readonly string groupName;
        /// <summary>
        /// Awaiters of this Task resume once Complete runs; TrySetResult ignores any later call
        /// instead of throwing.
        /// </summary>
        private readonly TaskCompletionSource<ExportRequest> completion;
        private readonly string tag;
        /// <summary>
        /// Volatile so a write made on one thread is visible to readers on other threads without
        /// taking a lock.
        /// </summary>
        public volatile bool IsReady;

        public PendingRequest(string commandName, string groupName, TaskCompletionSource<ExportRequest> completion, string tag = null)
        {
            this.commandName = commandName;
            this.groupName = groupName;
            this.completion = completion;
            this.tag = tag;
        }

        /// <summary>
        /// Reads and sets the same tag field the constructor fills; an object initializer runs
        /// after the constructor, so a Name given there replaces the tag argument.
        /// </summary>
        public string Name
        {
            get
            {
                return tag;
            }
            init
            {
                tag = value;
            }
        }

        /// <summary>Hands the answer to whoever waits for this request.</summary>
        public void Complete(ExportRequest result) => completion.TrySetResult(result);
    }

    internal sealed record ExportRequest
    {
        private readonly bool includeHidden;
        private readonly string sourcePath;
        private readonly string targetPath;
        private readonly Guid documentId;
        private readonly Point3d[] points;
        private readonly List<(string, string)> pairs;
        private readonly ShapeDefinition options;
        private readonly ImportSpec spec;
        private readonly int retryCount;

        /// <summary>
        /// Only includeHidden is required. Record equality compares all these private fields, so
        /// points and pairs match only when both records hold the same array or list instance, not
        /// merely equal contents.
        /// </summary>
        public ExportRequest(bool includeHidden, string sourcePath = null, string targetPath = null, Guid documentId = default, Point3d[] points = null, List<(string, string)> pairs = null, ShapeDefinition options = null, ImportSpec spec = null, int retryCount = 0)
        {
            this.includeHidden = includeHidden;
            this.sourcePath = sourcePath;
            this.targetPath = targetPath;
            this.documentId = documentId;
            this.points = points;
            this.pairs = pairs;
            this.options = options;
            this.spec = spec;
            this.retryCount = retryCount;
        }
    }

    internal sealed record ImportSpec
    {
        private readonly string sourceName;
        private readonly string targetName;
        private readonly List<(string, bool, string)> entries;
        /// <summary>
        /// Nullable, so null stands for no bounding box being supplied.
        /// </summary>
        private readonly BlockExportHelper.BoundingBox? mode;

        public ImportSpec(string sourceName, string targetName, List<(string, bool, string)> entries, BlockExportHelper.BoundingBox? mode)
        {
            this.sourceName = sourceName;
            this.targetName = targetName;
            this.entries = entries;
            this.mode = mode;
        }
    }
}

internal sealed class RefreshTracker
{
    /// <summary>
    /// Maps each Guid to one RefreshEntry; adding a Guid that is already present replaces nothing
    /// and throws unless the indexer is used.
    /// </summary>
    private readonly Dictionary<Guid, RefreshEntry> LongMarkersManualHoldCounts = new Dictionary<Guid, RefreshEntry>();

    private readonly Dictionary<Guid, VersionStamp> LongMarkersFirstManualHoldAt = new Dictionary<Guid, VersionStamp>();

    private readonly object syncLock;

    private bool PendingRefreshFlush;

    private long QueuedRefreshSeq;

    private long AppliedRefreshSeq;

    public RefreshTracker()
    {
        syncLock = new object();
    }

    /// <summary>
    /// Private readonly fields fix the level and sequence at construction; the default struct
    /// equality still compares both.
    /// </summary>
    private readonly struct RefreshEntry
    {
        private readonly RefreshLevel RefreshLevel;
        private readonly long Sequence;

        public RefreshEntry(RefreshLevel refreshLevel, long seq)
        {
            RefreshLevel = refreshLevel;
            Sequence = seq;
        }
    }

    private readonly struct VersionStamp
    {
        private readonly long Tick;
        private readonly long Seq;

        public VersionStamp(long tick, long seq)
        {
            Tick = tick;
            Seq = seq;
        }
    }
}

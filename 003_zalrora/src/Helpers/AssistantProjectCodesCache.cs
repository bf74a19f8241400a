using System;
using System.Collections.Generic;
using AlriMex.Assistant.Contract;

namespace zalrora.Helpers {
    /// <summary>
    /// Caches the project-codes snapshot that is attached to each assistant
    /// message. This cache returns the SAME reference while the key is
    /// unchanged, so the grounding-set signature stays stable and the
    /// embedder skips the rebuild.
    ///
    /// An entry is reused only while:
    ///   1. the file path matches;
    ///   2. the read version matches — bumped by the caller after every
    ///      write;
    ///   3. it is younger than MaxAge — backstop for any write path that
    ///      forgets to bump the version.
    /// </summary>
    public sealed class AssistantProjectCodesCache {
        /// <summary>
        /// Upper bound on staleness. Acts as a safety net for any write path
        /// that forgets to bump the version.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);

        private readonly object gate = new object();
        private readonly Func<DateTime> now;

        private string cachedPath;
        private int cachedReadVersion;
        private DateTime cachedAtUtc;
        private IReadOnlyList<AssistantProjectCode> cached;
        private int invalidateGen;

        public AssistantProjectCodesCache(Func<DateTime> now = null) {
            // The clock is injectable so tests can step time past MaxAge; the default is UTC to
            // avoid local clock shifts.
            this.now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the cached snapshot when (path, version) still match and the
        /// entry is within MaxAge; otherwise calls `read` to build a fresh
        /// non-null snapshot, stores it, and returns that same reference for
        /// the next call. Returns null exactly when `read` returns null
        /// so callers keep that meaning. If `Invalidate` fires while `read`
        /// is running, the freshly-read snapshot is returned but not stored,
        /// so the next call rebuilds against the current write version.
        /// </summary>
        /// <param name="path">File-path key. Null/whitespace yields null.</param>
        /// <param name="version">Process-wide read version. Bumped by the
        /// caller after every write.</param>
        /// <param name="read">Builds the snapshot when the cache misses.</param>
        public IReadOnlyList<AssistantProjectCode> Get(
            string path,
            int version,
            Func<IReadOnlyList<AssistantProjectCode>> read) {
            if (string.IsNullOrWhiteSpace(path)) return null;

            int gen;
            lock (gate) {
                // The path compares case-insensitively, so "A.txt" and "a.txt" share one entry; a
                // null cached value never hits.
                if (cached != null
                    && cachedReadVersion == version
                    && string.Equals(cachedPath, path, StringComparison.OrdinalIgnoreCase)
                    && now() - cachedAtUtc < MaxAge)
                {
                    return cached;
                }
                // Capture the generation before the lock is released, so the store step can detect
                // an Invalidate that ran during the read.
                gen = invalidateGen;
            }

            // Outside the lock: the snapshot read can be slow and holding the
            // lock across it would serialise unrelated threads.
            IReadOnlyList<AssistantProjectCode> fresh = read();
            // A null read is passed through and never cached, so the next call retries the read.
            if (fresh == null) return null;

            lock (gate) {
                // Store only if no Invalidate ran during the read; otherwise a snapshot taken
                // before a write would be cached under the new state.
                if (gen == invalidateGen) {
                    cachedPath = path;
                    cachedReadVersion = version;
                    cached = fresh;
                    // The timestamp is taken after the read, so MaxAge counts from when the
                    // snapshot was stored, not when the read began.
                    cachedAtUtc = now();
                }
            }
            return fresh;
        }

        /// <summary>
        /// Drops the cached entry AND advances the invalidation generation,
        /// so an in-flight `Get` whose snapshot was read before this call
        /// returns its (possibly stale) value without poisoning the next
        /// caller.
        /// </summary>
        public void Invalidate() {
            lock (gate) {
                // Bumping the generation makes any Get already past its first lock discard its
                // result instead of storing it.
                invalidateGen++;
                cached = null;
                cachedPath = null;
            }
        }
    }
}

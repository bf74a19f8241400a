using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// One drawing's pending CAD notices for apply-back sync. Changed circuits, moved
/// handles and erased handles are collected here until a poll drains them.
/// Thread-safe.
/// </summary>
public sealed class CircuitLinesSyncQueue
{
    private readonly object _gate = new();
    private readonly HashSet<Guid> _changed = new();
    /// <summary>
    /// Handles compare without regard to case, so two spellings of one handle count as a single
    /// notice.
    /// </summary>
    private readonly HashSet<string> _moved = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _erased = new(StringComparer.OrdinalIgnoreCase);
    private bool _dirty;
    private int _failures;

    public const int MaxRetries = 2;

    public bool IsDirty
    {
        get
        {
            lock (_gate) return _dirty;
        }
    }

    /// <summary>
    /// Marks the queue dirty even when every id given is Guid.Empty or none are given, so a poll
    /// still runs.
    /// </summary>
    public void MarkChanged(params Guid[] circuits)
    {
        lock (_gate)
        {
            _dirty = true;
            foreach (var circuit in circuits)
            {
                if (circuit != Guid.Empty) _changed.Add(circuit);
            }
        }
    }

    public void MarkMoved(string handle)
    {
        lock (_gate)
        {
            _dirty = true;
            // A handle is in at most one of moved and erased; the latest notice wins.
            _moved.Add(handle);
            _erased.Remove(handle);
        }
    }

    public void MarkErased(string handle)
    {
        lock (_gate)
        {
            _dirty = true;
            // Erasing supersedes an earlier move of the same handle, and a later move undoes the
            // erase.
            _erased.Add(handle);
            _moved.Remove(handle);
        }
    }

    /// <summary>
    /// Drains everything pending. Returns dirty=false plus empty sets when nothing was pending.
    /// </summary>
    public (bool dirty, Guid[] changed, string[] moved, string[] erased) Drain()
    {
        lock (_gate)
        {
            // The arrays are copied before the sets are cleared, so the caller owns a snapshot
            // that later marks cannot change.
            var drained = (_dirty, _changed.ToArray(), _moved.ToArray(), _erased.ToArray());
            _dirty = false;
            _changed.Clear();
            _moved.Clear();
            _erased.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Puts drained notices back after a failed sync so the next poll retries. Returns false
    /// once too many consecutive failures happened, and starts counting again.
    /// </summary>
    public bool Retry((bool dirty, Guid[] changed, string[] moved, string[] erased) notices, bool erasedAny, IEnumerable<Guid> unfinished)
    {
        lock (_gate)
        {
            // The third consecutive failure gives up: with MaxRetries 2, failures 1 and 2 requeue
            // and failure 3 returns false and resets the count to zero.
            if (++_failures > MaxRetries)
            {
                _failures = 0;
                return false;
            }
        }
        // The requeue runs outside the lock; each Mark call takes it again, so notices queued
        // meanwhile merge with these rather than being lost.
        if (!erasedAny)
        {
            MarkChanged(notices.changed);
            foreach (var handle in notices.moved) MarkMoved(handle);
            foreach (var handle in notices.erased) MarkErased(handle);
        }
        // Unfinished circuits are requeued even after an erase, when the drained notices
        // themselves are dropped.
        MarkChanged(unfinished.ToArray());
        return true;
    }

    public void Succeeded()
    {
        lock (_gate) _failures = 0;
    }
}

/// <summary>Sync queues keyed by drawing, so two open drawings never share notices.</summary>
public sealed class CircuitLinesSyncQueues
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, CircuitLinesSyncQueue> _queues = new();

    public CircuitLinesSyncQueue For(Guid drawing)
    {
        // Guid.Empty never gets a queue; callers must handle the null.
        if (drawing == Guid.Empty) return null;
        lock (_gate)
        {
            if (!_queues.TryGetValue(drawing, out var queue))
            {
                // Created on first use, so every caller asking for the same drawing shares one
                // queue.
                _queues[drawing] = queue = new CircuitLinesSyncQueue();
            }
            return queue;
        }
    }

    /// <summary>True when the drawing has notices waiting for its next sync poll.</summary>
    public bool IsDirty(Guid drawing)
    {
        lock (_gate)
        {
            // A drawing with no queue yet reads as clean rather than creating one.
            return _queues.TryGetValue(drawing, out var queue) && queue.IsDirty;
        }
    }

    public void Forget(Guid drawing)
    {
        lock (_gate) _queues.Remove(drawing);
    }
}

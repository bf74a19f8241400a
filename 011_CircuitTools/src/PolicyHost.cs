/*
 * A string-keyed table maps each looked-up service name to a policy descriptor built by small
 * factory helpers that fix its operation kind, a redundant-update flag and optional closed, opened
 * and state semantics. Alongside it sit helpers for concurrent work. A single-flight gate lets
 * callers who arrive together share one in-flight attempt, and a throttle keeps runs from
 * overlapping and spaces them by an interval. A lock-guarded key registry feeds DecideLock, which
 * classifies a lock request from the open-drawing count. EnsureHeldAsync, CompletesWithinAsync,
 * HasConflicts and FormatError are standalone checks and formatters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal static partial class PolicyHost
{
    /// <summary>
    /// Keys come from StringLookup by numeric id and compare ordinally, so case matters. The
    /// initializer uses indexer assignment, so a repeated key overwrites the earlier entry instead
    /// of throwing. Which factory builds an entry, and with what arguments, decides that entry's
    /// kind and flags.
    /// </summary>
    private static readonly Dictionary<string, PolicyDescriptor> _serviceDefaults = new(StringComparer.Ordinal)
    {
        [StringLookup.LookupString(735219926)] = WritePolicy(),
        [StringLookup.LookupString(735415458)] = WritePolicy(),
        [StringLookup.LookupString(735382865)] = WritePolicy(),
        [StringLookup.LookupString(735384077)] = WritePolicy(),
        [StringLookup.LookupString(735221710)] = WritePolicy(),
        [StringLookup.LookupString(735214392)] = WritePolicy(),
        [StringLookup.LookupString(735183945)] = WritePolicy(),
        [StringLookup.LookupString(735255390)] = WritePolicy(),
        [StringLookup.LookupString(735185084)] = WritePolicy(),
        [StringLookup.LookupString(735278550)] = WritePolicy(),
        [StringLookup.LookupString(735444157)] = WritePolicy(),
        [StringLookup.LookupString(735412845)] = WritePolicy(),
        [StringLookup.LookupString(735416426)] = WritePolicy(),
        [StringLookup.LookupString(735379506)] = WritePolicy(),
        [StringLookup.LookupString(735386906)] = WritePolicy(true),
        [StringLookup.LookupString(735392302)] = ReadPolicy(),
        [StringLookup.LookupString(735227477)] = WritePolicy(true),
        [StringLookup.LookupString(735188408)] = WritePolicy(true),
        [StringLookup.LookupString(735212870)] = WritePolicy(true),
        [StringLookup.LookupString(735276394)] = WritePolicy(true),
        [StringLookup.LookupString(735276618)] = WritePolicy(true),
        [StringLookup.LookupString(735278783)] = WritePolicy(true),
        [StringLookup.LookupString(735280435)] = WritePolicy(true),
        [StringLookup.LookupString(735248540)] = WritePolicy(true),
        [StringLookup.LookupString(735101171)] = WritePolicy(true),
        [StringLookup.LookupString(735195134)] = WritePolicy(true),
        [StringLookup.LookupString(735393466)] = WritePolicy(true),
        [StringLookup.LookupString(735394362)] = WritePolicy(true),
        [StringLookup.LookupString(735186533)] = WritePolicy(true),
        [StringLookup.LookupString(735301487)] = WritePolicy(true),
        [StringLookup.LookupString(735437745)] = WritePolicy(true),
        [StringLookup.LookupString(735439282)] = DryRunPolicy(),
        [StringLookup.LookupString(735211212)] = WritePolicy(false),
        [StringLookup.LookupString(735260268)] = WritePolicy(false),
        [StringLookup.LookupString(735400940)] = ReadPolicy(),
        [StringLookup.LookupString(735403229)] = ReadPolicy(),
        [StringLookup.LookupString(735433387)] = WritePolicy(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735431418), StringLookup.LookupString(735431408), StringLookup.LookupString(735431363), StringLookup.LookupString(735431388), StringLookup.LookupString(735431203) }),
        [StringLookup.LookupString(735190015)] = WritePolicy(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735440800)] = WritePolicy(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735404036) }),
        [StringLookup.LookupString(735195650)] = CustomPolicy(StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735420053), StringLookup.LookupString(735420131) }),
        [StringLookup.LookupString(735395542)] = CustomPolicy(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735233509)] = CustomPolicy(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735296465)] = WritePolicy(),
        [StringLookup.LookupString(735294696)] = CustomPolicy(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735293821), StringLookup.LookupString(735293760) }),
        [StringLookup.LookupString(735412216)] = CustomPolicy(StringLookup.LookupString(735426649), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735266680)] = CustomPolicy(StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735418463), StringLookup.LookupString(735418452), StringLookup.LookupString(735419297), StringLookup.LookupString(735419319) }),
        [StringLookup.LookupString(735224574)] = DryRunPolicy(),
        [StringLookup.LookupString(735403400)] = DryRunPolicy(),
        [StringLookup.LookupString(735423400)] = DryRunPolicy(),
        [StringLookup.LookupString(735198025)] = DryRunPolicy()
    };

    /// <summary>
    /// AsyncLocal gives each async call chain its own runner. A value set here flows into tasks
    /// started afterwards, but a value set inside a child task does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<AttemptRunner> _scope = new();

    internal enum GroupState
    {
        None = 0,
        OpenGroup = 1,
        StaleGroup = 2
    }

    private enum OperationKind
    {
        Read = 0,
        Write = 1,
        DryRun = 2,
        Actions = 3,
        Custom = 4
    }

    /// <summary>
    /// As a record struct, equality compares both private flags, so two pairs built with the same
    /// arguments are equal.
    /// </summary>
    internal readonly record struct FlagPair
    {
        private readonly bool _opensGroup;
        private readonly bool _closesGroup;

        public FlagPair(bool opensGroup, bool closesGroup)
        {
            _opensGroup = opensGroup;
            _closesGroup = closesGroup;
        }
    }

    /// <summary>
    /// Every member takes _sync, so the registry can be shared across threads. Keys compare
    /// case-insensitively.
    /// </summary>
    internal sealed class KeyRegistry
    {
        private readonly object _sync = new();
        private readonly HashSet<string> _seenClosers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many keys are held.</summary>
        internal int Count()
        {
            lock (_sync) return _seenClosers.Count;
        }

        /// <summary>Drops the keys that are not among the open ones and returns the dropped keys.</summary>
        internal List<string> RemoveClosed(IEnumerable<string> openKeys)
        {
            // The caller's sequence is copied before the lock is taken, so enumerating it never
            // happens while other registry calls are blocked; the copy matches case-insensitively
            // like the registry.
            var open = new HashSet<string>(openKeys, StringComparer.OrdinalIgnoreCase);
            lock (_sync)
            {
                var removed = new List<string>();
                // Dropped keys are collected first and removed after the loop, because changing a
                // HashSet while enumerating it throws. For example, held {a, b, c} with open {B}
                // returns [a, c] and leaves {b}.
                foreach (string key in _seenClosers)
                {
                    if (!open.Contains(key)) removed.Add(key);
                }
                _seenClosers.ExceptWith(removed);
                return removed;
            }
        }

        internal bool Contains(string key)
        {
            // A null key answers false even if Add once stored null, since HashSet accepts null
            // elements.
            lock (_sync) return key != null && _seenClosers.Contains(key);
        }

        internal void Add(string key)
        {
            lock (_sync) _seenClosers.Add(key);
        }

        internal void Remove(string key)
        {
            lock (_sync) _seenClosers.Remove(key);
        }
    }

    /// <summary>
    /// Holds a per-key expiry time and a per-key set of closers, both case-insensitive, with a
    /// default window of three seconds.
    /// </summary>
    internal sealed class TimedGroupStore
    {
        private readonly object _sync = new();
        private readonly Dictionary<string, DateTime> _staleUntilUtc = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _seenClosers = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Allows at most one run at a time. The next run is allowed one interval after the previous
    /// run finished, not after it started.
    /// </summary>
    internal sealed class ThrottleState
    {
        private readonly TimeSpan _interval;
        private readonly object _sync = new();
        private bool _running;
        /// <summary>
        /// MinValue lets the first TryStart pass the time check.
        /// </summary>
        private DateTime _nextRunUtc = DateTime.MinValue;

        internal ThrottleState(TimeSpan interval)
        {
            _interval = interval;
        }

        /// <summary>Starts a run when none is running and the interval since the last one has passed.</summary>
        internal bool TryStart(DateTime nowUtc)
        {
            lock (_sync)
            {
                // With a 5 s interval and Finish at 10:00:00, TryStart at 10:00:03 returns false
                // and at 10:00:05 returns true. A caller who got true must call Finish, or every
                // later TryStart keeps returning false.
                if (_running || nowUtc < _nextRunUtc) return false;
                _running = true;
                return true;
            }
        }

        /// <summary>Ends the running pass; the next may start one interval from now.</summary>
        internal void Finish()
        {
            lock (_sync)
            {
                _running = false;
                // The window is measured from the real finish time read here, not from any time a
                // caller passed in.
                _nextRunUtc = DateTime.UtcNow + _interval;
            }
        }
    }

    internal class PolicyViolationException : Exception
    {
        public PolicyViolationException() : base(StringLookup.LookupString(735107271))
        {
        }

        /// <summary>
        /// Protected so a subclass can supply its own message while staying catchable as
        /// PolicyViolationException.
        /// </summary>
        protected PolicyViolationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A sealed record, so two descriptors are equal when all six fields match. None of the
    /// factories below pass bypassLicenseCheck, so it stays false for every table entry.
    /// </summary>
    private sealed record PolicyDescriptor
    {
        private readonly OperationKind _managedPolicy;
        private readonly bool _redundantUpdatePolicy;
        private readonly string _closedSemantic;
        private readonly string _openedSemantic;
        private readonly string[] _stateSemantics;
        private readonly bool _bypassLicenseCheck;

        public PolicyDescriptor(OperationKind managedPolicy, bool redundantUpdatePolicy = false, string closedSemantic = null, string openedSemantic = "", string[] stateSemantics = null, bool bypassLicenseCheck = false)
        {
            _managedPolicy = managedPolicy;
            _redundantUpdatePolicy = redundantUpdatePolicy;
            _closedSemantic = closedSemantic;
            _openedSemantic = openedSemantic;
            _stateSemantics = stateSemantics;
            _bypassLicenseCheck = bypassLicenseCheck;
        }
    }

    /// <summary>
    /// Bundles a gate, an attempt and its token; this is the value carried per call chain by
    /// _scope.
    /// </summary>
    private sealed class AttemptRunner
    {
        private readonly SingleFlightGate _gate;
        private readonly Func<Task<bool>> _attempt;
        private readonly CancellationToken _cancellationToken;

        internal AttemptRunner(SingleFlightGate gate, Func<Task<bool>> attempt, CancellationToken cancellationToken)
        {
            _gate = gate;
            _attempt = attempt;
            _cancellationToken = cancellationToken;
        }
    }

    /// <summary>
    /// Callers that overlap share one attempt task. _waiters counts them, and _current lives until
    /// the last of them leaves.
    /// </summary>
    internal sealed class SingleFlightGate
    {
        private readonly object _sync = new object();

        private int _waiters;

        private Task<bool> _current;

        private Task _tail = Task.CompletedTask;

        private TaskCompletionSource _release;

        /// <summary>Callers waiting on the attempt in flight, that attempt's own caller included.</summary>
        internal int WaiterCount()
        {
            lock (_sync) return _waiters;
        }

        /// <summary>
        /// Runs the attempt unless one is in flight, in which case the caller awaits that attempt's
        /// result instead of starting its own.
        /// </summary>
        internal async Task<bool> Run(Func<Task<bool>> attempt)
        {
            Task<bool> current;
            lock (_sync)
            {
                // Only a caller who finds _current null invokes attempt. The attempt's synchronous
                // part runs while _sync is held, so other callers block until it returns its task.
                // If it throws there, the exception leaves before _waiters is counted and _current
                // stays null.
                _current ??= attempt();
                current = _current;
                _waiters++;
            }
            try
            {
                // Every waiter awaits the same task, so a faulted attempt rethrows its exception
                // to each of them. A caller arriving after completion but before the last waiter
                // leaves gets the finished result without a new attempt.
                return await current.ConfigureAwait(true);
            }
            finally
            {
                lock (_sync)
                {
                    // The last waiter out clears _current so the next Run starts fresh. For
                    // example, A starts (count 1) and B joins (count 2). A leaves (1) and _current
                    // is kept; B leaves (0) and it is cleared; C then runs a new attempt.
                    if (--_waiters == 0 && ReferenceEquals(_current, current)) _current = null;
                }
            }
        }

        internal sealed class GateLease
        {
            private readonly TaskCompletionSource _release;

            private readonly Task _previous;

            internal GateLease(TaskCompletionSource release, Task previous)
            {
                _release = release;
                _previous = previous;
            }
        }
    }

    /// <summary>
    /// Passes its own message through the protected base constructor; handlers catching
    /// PolicyViolationException also catch this type.
    /// </summary>
    internal sealed class StrictViolationException : PolicyViolationException
    {
        public StrictViolationException() : base(StringLookup.LookupString(735107998))
        {
        }
    }

    /// <summary>
    /// The outcomes DecideLock can return.
    /// </summary>
    internal enum LockResult
    {
        Free = 0,
        AlreadyHeld = 1,
        LimitReached = 2,
        Stale = 3
    }

    /// <summary>How many drawings may be open while the assistant holds a drawing's lock.</summary>
    internal static class SessionValidator
    {
        internal const int MaxSessions = 16;

        /// <summary>
        /// Zero or negative counts fail as well as counts above 16; for example 0 gives false, 16
        /// true and 17 false.
        /// </summary>
        internal static bool IsWithinLimit(int sessionCount) => sessionCount > 0 && sessionCount <= MaxSessions;
    }

    /// <summary>Most rows one validation may report and save.</summary>
    internal const int MaxRows = 10000;

    /// <summary>
    /// The parameterless write factory leaves the redundant-update flag false and the semantics at
    /// the constructor defaults.
    /// </summary>
    private static PolicyDescriptor WritePolicy() => new PolicyDescriptor(OperationKind.Write);

    private static PolicyDescriptor WritePolicy(bool redundantUpdate) => new PolicyDescriptor(OperationKind.Write, redundantUpdate);

    /// <summary>
    /// Same as the two-argument write factory but also passes the closed, opened and state
    /// semantics.
    /// </summary>
    private static PolicyDescriptor WritePolicy(bool redundantUpdate, string closedSemantic, string openedSemantic, string[] stateSemantics)
        => new PolicyDescriptor(OperationKind.Write, redundantUpdate, closedSemantic, openedSemantic, stateSemantics);

    /// <summary>
    /// Custom descriptors always get redundantUpdate false; only the semantics vary.
    /// </summary>
    private static PolicyDescriptor CustomPolicy(string closedSemantic, string openedSemantic, string[] stateSemantics)
        => new PolicyDescriptor(OperationKind.Custom, false, closedSemantic, openedSemantic, stateSemantics);

    private static PolicyDescriptor ReadPolicy() => new PolicyDescriptor(OperationKind.Read);

    private static PolicyDescriptor DryRunPolicy() => new PolicyDescriptor(OperationKind.DryRun);

    /// <summary>
    /// Passes when the lock is already held; otherwise runs the acquiring attempt and throws
    /// PolicyViolationException when it fails.
    /// </summary>
    internal static async Task EnsureHeldAsync(Func<bool> isHeld, Func<Task<bool>> acquire)
    {
        // isHeld is checked first, so acquire is never invoked when the lock is already held. An
        // exception thrown by acquire propagates unchanged; only a false result becomes
        // PolicyViolationException.
        if (isHeld()) return;
        if (!await acquire().ConfigureAwait(true)) throw new PolicyViolationException();
    }

    /// <summary>True when the task ends within the timeout; otherwise onTimeout runs and the answer is false.</summary>
    internal static async Task<bool> CompletesWithinAsync(Task task, TimeSpan timeout, Action onTimeout)
    {
        // WhenAny returns whichever finishes first and does not throw itself. Neither the delay
        // nor the task is cancelled, so after a timeout the task keeps running. For example, a 1 s
        // task with a 3 s timeout gives true.
        if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(true) == task)
        {
            // Awaiting the finished task again surfaces its exception or cancellation, which
            // WhenAny would otherwise hide.
            await task.ConfigureAwait(true);
            return true;
        }
        onTimeout();
        return false;
    }

    /// <summary>Whether the active document is the given one.</summary>
    internal static bool IsSameDocument(Autodesk.AutoCAD.ApplicationServices.Document active, Autodesk.AutoCAD.ApplicationServices.Document document)
        => active != null && document != null && (ReferenceEquals(active, document) || string.Equals(active.Name, document.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decides whether the drawing's lock may be taken: too many open drawings stop it, a key
    /// still registered is held already, or stale when more keys are held than drawings are open.
    /// </summary>
    internal static LockResult DecideLock(int sessionCount, KeyRegistry registry, string key)
    {
        // The limit is checked before the registry is consulted, so 20 open drawings give
        // LimitReached whatever the key. A null or unregistered key is Free. With 3 drawings and
        // the key registered, 4 held keys give Stale and 3 give AlreadyHeld.
        if (!SessionValidator.IsWithinLimit(sessionCount)) return LockResult.LimitReached;
        if (!registry.Contains(key)) return LockResult.Free;
        return registry.Count() > sessionCount ? LockResult.Stale : LockResult.AlreadyHeld;
    }

    /// <summary>True when the handles and rows of one validation together pass the row limit.</summary>
    internal static bool IsOverLimit(int handleCount, int itemCount) => handleCount + itemCount > MaxRows;

    /// <summary>True when one of the expected handles is no longer present.</summary>
    internal static bool HasConflicts(IEnumerable<string> expected, IEnumerable<string> present)
    {
        // Null expected handles are skipped, and an empty expected list gives false. For example,
        // expected {A1, B2} with present {a1} returns true because B2 is missing.
        var found = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        foreach (string handle in expected)
        {
            if (handle != null && !found.Contains(handle)) return true;
        }
        return false;
    }

    /// <summary>
    /// Serializes an anonymous object, so "x" becomes {"error":"x"}. Quotes and control characters
    /// are escaped by the serializer, and a null message yields a JSON null value.
    /// </summary>
    internal static string FormatError(string message) => System.Text.Json.JsonSerializer.Serialize(new { error = message });
}

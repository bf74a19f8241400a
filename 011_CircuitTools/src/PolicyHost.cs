using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal static partial class PolicyHost
{
    /// <summary>
    /// Maps each operation key to its write-guard policy; keys compare ordinally, so case must
    /// match exactly. A key can appear only once, since a repeated key in this initializer throws
    /// when the type initializes.
    /// </summary>
    private static readonly Dictionary<string, PolicyDescriptor> _serviceDefaults = new(StringComparer.Ordinal)
    {
        [StringLookup.LookupString(735219926)] = fqq(),
        [StringLookup.LookupString(735415458)] = fqq(),
        [StringLookup.LookupString(735382865)] = fqq(),
        [StringLookup.LookupString(735384077)] = fqq(),
        [StringLookup.LookupString(735221710)] = fqq(),
        [StringLookup.LookupString(735214392)] = fqq(),
        [StringLookup.LookupString(735183945)] = fqq(),
        [StringLookup.LookupString(735255390)] = fqq(),
        [StringLookup.LookupString(735185084)] = fqq(),
        [StringLookup.LookupString(735278550)] = fqq(),
        [StringLookup.LookupString(735444157)] = fqq(),
        [StringLookup.LookupString(735412845)] = fqq(),
        [StringLookup.LookupString(735416426)] = fqq(),
        [StringLookup.LookupString(735379506)] = fqq(),
        [StringLookup.LookupString(735386906)] = fqq(true),
        [StringLookup.LookupString(735392302)] = fqr(),
        [StringLookup.LookupString(735227477)] = fqq(true),
        [StringLookup.LookupString(735188408)] = fqq(true),
        [StringLookup.LookupString(735212870)] = fqq(true),
        [StringLookup.LookupString(735276394)] = fqq(true),
        [StringLookup.LookupString(735276618)] = fqq(true),
        [StringLookup.LookupString(735278783)] = fqq(true),
        [StringLookup.LookupString(735280435)] = fqq(true),
        [StringLookup.LookupString(735248540)] = fqq(true),
        [StringLookup.LookupString(735101171)] = fqq(true),
        [StringLookup.LookupString(735195134)] = fqq(true),
        [StringLookup.LookupString(735393466)] = fqq(true),
        [StringLookup.LookupString(735394362)] = fqq(true),
        [StringLookup.LookupString(735186533)] = fqq(true),
        [StringLookup.LookupString(735301487)] = fqq(true),
        [StringLookup.LookupString(735437745)] = fqq(true),
        [StringLookup.LookupString(735439282)] = fqs(),
        [StringLookup.LookupString(735211212)] = fqq(false),
        [StringLookup.LookupString(735260268)] = fqq(false),
        [StringLookup.LookupString(735400940)] = fqr(),
        [StringLookup.LookupString(735403229)] = fqr(),
        [StringLookup.LookupString(735433387)] = fqq(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735431418), StringLookup.LookupString(735431408), StringLookup.LookupString(735431363), StringLookup.LookupString(735431388), StringLookup.LookupString(735431203) }),
        [StringLookup.LookupString(735190015)] = fqq(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735440800)] = fqq(true, StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735404036) }),
        [StringLookup.LookupString(735195650)] = fqq(StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735420053), StringLookup.LookupString(735420131) }),
        [StringLookup.LookupString(735395542)] = fqq(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735233509)] = fqq(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735296465)] = fqq(),
        [StringLookup.LookupString(735294696)] = fqq(StringLookup.LookupString(735431005), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735293821), StringLookup.LookupString(735293760) }),
        [StringLookup.LookupString(735412216)] = fqq(StringLookup.LookupString(735426649), StringLookup.LookupString(735398144), new string[] { StringLookup.LookupString(735431418) }),
        [StringLookup.LookupString(735266680)] = fqq(StringLookup.LookupString(735431005), StringLookup.LookupString(735430824), new string[] { StringLookup.LookupString(735418463), StringLookup.LookupString(735418452), StringLookup.LookupString(735419297), StringLookup.LookupString(735419319) }),
        [StringLookup.LookupString(735224574)] = fqs(),
        [StringLookup.LookupString(735403400)] = fqs(),
        [StringLookup.LookupString(735423400)] = fqs(),
        [StringLookup.LookupString(735198025)] = fqs()
    };

    /// <summary>
    /// Flows with the async execution context, so each logical call chain sees its own runner and
    /// awaited continuations keep it, while parallel chains do not share it.
    /// </summary>
    private static readonly AsyncLocal<AttemptRunner> _scope = new();

    /// <summary>
    /// Numeric values are explicit, so persisted or compared values stay stable if members are
    /// reordered.
    /// </summary>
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
    /// As a record struct, two pairs compare equal when both flags match.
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

    internal sealed class KeyRegistry
    {
        private readonly object _sync = new();
        /// <summary>
        /// Closer keys are tracked case-insensitively, so names differing only in case count as
        /// one.
        /// </summary>
        private readonly HashSet<string> _seenClosers = new(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class TimedGroupStore
    {
        private readonly object _sync = new();
        /// <summary>
        /// Holds, per key, the UTC time until which a group stays stale; keys ignore case.
        /// </summary>
        private readonly Dictionary<string, DateTime> _staleUntilUtc = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> _seenClosers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A stale group lasts three seconds unless another window is supplied.
        /// </summary>
        internal static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Fields are guarded by _sync; _running and _nextRunUtc together decide whether a new run may
    /// start.
    /// </summary>
    internal sealed class ThrottleState
    {
        private readonly TimeSpan _interval;
        private readonly object _sync = new();
        private bool _running;
        /// <summary>
        /// MinValue lets the first run proceed at once, since any current time is later.
        /// </summary>
        private DateTime _nextRunUtc = DateTime.MinValue;

        internal ThrottleState(TimeSpan interval)
        {
            _interval = interval;
        }
    }

    internal class PolicyViolationException : Exception
    {
        public PolicyViolationException() : base(StringLookup.LookupString(735107271))
        {
        }

        /// <summary>
        /// Protected, so only derived types can supply their own message.
        /// </summary>
        protected PolicyViolationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Immutable policy for one operation; two descriptors with equal field values compare equal.
    /// </summary>
    private sealed record PolicyDescriptor
    {
        private readonly OperationKind _managedPolicy;
        private readonly bool _redundantUpdatePolicy;
        private readonly string _closedSemantic;
        private readonly string _openedSemantic;
        private readonly string[] _stateSemantics;
        private readonly bool _bypassLicenseCheck;

        /// <summary>
        /// An unset closedSemantic stays null while openedSemantic defaults to an empty string;
        /// code reading these must handle both.
        /// </summary>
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
    /// Binds one attempt to the gate it runs behind and the token that can cancel it.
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

    internal sealed class SingleFlightGate
    {
        /// <summary>
        /// All mutable gate fields below are read and written only while holding this lock.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Count of callers queued behind the current attempt.
        /// </summary>
        private int _waiters;

        /// <summary>
        /// The in-flight attempt, shared so concurrent callers await one result instead of starting
        /// their own.
        /// </summary>
        private Task<bool> _current;

        /// <summary>
        /// End of the lease chain; starts completed so the first lease need not wait.
        /// </summary>
        private Task _tail = Task.CompletedTask;

        private TaskCompletionSource _release;

        /// <summary>
        /// One link in the chain: a holder waits on _previous, and completing _release frees the
        /// next holder.
        /// </summary>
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
    /// Derives from PolicyViolationException, so handlers for the base type also catch this one.
    /// </summary>
    internal sealed class StrictViolationException : PolicyViolationException
    {
        public StrictViolationException() : base(StringLookup.LookupString(735107998))
        {
        }
    }
}

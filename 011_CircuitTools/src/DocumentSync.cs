using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal static partial class DocumentSync
{
    private static volatile string activeDocumentKey;
    private static volatile bool releaseRequested;
    private static bool eventsRegistered;
    private static string lastDocumentKey;
    private static bool startupChecked;
    private static readonly PolicyHost.SingleFlightGate gate = new PolicyHost.SingleFlightGate();
    private static readonly PolicyHost.KeyRegistry lockedKeys = new PolicyHost.KeyRegistry();
    private static readonly TimeSpan lockTimeout = System.TimeSpan.FromSeconds(30);
    private static readonly TimeSpan retryDelay = System.TimeSpan.FromMilliseconds(400);
    private static readonly PolicyHost.TimedGroupStore groupStore = new PolicyHost.TimedGroupStore();
    private static readonly PolicyHost.ThrottleState refreshThrottle = new PolicyHost.ThrottleState(TimeSpan.FromSeconds(1));
    private static readonly TimeSpan commandTimeout = System.TimeSpan.FromSeconds(5);

    private static async Task EnsurePolicyAsync()
    {
        try
        {
            await PolicyHost.EnsureHeldAsync(HoldsActiveLock, TakeActiveLockAsync);
        }
        catch (PolicyHost.PolicyViolationException ex)
        {
            Serilog.Log.Warning(StringLookup.LookupString(735103658), ex.Message);
            throw;
        }
    }

    private static async Task<T> InvokeWhenReadyAsync<T>(Func<T> function)
    {
        await EnsureDrawingLockAsync();
        return function();
    }

    private static async Task<T> RunWhenReadyAsync<T>(Func<Task<T>> function)
    {
        await EnsureDrawingLockAsync();
        return await function();
    }

    private static async Task<bool> RunInCommandContextAsync(DocumentCollection documents, Document document, string documentKey)
    {
        var context = new DocumentCommandContext
        {
            Documents = documents,
            Document = document,
            DocumentKey = documentKey,
            IsCompleted = false
        };
        bool completed = await PolicyHost.CompletesWithinAsync(context.ExecuteAsync(), commandTimeout, new Action(context.GiveUp));
        if (!completed)
        {
            Serilog.Log.Warning(StringLookup.LookupString(735104761), context.DocumentKey, commandTimeout.TotalSeconds);
        }
        return completed;
    }

    private static async Task<bool> IsActiveDocumentAsync(Document document)
    {
        await EnsureDrawingLockAsync();
        return PolicyHost.IsSameDocument(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, document);
    }

    private static async void RefreshDocumentLocks()
    {
        try
        {
            // Nothing is locked, so StopIdleWatch is called and the rest of the refresh (gate, throttle,
            // document scan) is skipped.
            if (lockedKeys.Count() == 0)
            {
                StopIdleWatch();
                return;
            }
            // Leave locks alone while gate.WaiterCount() reports work in flight, so a running lock attempt
            // is not raced by this release pass.
            if (gate.WaiterCount() > 0) { return; }
            // Throttled to one pass per second; the finally block below calls Finish() again only
            // once a pass has got past this check.
            if (!refreshThrottle.TryStart(DateTime.UtcNow)) { return; }
            try
            {
                DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var openKeys = new List<string>();
                foreach (Document document in documents)
                {
                    openKeys.Add(LockKey(document));
                }
                // Keys of drawings that are no longer open are dropped from lockedKeys here,
                // before the active drawing is considered.
                foreach (string removedKey in lockedKeys.RemoveClosed(openKeys))
                {
                    Serilog.Log.Information(StringLookup.LookupString(735104944), removedKey);
                }
                // Dropping closed drawings may have emptied the registry, which ends the pass the
                // same way as the first check.
                if (lockedKeys.Count() == 0)
                {
                    StopIdleWatch();
                    return;
                }
                Document activeDocument = documents.MdiActiveDocument;
                string activeKey = activeDocument == null ? null : LockKey(activeDocument);
                // Only a locked active drawing can have its lock released; with no active drawing
                // or an unlocked one, the pass stops.
                if (activeKey == null || !lockedKeys.Contains(activeKey)) { return; }
                // A nonzero LockWanted() means the active drawing still needs its lock, so it is kept.
                if (LockWanted() != 0) { return; }
                // ConfigureAwait(true) returns to the captured context, so lockedKeys and the log
                // call resume where the pass started.
                if (await ReleaseLockAsync(activeKey, StringLookup.LookupString(735104781)).ConfigureAwait(true))
                {
                    // The key leaves lockedKeys only when ReleaseLockAsync reports true; if ReleaseLockAsync returns false,
                    // the key stays and a later pass tries again.
                    lockedKeys.Remove(activeKey);
                    Serilog.Log.Information(StringLookup.LookupString(735104796), activeDocument.Name);
                    if (lockedKeys.Count() == 0)
                    {
                        StopIdleWatch();
                    }
                }
            }
            finally
            {
                refreshThrottle.Finish();
            }
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Warning(ex, StringLookup.LookupString(735104699));
        }
    }

    private sealed class DocumentCheckContext
    {
        public string DocumentName;

        internal async Task<bool> CheckDocumentAsync()
        {
            try
            {
                DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                Document document = documents.MdiActiveDocument;
                if (document == null) { return false; }
                string activeName = document.Name;
                string documentKey = LockKey(document);
                int sessionCount = OpenDocumentCount();
                // The session count is read before the switch, so each log line reports the count
                // the decision was made with.
                switch (PolicyHost.DecideLock(sessionCount, lockedKeys, documentKey))
                {
                    case PolicyHost.LockResult.AlreadyHeld:
                        Serilog.Log.Information(StringLookup.LookupString(735103459), DocumentName, activeName, sessionCount);
                        return false;
                    case PolicyHost.LockResult.LimitReached:
                        Serilog.Log.Warning(StringLookup.LookupString(735103235), DocumentName, activeName, sessionCount);
                        return false;
                    case PolicyHost.LockResult.Stale:
                        Serilog.Log.Warning(StringLookup.LookupString(735103129), activeName, DocumentName);
                        // A stale lock must be released through ReleaseLockAsync before the key is dropped; if
                        // the release fails, the check is abandoned.
                        if (!await ReleaseLockAsync(documentKey, StringLookup.LookupString(735103039)))
                        {
                            return false;
                        }
                        lockedKeys.Remove(documentKey);
                        break;
                }
                // Entering the command context is bounded by commandTimeout (5 s); a timeout
                // counts as failure and nothing is recorded.
                if (!await RunInCommandContextAsync(documents, document, StringLookup.LookupString(735102987)))
                {
                    return false;
                }
                // The count is read again because it may have changed while the command ran; the
                // value from the start is not reused.
                int currentCount = OpenDocumentCount();
                if (!PolicyHost.SessionValidator.IsWithinLimit(currentCount))
                {
                    Serilog.Log.Warning(StringLookup.LookupString(735102977), DocumentName, activeName, currentCount);
                    return false;
                }
                // activeDocumentKey is set and releaseRequested cleared only after every check has
                // passed, so a failed attempt leaves both unchanged.
                activeDocumentKey = documentKey;
                releaseRequested = false;
                StartIdleWatch();
                Serilog.Log.ForContext(StringLookup.LookupString(735403065), StringLookup.LookupString(735103873), false)
                    .Information(StringLookup.LookupString(735103888), DocumentName, activeName, currentCount);
                return true;
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, StringLookup.LookupString(735103801), DocumentName);
                return false;
            }
        }
    }

    private sealed partial class DocumentCommandContext
    {
        public DocumentCollection Documents;
        public bool IsCompleted;
        public Document Document;
        public string DocumentKey;

        internal async Task ExecuteAsync()
        {
            // RegisterLock runs through ExecuteInCommandContextAsync on this document collection with null
            // as its data argument.
            await Documents.ExecuteInCommandContextAsync(RegisterLock, null);
        }

        /// <summary>Runs in the command context: registers the drawing's lock unless the wait was given up.</summary>
        private Task RegisterLock(object data)
        {
            if (!IsCompleted)
            {
                lockedKeys.Add(LockKey(Document));
                IsCompleted = true;
            }
            return Task.CompletedTask;
        }

        /// <summary>Gives the context up after a timeout, so a late run registers nothing.</summary>
        internal void GiveUp() => IsCompleted = true;
    }

    /// <summary>Makes sure the assistant holds the active drawing's lock before it reads or writes the drawing.</summary>
    internal static Task EnsureDrawingLockAsync() => EnsurePolicyAsync();

    internal static Task SyncAsync() => EnsureDrawingLockAsync();

    internal static Task WaitForIdleAsync() => EnsureDrawingLockAsync();

    internal static Task FlushPendingAsync() => EnsureDrawingLockAsync();

    internal static Task SwitchToDocumentContextAsync() => EnsureDrawingLockAsync();

    internal static Task<bool> EnsureDocumentActiveAsync(Document document) => IsActiveDocumentAsync(document);

    /// <summary>Whether the active drawing's lock is held and no release was asked for.</summary>
    private static bool HoldsActiveLock()
    {
        Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || releaseRequested) return false;
        string key = LockKey(document);
        return key == activeDocumentKey && lockedKeys.Contains(key);
    }

    /// <summary>
    /// Takes the active drawing's lock: one attempt at a time through the gate, tried again every
    /// retryDelay until lockTimeout has passed.
    /// </summary>
    private static async Task<bool> TakeActiveLockAsync()
    {
        DateTime giveUpUtc = DateTime.UtcNow + lockTimeout;
        while (true)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return false;
            var check = new DocumentCheckContext { DocumentName = document.Name };
            if (await gate.Run(check.CheckDocumentAsync)) return true;
            if (DateTime.UtcNow + retryDelay > giveUpUtc) return false;
            await Task.Delay(retryDelay);
        }
    }

    /// <summary>Releases the lock of the drawing with the given key in the command context.</summary>
    private static async Task<bool> ReleaseLockAsync(string documentKey, string reason)
    {
        var released = false;
        Task release = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(data =>
        {
            if (activeDocumentKey == documentKey) activeDocumentKey = null;
            released = true;
            return Task.CompletedTask;
        }, null);
        if (!await PolicyHost.CompletesWithinAsync(release, commandTimeout, () => { }))
        {
            Serilog.Log.Warning(StringLookup.LookupString(735104761), reason, commandTimeout.TotalSeconds);
        }
        return released;
    }

    /// <summary>The key a drawing's lock is registered under: its name.</summary>
    private static string LockKey(Document document) => document.Name;

    /// <summary>How many drawings are open.</summary>
    private static int OpenDocumentCount() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count;

    /// <summary>Nonzero while the active drawing's lock is still wanted: until a release is asked for.</summary>
    private static int LockWanted() => releaseRequested ? 0 : 1;

    /// <summary>Lets the idle pass watch the held locks.</summary>
    private static void StartIdleWatch()
    {
        if (eventsRegistered) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        eventsRegistered = true;
    }

    /// <summary>No lock is held any more: the idle pass stops and no drawing counts as locked.</summary>
    private static void StopIdleWatch()
    {
        activeDocumentKey = null;
        if (!eventsRegistered) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        eventsRegistered = false;
    }

    private static void OnIdle(object sender, EventArgs e) => RefreshDocumentLocks();
}

/*
 * Applies a stored preview's script to its drawing only after re-checking that the preview is
 * still valid. The session is taken from the store by key. It is rejected if it has passed the
 * expiry window or if another drawing is active. Otherwise a check script runs under a document
 * lock, and its output must pass the check and equal the session's fingerprint. Only then does the
 * apply script run under a second lock. Each path ends in a logged PreviewOutcome, and the store
 * is called with Remove, or with Release in the wrong-drawing paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using zalrora.UI;

internal static partial class PreviewCoordinator
{
    /// <summary>
    /// Age is measured from the session's construction time to host.UtcNow; the whole minutes (30)
    /// also appear in the expiry log entry and message.
    /// </summary>
    internal static readonly TimeSpan ExpiryWindow = TimeSpan.FromMinutes(30);

    internal static async Task<PreviewOutcome> RenderPreviewAsync(KeyedCache store, string key, CallbackHooks host, CancellationToken cancellation)
    {
        // A null from Take ends the call with NotFound, and no other store method is called for
        // this key.
        PreviewSession session = store.Take(key);
        if (session == null)
        {
            host.Log(false, StringLookup.LookupString(735086788), new object[] { key });
            return new PreviewOutcome(PreviewOutcomeKind.NotFound, StringLookup.LookupString(735086704));
        }

        // This flag is set just before the apply script runs. The catch blocks read it to tell a
        // failure during the checks from one during or after applying.
        bool applying = false;
        try
        {
            // Example: a session created at 10:00 and run at 10:31 is 31 minutes old, so it is
            // removed and reported Expired. At exactly 30 minutes it passes, since the test is
            // strictly greater.
            if (host.UtcNow() - session.GetCreatedAtUtc() > ExpiryWindow)
            {
                store.Remove(key);
                host.Log(false, StringLookup.LookupString(735087533), new object[] { key, session.Label, (int)ExpiryWindow.TotalMinutes });
                return new PreviewOutcome(PreviewOutcomeKind.Expired, BuildMessage());
            }

            var active = await host.GetActiveDrawing().ConfigureAwait(false);
            // Item1 of the active drawing is compared as a path, and Item2 is only logged. On a
            // mismatch, Release is called instead of the Remove used by the other failures.
            if (!ResourceStrings.SamePath(session.DrawingPath, active.Item1))
            {
                store.Release(key);
                host.Log(false, StringLookup.LookupString(735087575), new object[] { key, active.Item2, session.DrawingName });
                return new PreviewOutcome(PreviewOutcomeKind.WrongDrawing, PreviewCardSet.OpenDrawingMessage(BuildMessage(session.DrawingName)));
            }

            string checkResult;
            // The lock is disposed before the output is examined, so the check and the apply each
            // hold their own lock.
            using (host.LockDocument(session.DrawingPath))
            {
                checkResult = await session.Runner(ResourceStrings.BuildCheckScript(session.Script), cancellation).ConfigureAwait(false);
            }

            // Check output that is null or only whitespace gets a fixed message instead of an
            // empty card.
            if (!ResourceStrings.IsCheckOk(checkResult))
            {
                store.Remove(key);
                host.Log(true, StringLookup.LookupString(735087429), new object[] { key, session.Label, checkResult });
                return new PreviewOutcome(
                    PreviewOutcomeKind.Failed,
                    (checkResult ?? string.Empty).Trim().Length == 0 ? StringLookup.LookupString(735087344) : BuildMessage(checkResult));
            }

            // A passing check whose output differs from the dry run's recorded output means the
            // drawing changed since the preview, so the preview is reported Stale.
            if (!ResourceStrings.MatchesFingerprint(session.Fingerprint, checkResult))
            {
                store.Remove(key);
                host.Log(false, StringLookup.LookupString(735087136), new object[] { key, session.Label });
                return new PreviewOutcome(PreviewOutcomeKind.Stale, StringLookup.LookupString(735087184));
            }

            // This is the last cancellation point before applying. From here on, document errors
            // and other exceptions are reported as Interrupted.
            cancellation.ThrowIfCancellationRequested();
            applying = true;

            string applyResult;
            using (host.LockDocument(session.DrawingPath))
            {
                applyResult = await session.Runner(ResourceStrings.BuildApplyScript(session.Script), cancellation).ConfigureAwait(false);
            }

            var parsed = ResourceStrings.ParseResult(applyResult, session.Target);
            ResourceStrings.ApplyStatus status = parsed.Item1;
            string detail = parsed.Item2;
            // Removal happens before the status switch, so every parsed apply result consumes the
            // session.
            store.Remove(key);

            switch (status)
            {
                case ResourceStrings.ApplyStatus.Applied:
                    host.Log(false, StringLookup.LookupString(735088117), new object[] { key, session.Label, session.Target });
                    return new PreviewOutcome(PreviewOutcomeKind.Success, BuildMessage(detail));
                case ResourceStrings.ApplyStatus.Purged:
                    // The purge note is read before PurgeAsync runs; when it is null, the parsed
                    // detail is used in both the log and the message.
                    string purgeNote = host.ReadPurgeNote();
                    await host.PurgeAsync(session.Label).ConfigureAwait(false);
                    host.Log(false, StringLookup.LookupString(735087879), new object[] { key, session.Label, purgeNote ?? detail });
                    return new PreviewOutcome(PreviewOutcomeKind.Cancelled, BuildMessage(PurgeMessages.Describe(purgeNote ?? detail)));
                default:
                    host.Log(true, StringLookup.LookupString(735087956), new object[] { key, session.Label, detail });
                    return new PreviewOutcome(PreviewOutcomeKind.Failed, BuildMessage(detail));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any stage, including during the apply run, removes the session,
            // purges by its label and reports Cancelled.
            store.Remove(key);
            string purgeNote = host.ReadPurgeNote();
            await host.PurgeAsync(session.Label).ConfigureAwait(false);
            host.Log(false, StringLookup.LookupString(735088266), new object[] { key, session.Label });
            return new PreviewOutcome(
                PreviewOutcomeKind.Cancelled,
                purgeNote == null ? StringLookup.LookupString(735088171) : BuildMessage(PurgeMessages.Describe(purgeNote)));
        }
        catch (Exception ex) when (host.IsDocumentError(ex))
        {
            // A document error before applying is treated like a wrong active drawing, so Release
            // is called and the user is asked to open the drawing.
            if (!applying)
            {
                store.Release(key);
                host.Log(false, StringLookup.LookupString(735087865), new object[] { key, session.Label });
                return new PreviewOutcome(PreviewOutcomeKind.WrongDrawing, PreviewCardSet.OpenDrawingMessage(BuildMessage(session.DrawingName)));
            }

            store.Remove(key);
            host.Log(true, StringLookup.LookupString(735087714), new object[] { key, session.Label });
            return new PreviewOutcome(PreviewOutcomeKind.Interrupted, StringLookup.LookupString(735088517));
        }
        catch (Exception ex)
        {
            store.Remove(key);
            // The log text is chosen by the applying flag, matching the Interrupted or Failed kind
            // returned below.
            host.LogError(ex, StringLookup.LookupString(735088414) + session.Label + (applying ? StringLookup.LookupString(735088299) : StringLookup.LookupString(735088500)));
            return new PreviewOutcome(applying ? PreviewOutcomeKind.Interrupted : PreviewOutcomeKind.Failed, BuildMessage(ex.Message));
        }
    }

    /// <summary>
    /// This message is built from the window; with 30 minutes it reads "more than 30 minutes old".
    /// </summary>
    private static string BuildMessage() => "This preview is more than " + (int)ExpiryWindow.TotalMinutes + " minutes old; ask for it again.";

    /// <summary>The detail as the card shows it, trimmed.</summary>
    private static string BuildMessage(string detail) => (detail ?? string.Empty).Trim();
}

/*
 * Runs conversation history for whichever project the scope delegate currently returns, so callers
 * never pass a project id. When no project resolves, reads return empty lists or null and deletes
 * return false. After each successful write, delete or clear, it raises Changed, and
 * ProjectChanged lets the host raise it directly. Turn recording logs and swallows every failure,
 * while list, open, delete and clear let store exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRa.Assistant.History
{
    public interface IConversationStore
    {
        Task<IReadOnlyList<ConversationSummary>> ListAsync(string projectId, DateTimeOffset? before, int limit, CancellationToken ct);
        Task<Conversation> OpenAsync(string projectId, string conversationId, CancellationToken ct);
        Task PutTurnAsync(string projectId, string conversationId, string title, TurnRecord turn, CancellationToken ct);
        Task<bool> DeleteAsync(string projectId, string conversationId, CancellationToken ct);
        Task ClearAsync(string projectId, CancellationToken ct);

        bool SupportsWrites { get; }
        /// <summary>
        /// The defaults let a store that declares only SupportsWrites still delete, and clear only
        /// when it can write.
        /// </summary>
        bool SupportsDelete => true;
        bool SupportsClear => SupportsWrites;
    }

    public sealed class HistoryService
    {
        /// <summary>
        /// Every listing asks the store for at most this many summaries, and no later page is ever
        /// requested.
        /// </summary>
        public const int ListLimit = 50;

        private readonly IConversationStore _store;
        private readonly Func<ProjectScope> _scope;
        public event Action Changed;

        public HistoryService(IConversationStore store, Func<ProjectScope> scope)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public bool CanWrite => _store.SupportsWrites;
        public bool CanDelete => _store.SupportsDelete;
        public bool CanClear => _store.SupportsClear;
        public ProjectScope Scope => CurrentScope();

        public async Task<IReadOnlyList<ConversationSummary>> ListAsync(CancellationToken ct)
        {
            ProjectScope scope = CurrentScope();
            if (scope == null) return Array.Empty<ConversationSummary>();
            // A null cursor asks for the first batch the store returns.
            IReadOnlyList<ConversationSummary> values = await _store.ListAsync(scope.ProjectId, null, ListLimit, ct).ConfigureAwait(false);
            // A store that returns null is treated as having no conversations.
            return values ?? Array.Empty<ConversationSummary>();
        }

        public async Task<Conversation> OpenAsync(string conversationId, CancellationToken ct)
        {
            ProjectScope scope = CurrentScope();
            if (scope == null || string.IsNullOrWhiteSpace(conversationId)) return null;
            return await _store.OpenAsync(scope.ProjectId, conversationId, ct).ConfigureAwait(false);
        }

        public Task RecordTurnAsync(string conversationId, string firstQuestion, TurnRecord turn)
        {
            return RecordTurnAsync(CurrentScope(), conversationId, firstQuestion, turn);
        }

        /// <summary>
        /// A caller can pass a scope it captured earlier, so the turn is stored under that project
        /// even if the current scope has since changed.
        /// </summary>
        public async Task RecordTurnAsync(ProjectScope scope, string conversationId, string firstQuestion, TurnRecord turn)
        {
            try
            {
                if (turn == null || string.IsNullOrWhiteSpace(conversationId) || scope == null || !_store.SupportsWrites) return;
                // The title comes from the conversation's first question and falls back to this
                // turn's question when that is blank.
                string title = ConversationHistoryLogic.Title(string.IsNullOrWhiteSpace(firstQuestion) ? turn.Question : firstQuestion);
                // The write gets no cancellation token, so once started it is never cancelled by
                // the caller.
                await _store.PutTurnAsync(scope.ProjectId, conversationId, title, turn, CancellationToken.None).ConfigureAwait(false);
                RaiseChanged();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to persist conversation turn {Seq} ({ConversationId})", turn?.Seq, conversationId);
            }
        }

        public async Task<bool> DeleteAsync(string conversationId, CancellationToken ct)
        {
            ProjectScope scope = CurrentScope();
            if (scope == null || string.IsNullOrWhiteSpace(conversationId)) return false;
            bool removed = await _store.DeleteAsync(scope.ProjectId, conversationId, ct).ConfigureAwait(false);
            // Observers are notified only when the store reports that something was actually
            // removed.
            if (removed) RaiseChanged();
            return removed;
        }

        /// <summary>
        /// This overload ignores the current scope and targets the given project.
        /// </summary>
        public async Task<bool> DeleteAsync(string projectId, string conversationId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(conversationId)) return false;
            bool removed = await _store.DeleteAsync(projectId, conversationId, ct).ConfigureAwait(false);
            if (removed) RaiseChanged();
            return removed;
        }

        /// <summary>
        /// With no resolvable scope the project id is null, so the clear does nothing.
        /// </summary>
        public Task ClearAsync(CancellationToken ct) { return ClearAsync(CurrentScope()?.ProjectId, ct); }

        public async Task ClearAsync(string projectId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return;
            await _store.ClearAsync(projectId, ct).ConfigureAwait(false);
            // Changed is raised after every clear that reaches the store, even if the project had
            // no conversations.
            RaiseChanged();
        }

        public void ProjectChanged() { RaiseChanged(); }

        /// <summary>
        /// A throwing scope delegate is logged and treated as having no project.
        /// </summary>
        private ProjectScope CurrentScope()
        {
            try { return _scope(); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Failed to CAD project scope"); return null; }
        }

        /// <summary>
        /// A throwing subscriber is logged so it cannot fail a store operation that already
        /// succeeded, though handlers after it in the invocation list do not run.
        /// </summary>
        private void RaiseChanged()
        {
            try { Changed?.Invoke(); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Conversation history observer failed"); }
        }
    }
}

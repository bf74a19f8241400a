using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.Assistant.Contract;
using Telerik.Windows.Controls;

namespace zalrora.UI;

/// <summary>
/// The optional hooks the assistant palette calls out to its host, kept in one
/// holder rather than loosely on the window.
/// </summary>
public sealed class AssistantPaletteHooks
{
    /// <summary>Supplies the assistant engine.</summary>
    public Func<CancellationToken, Task<IAssistantEngine>>? EngineProvider { get; set; }

    /// <summary>Called after the host has replaced the engine.</summary>
    public Func<string>? EngineReplaced { get; set; }

    /// <summary>Called just before each question turn.</summary>
    public Func<CancellationToken, Task<string>>? BeforeQuestion { get; set; }

    /// <summary>Called just before a review turn.</summary>
    public Func<string>? BeforeReview { get; set; }

    /// <summary>Called with each turn's result.</summary>
    public Func<AssistantTurnResult, Task<string>>? AfterTurn { get; set; }

    /// <summary>Whether turn diagnostics are collected.</summary>
    public Func<bool>? TurnDiagnostics { get; set; }

    /// <summary>The remaining message balance shown under the conversation header.</summary>
    public Func<Task<string>>? Balance { get; set; }

    /// <summary>Opens the host's settings.</summary>
    public Action? OpenSettings { get; set; }

    /// <summary>Opens the host's pre-check page.</summary>
    public Action? OpenPrecheck { get; set; }

    /// <summary>Shows the host's device browser for the given names.</summary>
    public Func<IReadOnlyList<string>, bool, Task<string>>? ShowDevices { get; set; }

    /// <summary>Shows a device's signal path.</summary>
    public Func<string, bool, Task<string>>? ShowCircuit { get; set; }

    /// <summary>Hands the host a turn's completed log.</summary>
    public Action<AssistantTurnLog>? TurnLogged { get; set; }

    /// <summary>Whether feedback can be offered.</summary>
    public Func<bool>? FeedbackAvailable { get; set; }

    /// <summary>Takes the tool names flagged when a turn was stopped.</summary>
    public Func<string>? TakeStoppedTools { get; set; }

    /// <summary>Whether write calls return a preview instead of committing.</summary>
    public Func<bool>? WritePreviewEnabled { get; set; }

    /// <summary>Applies a pending preview and reports its outcome.</summary>
    public Func<string, CancellationToken, Task<PreviewOutcome>>? ApplyPreview { get; set; }

    /// <summary>Discards a pending preview without committing it.</summary>
    public Action<string>? DiscardPreview { get; set; }

    /// <summary>Releases every pending preview of the panel.</summary>
    public Action? ForgetPreviews { get; set; }

    /// <summary>The host's conversation history, or null.</summary>
    public SytaRa.Assistant.History.HistoryService? History { get; set; }

    /// <summary>Rebinds the engine to the loaded conversation.</summary>
    public Action<IAssistantEngine, string, bool>? BindConversation { get; set; }

    /// <summary>The host's project name for the history label.</summary>
    public Func<string>? ProjectName { get; set; }

    /// <summary>The host's suggested questions.</summary>
    public IReadOnlyList<string>? Suggestions { get; set; }

    /// <summary>Copies a suggestion to the clipboard and reports the attempt.</summary>
    public Func<string, ClipboardAttempt>? CopyToClipboard { get; set; }

    /// <summary>Live account state for the status bar and the account view.</summary>
    public Func<CancellationToken, Task<SytaRa.Licensing.AccountView>>? Account { get; set; }

    /// <summary>Signs into the account; resolves with a failure's wording, or null when signed in.</summary>
    public Func<CancellationToken, Action, Task<string?>>? SignIn { get; set; }

    /// <summary>Records a license acceptance; null on success, else the failure's wording.</summary>
    public Func<string, Task<string?>>? AcceptTerms { get; set; }

    /// <summary>Signs out of the account.</summary>
    public Func<Task>? SignOut { get; set; }

    /// <summary>Whether the host runs against the staging environment.</summary>
    public bool StagingEnvironment { get; set; }
}

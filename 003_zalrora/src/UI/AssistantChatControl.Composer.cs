using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelveTix;
using SytaRa.Assistant;
using SytaRa.Licensing;
using SytaRa.Logging;
using AlriMex.Assistant.Contract;
using jalnenex_master_template_shared.Models;
using belvetix.Behaviors;

namespace zalrora.UI;

/// <summary>
/// The AI assistant panel (sent/received bubbles, suggestion chips, and the type-and-send bar).
/// </summary>
public partial class AssistantChatControl
{
    /// <summary>Writes a label between a fixed prefix and suffix into its text block.</summary>
    private sealed class StatusLabel
    {
        private readonly TextBlock _block;
        private readonly string _label;

        public StatusLabel(TextBlock block, string label)
        {
            _block = block;
            _label = label;
            _block.Text = ar.ys(-2141154528) + label + ar.ys(-2141158915);
        }

        public bool IsRunning { get; private set; } = true;
    }

    /// <summary>
    /// Keys while the composer has focus: Enter sends, Shift+Enter keeps its normal line break.
    /// </summary>
    private async void Bar_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any Shift combination falls through unhandled, so the box inserts its own line break.
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            return;
        }

        // Marked handled before awaiting, so the Enter key does not also reach the text box as a
        // line break.
        e.Handled = true;
        await SendComposerAsync();
    }

    /// <summary>
    /// Turns a riser preview offer into a question for the assistant, unless a turn is running or
    /// the composer already holds a draft, text or attachments.
    /// </summary>
    private async Task UseRiserPreviewAsync(RiserPreviewOffer offer)
    {
        if (IsBusy())
        {
            ShowNotice(ar.ys(-2141152831), false);
            return;
        }

        // Refuses rather than overwriting, so the user's typed text and pending attachments or
        // pasted images are never replaced by the generated question.
        if (!string.IsNullOrWhiteSpace(Bar.Text) || _attachments.Count > 0 || _pastedImages.Count > 0)
        {
            ShowNotice(ar.ys(-2141152891), false);
            return;
        }

        try
        {
            await AskAsync(AssistantRiserPreviewLogic.UseQuestion(offer.Title, offer.Sheet, offer.FitsSheet, offer.SheetFit));
        }
        catch (Exception ex)
        {
            SytaRa.Logging.ErrorLogger.LogException(ex, ar.ys(-2141152914), ar.ys(-2141153014), ar.ys(-2141152985), 160);
        }
    }

    /// <summary>Refreshes the account periodically, but only while the panel is on screen.</summary>
    private async void AccountTimer_Tick(object sender, EventArgs e)
    {
        // Ticks while the panel is hidden are skipped, so no account requests go out when nobody
        // can see the result.
        if (!IsVisible)
        {
            return;
        }

        await PollAccountAsync();
    }

    /// <summary>
    /// Fetches the account under a new generation, so an older fetch that lands late cannot
    /// overwrite a newer one.
    /// </summary>
    private async Task PollAccountAsync()
    {
        // With no account source on the host there is nothing to poll, and the generation stays
        // unchanged.
        if (_host.Account == null)
        {
            return;
        }

        // Each poll takes a fresh generation; ApplyAccount gets it so a reply that lands after a
        // newer poll has started can be told apart from the latest one.
        int generation = Interlocked.Increment(ref _accountGeneration);
        _accountLoading = true;
        try
        {
            AccountView view = await _host.Account(CancellationToken.None);
            // Stamped only after the fetch succeeds; a failed fetch leaves the previous refresh
            // time in place.
            _accountRefreshedUtc = DateTime.UtcNow;
            await InvokeOnUiAsync(() => ApplyAccount(view, generation));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, ar.ys(-2141152447));
        }
        finally
        {
            // Cleared on success and failure alike, so a thrown fetch never leaves the panel
            // showing a load in progress.
            _accountLoading = false;
        }
    }

    private async void DesignReview_Click(object sender, RoutedEventArgs e)
    {
        await StartDesignReviewAsync();
    }

    /// <summary>Fetches the account under the current generation.</summary>
    private async Task ReloadAccountAsync()
    {
        // Reads the current generation without bumping it, so a reload does not outdate a poll
        // already in flight, and a poll started after this read outdates the reload.
        int generation = _accountGeneration;
        try
        {
            AccountView view = await _host.Account(CancellationToken.None);
            await InvokeOnUiAsync(() => ApplyAccount(view, generation));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, ar.ys(-2141151761));
        }
    }

    /// <summary>
    /// Runs a message through the assistant by placing it in the composer and sending it.
    /// Failures are logged; never throws to the UI.
    /// </summary>
    private async Task SendMessageAsync(string text)
    {
        string? toSend = AssistantWelcomeLogic.ToSend(text, IsBusy(), Welcome.Visibility == Visibility.Visible);
        if (toSend == null)
        {
            return;
        }

        Serilog.Log.Information(ar.ys(-2141153152));
        // The composer is the only send path, so the message is placed there and sent exactly as
        // if typed.
        Bar.Text = toSend;
        try
        {
            await SendComposerAsync();
        }
        catch (Exception ex)
        {
            SytaRa.Logging.ErrorLogger.LogException(ex, ar.ys(-2141153192), ar.ys(-2141153154), ar.ys(-2141153259), 100);
        }
    }

    private async void RetrySignIn_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAccountAsync();
    }

    /// <summary>
    /// Reloads the account and reports whether a user is signed in; false while a turn is running.
    /// </summary>
    private async Task<bool> RefreshSignedInAsync()
    {
        if (IsBusy())
        {
            return false;
        }

        await ReloadAccountAsync();
        // A missing account counts as signed out.
        return _account?.SignedIn ?? false;
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Serilog;

namespace zalrora.UI;

/// <summary>The brushes and link actions an assistant bubble renders with.</summary>
internal sealed class AssistantBubbleStyle
{
	public Brush Text { get; set; }
	public Brush Muted { get; private set; }
	public Brush Heading { get; private set; }
	public Brush Link { get; private set; }
	public Brush Code { get; private set; }
	public Brush Rule { get; private set; }
	public Action<IReadOnlyList<string>> ShowDevices { get; private set; }
	public Action<string> ShowCircuit { get; private set; }

	public void SetMuted(Brush muted) => Muted = muted;
	public void SetHeading(Brush heading) => Heading = heading;
	public void SetLink(Brush link) => Link = link;
	public void SetCode(Brush code) => Code = code;
	public void SetRule(Brush rule) => Rule = rule;
	public void SetShowDevices(Action<IReadOnlyList<string>> showDevices) => ShowDevices = showDevices;
	public void SetShowCircuit(Action<string> showCircuit) => ShowCircuit = showCircuit;
}

/// <summary>
/// An assistant answer that fills in as text streams: text is appended as it arrives and shown a
/// few characters per typewriter tick until the turn marks it complete.
/// </summary>
internal sealed class AssistantStreamBubble
{
	private const int CharsPerTick = 24;
	private readonly RichTextBox box;
	private readonly StringBuilder text = new StringBuilder();
	private int shown;
	private bool complete;

	public AssistantStreamBubble(RichTextBox box)
	{
		this.box = box;
	}

	public bool HasText => text.Length > 0;

	/// <summary>Appends streamed text.</summary>
	public void Append(string chunk) => text.Append(chunk);

	/// <summary>Marks whether the answer is complete.</summary>
	public void SetComplete(bool done) => complete = done;

	/// <summary>Shows the next few characters; false when everything is already shown.</summary>
	public bool ShowNext()
	{
		if (shown >= text.Length)
		{
			return false;
		}
		shown = Math.Min(text.Length, shown + CharsPerTick);
		return true;
	}

	/// <summary>True once the answer is complete and fully shown.</summary>
	public bool IsFullyShown() => complete && shown >= text.Length;

	/// <summary>Renders the shown text, one paragraph per blank-line block, with a caret while typing.</summary>
	public void Render(AssistantBubbleStyle style, bool caret)
	{
		var document = new FlowDocument { PagePadding = new Thickness(0), FontSize = 13.0 };
		string visible = text.ToString(0, shown).Replace("\r\n", "\n");
		foreach (string block in visible.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
		{
			document.Blocks.Add(new Paragraph(new Run(block)) { Foreground = style.Text, Margin = new Thickness(0, 0, 0, 6) });
		}
		if (caret)
		{
			var last = document.Blocks.LastBlock as Paragraph ?? new Paragraph();
			last.Inlines.Add(new Run("▍") { Foreground = style.Muted });
			if (last.Parent == null)
			{
				document.Blocks.Add(last);
			}
		}
		box.Document = document;
	}
}

/// <summary>The transient line naming a tool the model runs; it settles to done or failed.</summary>
internal sealed class AssistantToolLine
{
	private readonly TextBlock line;
	private readonly string friendly;

	public AssistantToolLine(TextBlock line, string friendly)
	{
		this.line = line;
		this.friendly = friendly;
		line.Text = friendly + "…";
	}

	/// <summary>Marks the tool finished.</summary>
	public void Finish(bool failed) => line.Text = friendly + (failed ? " — failed" : " ✓");
}

/// <summary>
/// The log of what the assistant panel did (notes for the unified log): each line goes to the
/// application log, tagged by who caused it.
/// </summary>
public static class UnifiedLogViewer
{
	/// <summary>Writes one line.</summary>
	public static void WriteLine(string line, bool fromAgent)
	{
		Log.Information("[{Source}] {Line}", fromAgent ? "agent" : "panel", line);
	}

	/// <summary>Marks the start of a new transcript in the log.</summary>
	public static void MarkTranscriptReplaced()
	{
		Log.Information("[panel] ── transcript replaced ──");
	}
}

/// <summary>
/// The progress the assistant's host work reports (long drawing operations, waits) and the Stop
/// button's place on screen; Escape on the overlay stops the running turn.
/// </summary>
public static class AssistantProgressOverlay
{
	/// <summary>Where the Stop button is on screen, or null while it is hidden.</summary>
	public static Func<Rect?> StopButtonBounds { get; set; }

	/// <summary>Raised when the user presses Escape on the overlay.</summary>
	public static event Action EscapePressed;

	/// <summary>The current progress line, or null when none.</summary>
	public static string Status { get; private set; }

	/// <summary>Reports a progress line; a fraction of null means no known amount.</summary>
	public static void Report(string text, double? fraction)
	{
		Status = fraction is double done ? $"{text} ({done:P0})" : text;
	}

	/// <summary>Shows a waiting line until the returned handle is disposed.</summary>
	public static IDisposable BeginWaiting(string text, string detail)
	{
		Report(string.IsNullOrEmpty(detail) ? text : text + " " + detail, null);
		return new Waiting();
	}

	private sealed class Waiting : IDisposable
	{
		private bool disposed;

		public void Dispose()
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			Report(null, null);
		}
	}
}

public partial class AssistantChatControl
{
	/// <summary>A preview card's controls: the card, its border, header, detail, button row and buttons.</summary>
	private sealed class Holdout
	{
		public PreviewCard Card;
		public Border Border;
		public TextBlock Header;
		public TextBlock Detail;
		public StackPanel Buttons;
		public Button ApplyButton;
		public Button DiscardButton;
	}

	/// <summary>One message of the conversation.</summary>
	private sealed record ChatMessage(bool FromUser, string Text);

	/// <summary>
	/// The row under an answer: Copy (when there is text) and the helpful / not helpful rating
	/// (when the engine takes feedback). Not helpful opens the feedback form.
	/// </summary>
	private sealed class FeedbackPrompt
	{
		private readonly AssistantChatControl owner;
		private readonly AssistantAnswerRating rating;
		private readonly string text;
		private readonly int messageIndex;
		private readonly int generation;
		private TextBlock status;

		public FeedbackPrompt(AssistantChatControl owner, AssistantAnswerRating rating, string text, int messageIndex, int generation)
		{
			this.owner = owner;
			this.rating = rating;
			this.text = text;
			this.messageIndex = messageIndex;
			this.generation = generation;
		}

		public UIElement CreateElement()
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
			if (text != null)
			{
				var copy = new Button { Content = "Copy", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 6, 0) };
				copy.Click += async (_, _) => Show(await AssistantCopyLogic.CopyAsync(
					() => Task.FromResult(owner.TryCopyToClipboard(text)), Task.Delay) ? "Copied." : "Could not copy.");
				row.Children.Add(copy);
			}
			if (rating != null)
			{
				var helpful = new Button { Content = "👍", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 6, 0) };
				var unhelpful = new Button { Content = "👎", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 6, 0) };
				helpful.Click += async (_, _) => await RateAsync(true, null);
				unhelpful.Click += (_, _) => owner.ShowFeedbackForm(this);
				row.Children.Add(helpful);
				row.Children.Add(unhelpful);
			}
			status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
			row.Children.Add(status);
			return row;
		}

		/// <summary>Sends the not-helpful rating with the form's comment.</summary>
		public Task SendAsync(string comment) => RateAsync(false, comment);

		/// <summary>The form closed without sending.</summary>
		public void OnDismissed() => Show(null);

		private async Task RateAsync(bool helpful, string comment)
		{
			// A prompt from a conversation that has since been replaced sends nothing.
			if (rating == null || generation != owner.turnGeneration)
			{
				return;
			}
			AssistantAnswerRating.Outcome outcome = await rating.RateAsync(helpful, comment);
			Log.Information("Assistant answer {Index} rated {Helpful}: {Outcome}", messageIndex, helpful, outcome);
			Show(outcome == AssistantAnswerRating.Outcome.Failed ? "Could not send the feedback." : AssistantFeedbackReasons.Thanks);
		}

		private void Show(string message)
		{
			if (status != null)
			{
				status.Text = message ?? string.Empty;
			}
		}
	}
}

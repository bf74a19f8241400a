using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// <para>
/// Limits what each request carries, so that files and images resent with the
/// conversation's history do not push the request body over the provider's size limit.
/// </para>
/// <para>
/// Both replies and the chat history grow during a run: a file on the first
/// call comes back on every call, and stays in the conversation afterwards, so
/// a single large file can exhaust the limit within one request's tool loop.
/// </para>
/// <para>
/// Binary content is counted at its base64 length (4/3 of its bytes) because
/// the wire body carries base64, not raw.
/// </para>
/// </summary>
internal sealed class RequestBudgetChatClient : DelegatingChatClient
{
	public const long DefaultMaxBytes = 17000000;
	private long _maxBytes;
	private ILogger? _log;

	/// <summary>
	/// Marks are kept by reference identity and held weakly, so a marked message is forgotten once
	/// the conversation drops it, and a copy of a message is not a question.
	/// </summary>
	private static readonly ConditionalWeakTable<ChatMessage, object> Questions = new();
	private static readonly object Marked = new();

	public RequestBudgetChatClient(IChatClient inner, long maxBytes = DefaultMaxBytes, ILogger? log = null) : base(inner)
	{
		_maxBytes = maxBytes;
		_log = log;
	}

	public override Task<ChatResponse> GetResponseAsync(
		IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
		=> base.GetResponseAsync(Fit(messages, _maxBytes, _log), options, cancellationToken);

	public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
		IEnumerable<ChatMessage> messages, ChatOptions? options = null,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(
			Fit(messages, _maxBytes, _log), options, cancellationToken).ConfigureAwait(false))
			yield return update;
	}

	internal static ChatMessage MarkQuestion(ChatMessage message) { Questions.AddOrUpdate(message, Marked); return message; }
	internal static bool IsQuestion(ChatMessage message) => Questions.TryGetValue(message, out _);

	/// <summary>
	/// Drops files from every user turn before the last question: while the user is
	/// answering, their earlier files add nothing and use the request.
	/// </summary>
	internal static IList<ChatMessage> WithoutEarlierFiles(IList<ChatMessage> list, ILogger? log = null)
	{
		int question = -1;
		for (int i = list.Count - 1; i >= 0; i--)
			if (IsQuestion(list[i])) { question = i; break; }
		// With no marked question, or the question first, nothing precedes it to trim, and the
		// same list is returned.
		if (question <= 0) return list;
		List<ChatMessage>? replaced = null;
		int count = 0;
		for (int i = 0; i < question; i++)
		{
			var message = list[i];
			if (message.Role != ChatRole.User || !message.Contents.Any(c => c is DataContent)) continue;
			var kept = message.Contents.Select(c => c is DataContent d ? new TextContent(EarlierNote(d)) : c).ToList();
			count += message.Contents.Count(c => c is DataContent);
			// Copied only on the first change, so the caller's list is never modified and an
			// untouched list comes back as the same instance.
			replaced ??= new List<ChatMessage>(list);
			replaced[i] = new ChatMessage(message.Role, kept) { AuthorName = message.AuthorName, MessageId = message.MessageId };
		}
		if (replaced == null) return list;
		log?.LogDebug("Earlier questions' files: {Replaced} not resent", count);
		return replaced;
	}

	/// <summary>Drops the oldest replies' files until the request fits in maxBytes.</summary>
	internal static IList<ChatMessage> Fit(IEnumerable<ChatMessage> messages, long maxBytes, ILogger? log = null)
	{
		// Earlier questions' files go first, unconditionally; the size limit is only checked on
		// what remains.
		IList<ChatMessage> trimmed = WithoutEarlierFiles(messages as IList<ChatMessage> ?? messages.ToList(), log);
		long requestBytes = trimmed.Sum(Weight);
		if (requestBytes <= maxBytes) return trimmed;

		var list = new List<ChatMessage>(trimmed);
		int dropped = 0;
		long freed = 0;
		// Oldest first, and the newest message is always kept whole so a request
		// that must exceed the limit by itself still may, instead of losing its turn.
		for (int i = 0; i < list.Count - 1 && requestBytes > maxBytes; i++)
		{
			var message = list[i];
			var lighter = new List<AIContent>(message.Contents.Count);
			bool changed = false;
			foreach (var content in message.Contents)
			{
				// Once under the limit, the rest of this message passes through unchanged, so only
				// as many files are dropped as needed.
				if (requestBytes <= maxBytes) { lighter.Add(content); continue; }
				var (replacement, saved) = Lighter(content);
				// saved is zero for content Lighter leaves alone, so text never counts as dropped
				// or freed.
				if (saved > 0) { requestBytes -= saved; freed += saved; dropped++; changed = true; }
				lighter.Add(replacement);
			}
			if (changed)
				list[i] = new ChatMessage(message.Role, lighter) { AuthorName = message.AuthorName, MessageId = message.MessageId };
		}
		log?.LogInformation("Request budget: {Dropped} earlier file(s) or image(s) not resent ({Bytes} bytes); request about {Weight} bytes of {Max}",
			dropped, freed, requestBytes, maxBytes);
		return list;
	}

	internal static long Weight(ChatMessage message) => message.Contents.Sum(Weight);
	/// <summary>
	/// Only files, text and tool results are counted; other content weighs zero, so the total is an
	/// estimate below the real body size.
	/// </summary>
	internal static long Weight(AIContent content) => content switch
	{
		DataContent d => Base64Length(d.Data.Length),
		TextContent t => System.Text.Encoding.UTF8.GetByteCount(t.Text ?? ""),
		FunctionResultContent f => f.Result switch
		{
			IEnumerable<AIContent> e => e.Sum(Weight),
			AIContent c => Weight(c),
			string s => System.Text.Encoding.UTF8.GetByteCount(s),
			not null => System.Text.Encoding.UTF8.GetByteCount(f.Result.ToString() ?? ""),
			_ => 0
		},
		_ => 0
	};

	/// <summary>
	/// Rounds up to whole 4-character groups, padding included: 1 byte gives 4, 3 bytes give 4, 4
	/// bytes give 8. The cast to long keeps lengths near int.MaxValue from overflowing.
	/// </summary>
	private static long Base64Length(int bytes) => ((long)bytes + 2) / 3 * 4;

	// A file or image leaves behind a note saying what it was; a tool result has
	// its file parts replaced by notes; anything else stays as it is.
	private static (AIContent, long) Lighter(AIContent content)
	{
		switch (content)
		{
			case DataContent d:
				var note = new TextContent(Note(d));
				// Saved bytes are the file's base64 length less the note's; a file smaller than
				// its note gives a negative value and is left out of the counts.
				return (note, Weight(d) - Weight(note));
			// Only a result given as a sequence of parts is split; a single AIContent result is
			// returned unchanged.
			case FunctionResultContent f when f.Result is IEnumerable<AIContent> parts && parts.Any(p => p is DataContent):
				var list = parts.Select(p => p is DataContent data ? (AIContent)new TextContent(Note(data)) : p).ToList();
				// A new result keeps CallId so the provider can still pair it with its call;
				// Exception is carried over as well.
				var result = new FunctionResultContent(f.CallId, list)
				{
					Exception = f.Exception
				};
				return (result, Weight(f) - Weight(result));
			default:
				return (content, 0L);
		}
	}

	/// <summary>Left in place of a file from a user turn before the last question.</summary>
	internal static string EarlierNote(DataContent data)
	{
		// Size is raw bytes in MiB to one decimal, e.g. 1572864 bytes gives "1.5 MB".
		string size = $"{data.Data.Length / 1048576.0:0.#} MB";
		// Only a PDF with a name points to the read tool, since the tool is given the file name;
		// unnamed PDFs fall through to the generic note.
		if (data.MediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)
			&& data.Name is { Length: > 0 } earlierName)
			return $"[{earlierName} ({size} PDF) was attached to an earlier question and is not sent again. " +
				$"To read it again, call {AttachmentReader.ToolName} with file_name \"{earlierName}\".]";
		return data.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
			? "[An image (" + size + ") attached to an earlier question is not sent again. If you need it, ask the user to attach it again.]"
			: $"[A {data.MediaType} file ({size}) attached to an earlier question is not sent again. If you need it, ask the user to attach it again.]";
	}

	/// <summary>
	/// Wording differs from EarlierNote: this note says the size limit was the reason, and asks for
	/// a new image rather than a re-attachment.
	/// </summary>
	internal static string Note(DataContent data)
	{
		string size = $"{data.Data.Length / 1048576.0:0.#} MB";
		if (data.MediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)
			&& data.Name is { Length: > 0 } name)
			return $"[{name} ({size} PDF) was sent earlier in this conversation and is not sent again, to keep the request within its size limit. " +
				$"To read it again, call {AttachmentReader.ToolName} with file_name \"{name}\".]";
		return data.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
			? "[An image (" + size + ") shown earlier in this conversation is not sent again, to keep the request within its size limit. Take a new one if you need it.]"
			: $"[A {data.MediaType} file ({size}) sent earlier in this conversation is not sent again, to keep the request within its size limit.]";
	}
}

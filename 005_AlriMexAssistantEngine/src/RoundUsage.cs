/*
 * Collects the token counts that one model round reports and turns them into a ReportRound record,
 * from either a complete message or the events of a stream. Read(BetaMessage) sets every counter
 * from the message's usage. Read on a stream event passes a message-start to that overload, then
 * lets each delta's usage overwrite the counts it carries, so the last delta wins. Both paths set
 * Started and fold any context-management block into cleared-tool-use and cleared-token sums.
 * CacheEconomics holds cache price multipliers and breakeven formulas built from them.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Anthropic.Models.Beta.Messages;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Reads the per-round spend off the model's own Usage block (exact
/// tokenizer counts - nothing estimated) and reconciles the cache-write
/// split. CacheCreation/ContextManagement may be null; then only the totals are kept.
/// </summary>
internal sealed class RoundUsageReader
{
    /// <summary>
    /// Keys looked up in the untyped RawData of the context-management block.
    /// </summary>
    private const string AppliedEditsField = "applied_edits";
    private const string EditTypeField = "type";
    private const string ClearedToolUsesField = "cleared_tool_uses";
    private const string ClearedInputTokensField = "cleared_input_tokens";

    /// <summary>
    /// Only these two edit types are counted; any other type in applied_edits is ignored.
    /// </summary>
    private const string ClearToolUsesEdit = "clear_tool_uses_20250919";
    private const string ClearThinkingEdit = "clear_thinking_20251015";

    private readonly string _lane;
    private readonly string? _requestedModel;
    /// <summary>
    /// Stays null until a message reports a non-empty model, and Round then falls back to the
    /// requested model.
    /// </summary>
    private string _model;
    private long _input, _cacheRead, _cacheWriteTotal, _cacheWrite1h, _output;
    /// <summary>
    /// Null means the value was never reported. The cleared counts stay null unless an
    /// applied_edits array was read, and a null 5-minute figure makes SplitCacheWrite derive it
    /// from the total.
    /// </summary>
    private long? _cacheWrite5m, _clearedToolUses, _clearedInputTokens;

    public RoundUsageReader(string lane, string? requestedModel)
    {
        _lane = lane;
        _requestedModel = requestedModel;
    }

    /// <summary>
    /// True once a message or a delta carrying usage has been read; RoundUsageRecorder records a
    /// streamed round only then.
    /// </summary>
    public bool Started { get; private set; }

    public ReportRound Round
    {
        get
        {
            // The split is recomputed on every get, so it always reflects the latest counts.
            var (fiveMinutes, oneHour) = SplitCacheWrite(_cacheWriteTotal, _cacheWrite5m, _cacheWrite1h);
            return new ReportRound(Lane: _lane, Model: _model ?? _requestedModel, Input: _input, CacheRead: _cacheRead,
                CacheWrite5m: fiveMinutes, CacheWrite1h: oneHour, Output: _output,
                ClearedToolUses: _clearedToolUses, ClearedInputTokens: _clearedInputTokens);
        }
    }

    public void Read(BetaRawMessageStreamEvent raw)
    {
        switch (raw.Value)
        {
            case BetaRawMessageStartEvent start:
                Read(start.Message);
                break;
            // Optional counts overwrite the stored ones only when present, while output is always
            // replaced. A delta without usage does not set Started.
            case BetaRawMessageDeltaEvent delta when delta.Usage is { } usage:
                Started = true;
                if (usage.InputTokens is { } i) _input = i;
                if (usage.CacheReadInputTokens is { } rd) _cacheRead = rd;
                if (usage.CacheCreationInputTokens is { } wr) _cacheWriteTotal = wr;
                _output = usage.OutputTokens;
                break;
        }

        // This is checked outside the switch, because the delta case there only matches when Usage
        // is present.
        if (raw.Value is BetaRawMessageDeltaEvent { ContextManagement: { } mid })
        {
            ReadContextManagement(mid);
        }
    }

    private void ReadContextManagement(BetaContextManagementResponse managed)
    {
        // A missing or non-array applied_edits leaves the earlier cleared values as they were,
        // including null.
        if (!managed.RawData.TryGetValue(AppliedEditsField, out JsonElement edits) ||
            edits.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // The sums restart at zero on each call, so a later block replaces earlier totals rather
        // than adding to them. An array with no recognised edits stores 0, not null.
        long clearedToolUses = 0, clearedInputTokens = 0;
        foreach (JsonElement edit in edits.EnumerateArray())
        {
            if (edit.ValueKind != JsonValueKind.Object
                || !edit.TryGetProperty(EditTypeField, out JsonElement type)
                || type.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            switch (type.GetString())
            {
                case ClearToolUsesEdit:
                    clearedToolUses += CountOf(edit, ClearedToolUsesField);
                    clearedInputTokens += CountOf(edit, ClearedInputTokensField);
                    break;
                case ClearThinkingEdit:
                    clearedInputTokens += CountOf(edit, ClearedInputTokensField);
                    break;
            }
        }

        _clearedToolUses = clearedToolUses;
        _clearedInputTokens = clearedInputTokens;
    }

    /// <summary>
    /// A missing, non-numeric, non-integer, out-of-range, zero or negative value counts as 0.
    /// </summary>
    private static long CountOf(JsonElement edit, string name) =>
        edit.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
                                                         && value.TryGetInt64(out long count) && count > 0
            ? count
            : 0;

    public void Read(BetaMessage message)
    {
        Started = true;
        var model = ModelOf(message);
        // An empty model name keeps whatever model was read before.
        if (model is { Length: > 0 })
        {
            _model = model;
        }

        BetaUsage usage = message.Usage;
        _input = usage.InputTokens;
        _cacheRead = usage.CacheReadInputTokens ?? 0;
        _cacheWriteTotal = usage.CacheCreationInputTokens ?? 0;
        // The 5-minute and 1-hour figures change only when CacheCreation is present; otherwise
        // they keep their earlier values.
        if (usage.CacheCreation is { } creation)
        {
            _cacheWrite5m = creation.Ephemeral5mInputTokens;
            _cacheWrite1h = creation.Ephemeral1hInputTokens;
        }

        _output = usage.OutputTokens;

        if (message.ContextManagement is { } managed)
        {
            ReadContextManagement(managed);
        }
    }

    /// <summary>
    /// Quote characters are trimmed from both ends of the model's string form; an empty result
    /// gives null.
    /// </summary>
    private static string? ModelOf(BetaMessage message) =>
        (((object)message.Model).ToString() ?? "").Trim('"') is { Length: > 0 } model ? model : null;

    /// <summary>Uses the breakdown when it adds up to the aggregate.
    /// Mismatch with the aggregate degrades to a 5-minute attribution.</summary>
    internal static (long FiveMinutes, long OneHour) SplitCacheWrite(long total,
                                                                     long? fiveMinutes,
                                                                     long oneHour)
    {
        // Example: for total 1000 and one-hour 300, a five-minute 700 is kept, giving (700, 300).
        // A five-minute 650 or null gives the remainder, again (700, 300). A one-hour of 1500 is
        // clamped to 1000, which leaves 0 for five minutes.
        oneHour = Math.Clamp(oneHour, 0, Math.Max(total, 0));
        long remainingFiveMinutes = Math.Max(total - oneHour, 0);
        // The sum check uses the clamped one-hour value, so clamping alone can turn a reported
        // breakdown into a mismatch.
        long attributedFiveMinutes = fiveMinutes is { } five && five + oneHour == total
            ? five
            : remainingFiveMinutes;
        return (attributedFiveMinutes, oneHour);
    }
}

/// <summary>One round's spend, in the wire vocabulary the meter echoes.</summary>
internal sealed record ReportRound(string Lane,
                                   string Model,
                                   long Input,
                                   long CacheRead,
                                   long CacheWrite5m,
                                   long CacheWrite1h,
                                   long Output,
                                   long? ClearedToolUses = null,
                                   long? ClearedInputTokens = null)
{
    /// <summary>
    /// The positional parameters are redeclared as properties so each one can carry its snake_case
    /// JSON name.
    /// </summary>
    [JsonPropertyName("lane")] public string Lane { get; init; } = Lane;
    [JsonPropertyName("model")] public string Model { get; init; } = Model;
    [JsonPropertyName("input")] public long Input { get; init; } = Input;
    [JsonPropertyName("cache_read")] public long CacheRead { get; init; } = CacheRead;
    [JsonPropertyName("cache_write_5m")] public long CacheWrite5m { get; init; } = CacheWrite5m;
    [JsonPropertyName("cache_write_1h")] public long CacheWrite1h { get; init; } = CacheWrite1h;
    [JsonPropertyName("output")] public long Output { get; init; } = Output;

    /// <summary>Omitted when the response carried no context-management block.</summary>
    [JsonPropertyName("cleared_tool_uses")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ClearedToolUses { get; init; } = ClearedToolUses;

    /// <summary>Input tokens removed by the applied context edits.</summary>
    [JsonPropertyName("cleared_input_tokens")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ClearedInputTokens { get; init; } = ClearedInputTokens;
}

/// <summary>
/// Cache cost multipliers, relative to the base input price.
/// </summary>
internal static class CacheEconomics
{
    /// <summary>5-minute ephemeral write.</summary>
    public const double Write5m = 1.25;

    /// <summary>1-hour ephemeral write.</summary>
    public const double Write1h = 2.0;

    /// <summary>
    /// With the defaults, OneHourPaysOffAfter gives (2.0 - 1.25) / (1.25 - 0.1) ≈ 0.65.
    /// ClearPaysOffAfter(1000, 500) gives 500 × 1.15 / (0.1 × 1000) = 5.75.
    /// </summary>
    public const double Read = 0.1;

    /// <summary>Rounds after which clearing pays off; infinite when nothing
    /// was cleared.</summary>
    public static double ClearPaysOffAfter(long cleared, long rewritten,
                                           double write = Write5m, double read = Read) =>
        cleared > 0 ? rewritten * (write - read) / (read * cleared) : double.PositiveInfinity;

    /// <summary>Breakeven of a 1-hour write over a 5-minute one.</summary>
    public static double OneHourPaysOffAfter() => (Write1h - Write5m) / (Write5m - Read);
}

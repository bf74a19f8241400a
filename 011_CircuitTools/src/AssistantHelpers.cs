/*
 * Wraps two assistant requests in the same way: check the input, serialize it to JSON, run
 * SendAssistantRequestAsync on a thread-pool task, then turn the reply into a message through
 * AssistantDeviceLinkLogic. A non-null message is logged and returned. A failed request is logged,
 * and its null reply still goes to the message logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SytaRa.Logging;
using Serilog;
using zalrora.UI;

internal static partial class AssistantHelpers
{
    private static string cachedValue;

    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Compares ordinally and ignores case, so "Tag" and "tag" count as one entry.
    /// </summary>
    private static readonly HashSet<string> ignoreCaseSet = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object syncLock = new();

    private sealed record PanelKey(string panelName, Guid panelId, List<(string, string)> labelPairs);

    internal sealed record DeviceRecord(Guid deviceId, string deviceName, string deviceType, string deviceCode, bool isEnabled, bool isHidden);

    internal sealed record LayoutKey(
        List<(string, string)> layoutPairs,
        int layoutIndex,
        BlockExportHelper.BoundingBox? layoutMode,
        Dictionary<string, int> sourceIndex,
        Dictionary<string, int> targetIndex,
        bool isCompact = false,
        int offsetX = 0,
        int offsetY = 0,
        List<(double, double)> points = null);

    public static async Task<string> GetCircuitDetails(bool includeDetails, string tag)
    {
        // A null, empty or whitespace-only tag returns null before any request is built.
        if (string.IsNullOrWhiteSpace(tag))
            return null;

        string json = JsonSerializer.Serialize(new CircuitDrawingPair<string, bool>(tag, true));
        string result = null;

        try
        {
            // Task.Run with a task-returning lambda unwraps to the inner string task.
            // ConfigureAwait(false) lets the rest run off the caller's context.
            result = await Task.Run(() =>
            {
                return SendAssistantRequestAsync(json, includeDetails);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The exception is logged but not rethrown, so result stays null and is still passed
            // to CircuitMessage.
            ErrorLogger.LogException(e);
        }

        string message = AssistantDeviceLinkLogic.CircuitMessage(result);

        if (message != null)
            Log.Information("Device circuit → {CircuitMsg} for {Tag}", message, tag);

        return message;
    }

    public static async Task<string> GetMessage(bool includeCount, IReadOnlyList<string> tags)
    {
        // A null or empty tag list returns null without sending anything.
        if(tags == null || tags.Count == 0)
            return null;

        string json = JsonSerializer.Serialize(new OpenDrawingState<IReadOnlyList<string>, bool>(tags, true));
        string result = null;

        try
        {
            result = await Task.Run(() =>
            {
                return SendAssistantRequestAsync(json, includeCount);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            ErrorLogger.LogException(e);
        }

        // The reply is paired with the count of tags sent, and is null here if the request threw.
        string message = AssistantDeviceLinkLogic.Message(result, tags.Count);

        // The tags are joined with ", " only for this log entry.
        if (message != null)
            Log.Information("AI Reply → {Reply} for {Tags}", message, string.Join(", ", tags));

        return message;
    }
}

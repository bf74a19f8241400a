using System.Text.Json;

namespace zalrora.UI;

/// <summary>The link form that names a device part inside an answer.</summary>
public static class AssistantDevicePartMarkup
{
    /// <summary>The link target's prefix; the device's handle follows it.</summary>
    public const string PartPrefix = "#info/parts/";
}

public static class AssistantLinkLogic
{
    /// <summary>The label a part link gets when its title leaves no text.</summary>
    public const string DocumentFallbackLabel = "Device";
}

public static partial class AssistantAnswerPartsLogic
{
    /// <summary>The turn's readable device parts, one per handle, at most <see cref="MaxParts"/>.</summary>
    public static IReadOnlyList<DevicePartItem> DeviceParts(JsonElement? parts)
    {
        if (parts is not { ValueKind: JsonValueKind.Array } array)
            return new List<DevicePartItem>();
        return array.EnumerateArray()
            .Select(DevicePart)
            .Where(device => device != null)
            .GroupBy(device => device.Handle)
            .Select(group => group.First())
            .Take(MaxParts)
            .ToList();
    }

    /// <summary>The answer as shown: its text, then a bullet link for each part it does not link itself.</summary>
    public static string DisplayText(string answer, JsonElement? parts)
    {
        IReadOnlyList<DevicePartItem> added = ToAdd(answer, parts);
        return added.Count == 0
            ? answer
            : answer + "\n\n" + string.Join("\n", added.Select(device => "- " + Link(device)));
    }
}

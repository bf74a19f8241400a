/*
 * Keeps JSON settings that omit null properties when writing, plus a private device-type record
 * carrying name, identifier, label, code and order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class AssistantToolSource
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record DeviceTypeRecord(
        string Name,
        Guid TypeId,
        string Label,
        string Code,
        int Order);
}

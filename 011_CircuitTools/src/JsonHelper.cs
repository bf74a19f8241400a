/*
 * Keeps one shared JsonSerializerOptions that writes compact JSON and drops properties whose value
 * is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class JsonHelper
{
    private static readonly JsonSerializerOptions serializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

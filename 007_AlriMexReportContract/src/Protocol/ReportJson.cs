/*
 * Gives the wire types one shared set of JSON options and generic serialize and deserialize
 * helpers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriMex.ReportContract.Protocol;

public static class ReportJson
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared, unknown incoming members are
    /// skipped, and null properties are still written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        WriteIndented = false,
        PropertyNamingPolicy = null,
        IncludeFields = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static T? Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, Options);
    }
}

/*
 * Holds one device's upload error as returned by the server: an external id plus the raw Error
 * JSON, which GetGroupedErrors flattens into a map from field to messages. Two shapes are read. A
 * plain array of strings is grouped under "general", and an object maps field names to string
 * arrays.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveTix.IxtaTo;

/// <summary>
/// خطای آپلود یک دیوایس
/// </summary>
public class ErrorResult
{
    /// <summary>
    /// شناسه خارجی
    /// </summary>
    [JsonPropertyName("external_id")]
    public string? ExternalId { get; init; }

    /// <summary>
    /// خطای خام (آرایه رشته‌ها یا آبجکت فیلد → خطاها)
    /// </summary>
    public JsonElement Error { get; init; }

    /// <summary>
    /// تبدیل خطا به فرمت استاندارد
    /// </summary>
    public Dictionary<string, List<string>> GetGroupedErrors()
    {
        // Any other ValueKind, such as a string, null or Undefined when the property was absent,
        // leaves this map empty.
        var result = new Dictionary<string, List<string>>();

        if (Error.ValueKind == JsonValueKind.Array)
        {
            // حالت آرایه رشته‌ها
            var messages = new List<string>();
            // For example, ["a","","b"] yields {"general":["a","b"]}, because non-string items and
            // empty strings are skipped.
            foreach (var item in Error.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var msg = item.GetString();
                    if (!string.IsNullOrEmpty(msg)) messages.Add(msg);
                }
            }
            // The "general" key is added only when at least one message survives.
            if (messages.Any())
                result["general"] = messages;
        }
        else if (Error.ValueKind == JsonValueKind.Object)
        {
            // حالت آبجکت فیلد → خطاها
            foreach (var prop in Error.EnumerateObject())
            {
                var field = prop.Name;
                var messages = new List<string>();
                // For example, {"name":["blank"],"code":5} yields {"name":["blank"]}, because a
                // field whose value is not an array contributes nothing.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in prop.Value.EnumerateArray())
                    {
                        // In this branch, empty strings are kept.
                        if (item.ValueKind == JsonValueKind.String)
                            messages.Add(item.GetString());
                    }
                }
                if (messages.Any())
                    result[field] = messages;
            }
        }

        return result;
    }
}

/*
 * Holds shared System.Text.Json settings for the catalog: compact, unindented output that leaves
 * out null-valued properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class AnnotationToolCatalog
{
    /// <summary>
    /// With WhenWritingNull, null properties produce no key, so a missing key in the output means
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

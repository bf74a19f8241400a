/*
 * Maps one adoption finding to and from JSON, binding each property to a snake_case key through
 * JsonPropertyName, so the C# property names can change without changing the JSON keys.
 */
using System.Text.Json.Serialization;

namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// One jurisdiction-bearing adoption finding.
/// </summary>
public sealed class AdoptionRecord
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("jurisdiction")]
    public string Jurisdiction { get; set; } = "";

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("edition")]
    public string Edition { get; set; } = "";

    [JsonPropertyName("verified_by")]
    public string VerifiedBy { get; set; } = "";

    /// <summary>
    /// The nullable properties here and below stay null when their keys are absent from the JSON,
    /// while the other string properties start as an empty string instead.
    /// </summary>
    [JsonPropertyName("effective_date")]
    public string? EffectiveDate { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("amendments_url")]
    public string? AmendmentsUrl { get; set; }

    [JsonPropertyName("source_publisher")]
    public string? SourcePublisher { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("verified_on")]
    public string VerifiedOn { get; set; } = "";

    [JsonPropertyName("source_url")]
    public string SourceUrl { get; set; } = "";
}

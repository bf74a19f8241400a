/*
 * Represents one check outcome, built only through the Pass, Fail and Informational factories,
 * then enriched fluently with detail and metadata entries that mutate and return the same
 * instance. RemoveNfpaReferences strips NFPA-related detail keys and rewrites the message text.
 */
using System.Text.RegularExpressions;

namespace BelveTix.DesignAssistant.Validation.Models;

public class ValidationResult
{
    private ValidationResult()
    {
        Details = new Dictionary<string, object>();
        Metadata = new Dictionary<string, object>();
    }

    public string Id { get; private set; }

    public ValidationSeverity Severity { get; private set; }

    public bool IsSuccess { get; private set; }

    public bool IsValid => IsSuccess;

    public string Message { get; private set; }

    public Dictionary<string, object> Details { get; private set; }

    public Dictionary<string, object> Metadata { get; private set; }

    /// <summary>
    /// Passing results are tagged Informational and keep the empty Details dictionary from the
    /// constructor.
    /// </summary>
    public static ValidationResult Pass(string id, string message = null) =>
        new()
        {
            Id = id,
            Severity = ValidationSeverity.Informational,
            IsSuccess = true,
            Message = message ?? "Check passed"
        };

    /// <summary>
    /// A null details argument becomes an empty dictionary, so Details is never null for consumers.
    /// </summary>
    public static ValidationResult Fail(string id, ValidationSeverity severity, string message, Dictionary<string, object> details = null) =>
        new()
        {
            Id = id,
            Severity = severity,
            IsSuccess = false,
            Message = message,
            Details = details ?? new Dictionary<string, object>()
        };

    public static ValidationResult Informational(string id, string message, Dictionary<string, object> details = null) =>
        new()
        {
            Id = id,
            Severity = ValidationSeverity.Informational,
            IsSuccess = true,
            Message = message,
            Details = details ?? new Dictionary<string, object>()
        };

    /// <summary>
    /// Setting through the indexer replaces any value already under the key instead of throwing on
    /// duplicates.
    /// </summary>
    public ValidationResult WithDetail(string key, object value)
    {
        Details[key] = value;
        return this;
    }

    /// <summary>
    /// Uses the enum member name as the key, so it collides with a string key of the same text.
    /// </summary>
    public ValidationResult WithDetail(ValidationDetailType detailType, object value)
    {
        Details[detailType.ToString()] = value;
        return this;
    }

    public ValidationResult WithMetadata(string key, object value)
    {
        Metadata[key] = value;
        return this;
    }

    public ValidationResult WithMetadata(ValidationDetailType detailType, object value)
    {
        Metadata[detailType.ToString()] = value;
        return this;
    }

    public ValidationResult RemoveNfpaReferences()
    {
        // Key matching ignores case via ToLower; Metadata entries are left untouched.
        var nfpaKeys = Details.Keys
            .Where(k => k.ToLower().Contains("nfpa"))
            .ToList();

        foreach (var key in nfpaKeys)
        {
            Details.Remove(key);
        }

        if (!string.IsNullOrWhiteSpace(Message))
        {
            // Parenthesised references go first so their brackets vanish with them, e.g. "Spacing
            // too wide (per NFPA 72)" becomes "Spacing too wide " and Trim drops the space. The
            // first two patterns ignore case; the last three are case-sensitive.
            var cleanedMessage = Regex.Replace(Message, @"\(per NFPA[^)]*\)", string.Empty, RegexOptions.IgnoreCase);
            cleanedMessage = Regex.Replace(cleanedMessage, @"per NFPA\s*\d*", string.Empty, RegexOptions.IgnoreCase);
            cleanedMessage = Regex.Replace(cleanedMessage, @"following NFPA", "following industry standards");
            cleanedMessage = Regex.Replace(cleanedMessage, @"NFPA\s*72", "industry standards");
            cleanedMessage = Regex.Replace(cleanedMessage, @"NFPA\s*3", string.Empty);
            Message = cleanedMessage.Trim();
        }

        return this;
    }
}

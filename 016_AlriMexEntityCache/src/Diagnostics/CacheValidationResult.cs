namespace AlriMex.EntityCache.Diagnostics;

/// <summary>
/// Result of cache consistency validation
/// </summary>
public class CacheValidationResult
{
    /// <summary>
    /// Whether validation passed
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// List of validation errors found
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// List of validation warnings
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// When validation was performed
    /// </summary>
    public DateTime ValidationTime { get; set; }

    /// <summary>
    /// How long validation took
    /// </summary>
    public TimeSpan ValidationDuration { get; set; }

    /// <summary>
    /// Create a successful validation result
    /// </summary>
    public static CacheValidationResult Success()
    {
        // ValidationDuration is left at zero here; the caller sets it after timing the check,
        // otherwise ToString reports "took 0.00ms".
        return new CacheValidationResult
        {
            IsValid = true,
            ValidationTime = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create a failed validation result with errors
    /// </summary>
    public static CacheValidationResult Failure(params string[] errors)
    {
        // The errors array is copied into a new list, so later changes to the caller's array do
        // not affect Errors. Warnings start empty and can be added afterwards.
        return new CacheValidationResult
        {
            IsValid = false,
            Errors = errors.ToList(),
            ValidationTime = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A valid result prints only the duration, so any warnings are shown only when validation
    /// failed.
    /// </summary>
    public override string ToString()
    {
        if (IsValid)
            return $"Cache validation passed (took {ValidationDuration.TotalMilliseconds:F2}ms)";

        var errorList = string.Join("; ", Errors);
        // The warnings line is added only when there is at least one warning, so a failure with
        // none ends right after the errors.
        var warningList = Warnings.Count > 0
            ? $"\nWarnings: {string.Join("; ", Warnings)}"
            : string.Empty;

        return $"Cache validation failed:\nErrors: {errorList}{warningList}";
    }
}

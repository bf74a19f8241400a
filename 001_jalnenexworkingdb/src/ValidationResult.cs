/*
 * Carries the outcome of a working-database operation: a success flag, an error message and
 * exception on failure, a count of affected records, warnings and optional bulk cache changes. Ok
 * and the two Fail factories build it, and Fail(Exception) copies the exception's message into
 * ErrorMessage.
 */
namespace jalnenex.workingdb;

public class ValidationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Exception? Exception { get; set; }

    /// <summary>
    /// The list is get-only and created empty, so callers can add warnings without a null check.
    /// </summary>
    public List<string> Warnings { get; } = [];
    public int RecordsAffected { get; set; }
    public BulkCacheImpact? BulkChanges { get; set; }

    public static ValidationResult Ok(int recordsAffected = 0) => new()
    {
        Success = true,
        RecordsAffected = recordsAffected
    };

    public static ValidationResult Fail(string errorMessage, Exception? ex = null) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        Exception = ex
    };

    public static ValidationResult Fail(Exception ex) => new()
    {
        Success = false,
        ErrorMessage = ex.Message,
        Exception = ex
    };
}

#nullable enable

namespace jalnenex.workingdb;

/// <summary>
/// Progress-enabled wrappers for UpdateEverything operations
/// Adds optional progress callbacks while maintaining backward compatibility
/// </summary>
public static class UpdateEverythingProgressExtensions
{
    /// <summary>
    /// Validate drawing package between working_db and master with optional progress callback
    /// </summary>
    public static ValidationResult ValidateDrawingWithProgress(
        this WorkingDbModel context,
        Guid drawingId,
        Action<string>? progressCallback)
    {
        // The callback is optional; when it is null, validation runs with no progress messages.
        progressCallback?.Invoke("Validating drawing...");

        var result = DrawingValidationHelper.ValidateDrawing(context, drawingId);

        if (result.Success)
        {
            progressCallback?.Invoke("Validation successful");
        }
        else
        {
            // The message carries the helper's error text for display. The full exception goes
            // only to the log.
            var errorMsg = "Validation failed: " + result.ErrorMessage;
            progressCallback?.Invoke(errorMsg);
            Serilog.Log.Error(result.Exception, "Drawing validation failed for {DrawingId}", drawingId);
        }

        // The result is returned unchanged, so callers see the same outcome whether or not a
        // callback is supplied.
        return result;
    }
}

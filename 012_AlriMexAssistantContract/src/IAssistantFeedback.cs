/*
 * Sends a helpful-or-not verdict, with an optional comment, about one turn by ID.
 */
namespace AlriMex.Assistant.Contract;

public interface IAssistantFeedback
{
    Task<bool> SendFeedbackAsync(
        string turnId,
        bool helpful,
        string? comment = null,
        CancellationToken cancellationToken = default);
}

namespace zalrora.UI;

/// <summary>
/// The verdict labels that a rating writes into the transcript.
/// </summary>
public static class AssistantAnswerRatingLogic
{
    public const string PositiveLabel = "helpful";
    public const string NegativeLabel = "not helpful";
}

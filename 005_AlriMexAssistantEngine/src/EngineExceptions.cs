namespace AlriMex.Assistant.Engine;

/// <summary>
/// The AI service stayed unavailable through every retry of a request.
/// </summary>
internal sealed class OutageException(int retries, Exception inner)
    : Exception($"The AI service is not answering: {RetryingChatClient.Describe(inner)}, still after {retries} {(retries == 1 ? "retry" : "retries")}. Try again in a few minutes.", inner)
{
    public int Retries { get; } = retries;
}

/// <summary>
/// The model service refused an attached PDF it could not process.
/// </summary>
internal sealed class PdfNotProcessedException(Exception inner)
    : Exception("The attached PDF could not be processed by the AI service. It may be damaged, encrypted or not a normal PDF.", inner);

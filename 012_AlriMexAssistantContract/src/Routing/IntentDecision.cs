namespace AlriMex.Assistant.Contract.Routing;

/// <summary>
/// A classifier's verdict: the intent and how sure it was, from 0 to 1.
/// </summary>
public sealed record IntentDecision(Intent Intent, double Confidence)
{
    public static readonly IntentDecision None = new(Intent.Unclassified, 0);
}

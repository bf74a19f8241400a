namespace AlriMex.Assistant.Engine;

internal sealed partial class EscalationGate
{
    /// <summary>What a sub-agent says, alone, to hand the turn back to the main lane.</summary>
    public const string Token = "ESCALATE";
}

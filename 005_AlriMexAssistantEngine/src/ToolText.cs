namespace AlriMex.Assistant.Engine;

/// <summary>One tool's output: the UNTRUSTED document data, stored separately
/// from its trusted <see cref="Note"/>. Only <see cref="Data"/> is ever
/// fenced; <see cref="Note"/> lines are ours and stay trusted.</summary>
internal sealed record ToolText(string Data, string Note)
{
    /// <summary>What the MODEL sees: fence applied to the data only. Trusted
    /// notes follow it in the clear.</summary>
    public string Wrapped() => Data.Length == 0 ? Note : UntrustedText.WrapToolResult(Data) + "\n" + Note;

    /// <summary>What the USER sees: readable, unfenced — the fence is a
    /// model-facing prompt-injection boundary, not content.</summary>
    public override string ToString() => Data.Length == 0 ? Note : Data + "\n" + Note;
}

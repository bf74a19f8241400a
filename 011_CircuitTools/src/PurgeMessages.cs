/// <summary>The texts that tell what became of a purge or a stopped run.</summary>
internal static class PurgeMessages
{
    /// <summary>The note left by a purge, as the user reads it.</summary>
    internal static string Describe(string note)
        => string.IsNullOrWhiteSpace(note) ? "The change was undone." : "The change was undone: " + note.Trim();
}

using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Tells a brief of an attached document from the reader's refusal to read it.
/// </summary>
internal static class AttachmentBrief
{
    /// <summary>
    /// True when the text is no brief: empty, or the reader opening with its inability to read
    /// the document.
    /// </summary>
    public static bool IsNotRead(string? brief) =>
        string.IsNullOrWhiteSpace(brief) || NotRead.IsMatch(brief.TrimStart());

    private static readonly Regex NotRead = new(
        @"^(?:I(?: can't| cannot| can not| am unable| 'm unable|'m unable| couldn't| could not| was unable)|Sorry\b|Unfortunately\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>
/// The terms of the command messages by key. No term table ships with the plug-in, so a term
/// reads as its key.
/// </summary>
internal static class TranslationHelper
{
    internal static string GetTerm(string key) => key;
}

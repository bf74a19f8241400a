/*
 * Record holding a submittal report's key, display title and hint.
 */
namespace zalrora.Settings;

public sealed record SubmittalReport(string Key, string Title, string Hint);

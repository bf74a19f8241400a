/// <summary>
/// Carries an import's name, source, target, and included and excluded names.
/// </summary>
internal sealed record ImportRequest(
    string Name,
    string Source,
    string Target,
    string[] IncludedNames,
    string[] ExcludedNames);

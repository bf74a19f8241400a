namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// The adoption-table ledger the corpus was built against.
/// </summary>
public sealed record AdoptionTableVersion(
    string Id,
    string? Built,
    string? Source);

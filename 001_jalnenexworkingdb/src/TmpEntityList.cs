#nullable enable

namespace jalnenex.workingdb;

/// <summary>
/// Temporary table to store entity handle updates for drawings
/// Used to track which drawings have had entity handles updated
/// </summary>
public class TmpEntityList
{
    public Guid Id { get; set; }

    public Guid DrawingId { get; set; }

    /// <summary>
    /// Non-nullable and always written into the linked tables; null here would fail the update
    /// statements.
    /// </summary>
    public string EntityHandle { get; set; } = null!;

    /// <summary>
    /// Update steps join on this column to find rows to change and write EntityHandle in its place,
    /// so it should be unique per mapping.
    /// </summary>
    public string PreviousEntityHandle { get; set; } = null!;

    public Guid? PreviousDrawingId { get; set; }
}

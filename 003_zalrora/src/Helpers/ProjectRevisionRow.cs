using System;

namespace zalrora.Helpers;

/// <summary>One revision of a project, as it is shown and edited. Holds the database row's own fields so
/// the dialog can edit a history without going near EF.</summary>
public class ProjectRevisionRow
{
    /// <summary>
    /// All four fields are nullable; Kept treats a row with every one blank or null as empty.
    /// </summary>
    public string? RevisionNumber { get; set; }
    public DateTime? RevisionDate { get; set; }
    public string? Description { get; set; }
    public string? IssuedBy { get; set; }
}

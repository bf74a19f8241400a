using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

namespace zalrora.Helpers;

/// <summary>Reads and writes a project's revision history. The dialog and the concrete command both go
/// through here, so a history cannot be read one way and written another.</summary>
public static class ProjectRevisionStore
{
    /// <summary>The project's history, oldest first.</summary>
    public static List<ProjectRevisionRow> Load(WorkingDbModel dc)
        => dc.ProjectRevisions.AsNoTracking().ToList()
            .OrderBy(r => r.SortOrder)
            .ThenBy(r => r.RevisionDate)
            .Select(r => new ProjectRevisionRow
                { RevisionNumber = r.RevisionNumber, RevisionDate = r.RevisionDate,
                    Description = r.Description, IssuedBy = r.IssuedBy })
            .ToList();

    /// <summary>Replaces the project's history with the rows' contents. The caller saves the context.</summary>
    public static void Save(WorkingDbModel dc, ProjectInfo info, IEnumerable<ProjectRevisionRow> rows)
    {
        // Materialised first so blank rows are gone before the positions used for SortOrder are
        // handed out.
        var kept = Kept(rows).ToList();

        // The whole table is replaced, not merged; each row's position in the kept list becomes
        // its SortOrder.
        dc.ProjectRevisions.RemoveRange(dc.ProjectRevisions.ToList());
        dc.ProjectRevisions.AddRange(kept.Select((r, i) => new ProjectRevision
        {
            ProjectId = info.ProjectId,
            RevisionNumber = Clip(r.RevisionNumber, 10),
            RevisionDate = r.RevisionDate.GetValueOrDefault(),
            Description = Clip(r.Description, 40),
            IssuedBy = Clip(r.IssuedBy, 4),
            SortOrder = i,
        }));
    }

    /// <summary>The rows worth keeping: blank ones out, the rest as they stand.</summary>
    public static IEnumerable<ProjectRevisionRow> Kept(IEnumerable<ProjectRevisionRow> rows)
        => (rows ?? Enumerable.Empty<ProjectRevisionRow>())
            .Where(r => !string.IsNullOrWhiteSpace(r.RevisionNumber)
                     || !string.IsNullOrWhiteSpace(r.Description)
                     || !string.IsNullOrWhiteSpace(r.IssuedBy)
                     || r.RevisionDate is not null);

    /// <summary>
    /// Trims and cuts to the column widths used in Save; whitespace-only text is stored as null,
    /// not as an empty string.
    /// </summary>
    static string? Clip(string? value, int max)
    {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        return value.Length <= max ? value : value[..max];
    }
}

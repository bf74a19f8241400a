using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

namespace zalrora.Helpers;

/// <summary>Reads and writes the project's code list. The dialog and the concrete command both come
/// through here, so they cannot disagree about what the list holds.</summary>
public static class ProjectCodeStore
{
    /// <summary>The project's code list in its saved order. A project that was never given one falls
    /// back to the four legacy columns, which is what it was before the list existed.</summary>
    public static List<ProjectCodeRow> Load(WorkingDbModel dc, ProjectInfo? info)
    {
        // An empty table, not a null project, is what sends the list to the legacy columns; with
        // no project info every legacy code comes through as null.
        var rows = dc.ProjectCodes.AsNoTracking().OrderBy(r => r.SortOrder).ToList();
        return rows.Count == 0
            ? ProjectCodeCatalog.FromLegacy(info?.NfpaCode, info?.IfcCode, info?.IbcCode, info?.NecCode)
            : rows.Select(r => new ProjectCodeRow
                { Category = r.Category, Document = r.Document, Edition = r.Edition,
                    IsAutoAdded = r.IsAutoAdded, IsRemovedByUser = r.IsRemovedByUser, SortOrder = r.SortOrder }).ToList();
    }

    /// <summary>A number that changes each time the list is saved, so the dialog can tell whether the
    /// list moved while it was open.</summary>
    static int version;
    /// <summary>
    /// Volatile read pairs with the Interlocked bump in Save, so a dialog on another thread sees
    /// the latest count.
    /// </summary>
    public static int Version => Volatile.Read(ref version);

    /// <summary>Replaces the project's list, and keeps the four legacy columns in step with it so
    /// anything still reading them sees the same answer. The caller saves the context.</summary>
    public static void Save(WorkingDbModel dc, ProjectInfo info, IEnumerable<ProjectCodeRow> rows)
    {
        var kept = ProjectCodeCatalog.Ordered(rows.Where(r => !string.IsNullOrWhiteSpace(r.Document)));

        // Every existing row goes before the new ones are added, so saving the same list twice
        // leaves one copy, not two.
        dc.ProjectCodes.RemoveRange(dc.ProjectCodes.ToList());
        dc.ProjectCodes.AddRange(kept.Select(r => new ProjectCode
        {
            Category = r.Category,
            Document = r.Document,
            Edition = r.Edition,
            IsAutoAdded = r.IsAutoAdded,
            IsRemovedByUser = r.IsRemovedByUser,
            SortOrder = r.SortOrder,
        }));

        (info.NfpaCode, info.IfcCode, info.IbcCode, info.NecCode) = ProjectCodeCatalog.Summaries(kept);
        // The count moves when Save runs, before the caller saves the context, so a save that
        // later fails still reads as a change.
        Interlocked.Increment(ref version);
    }
}

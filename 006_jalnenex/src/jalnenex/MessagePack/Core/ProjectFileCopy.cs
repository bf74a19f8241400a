/*
 * Rewrites a loaded ProjectFile in place so it can be saved as a separate project, and appends
 * revision records to it. MakeSeparateCopy scans every public list property by reflection. It
 * remaps Guid properties whose names end in DrawingId through drawingIds, and swaps ProjectId
 * values equal to the first ProjectInfo row's id for the new id. It then sets drawing paths and
 * the project's name and id. AddRevision builds a revision linked to that same first ProjectInfo
 * row and places it after all existing revisions.
 */
using System.Collections;
using System.Reflection;
using jalnenex.MessagePack.Data;
using jalnenex.MessagePack.Models;

namespace jalnenex.MessagePack.Core;

/// <summary>
/// Utility helpers for creating a separate copy of a <see cref="ProjectFile"/>
/// and for appending revision history entries.
/// </summary>
public static class ProjectFileCopy
{
    /// <summary>
    /// Replaces foreign keys pointing to an existing drawing id with new drawing ids,
    /// sets project name/id, and sets drawing paths based on provided file names.
    /// </summary>
    public static void MakeSeparateCopy(ProjectFile project, IReadOnlyDictionary<Guid, Guid> drawingIds, IReadOnlyDictionary<Guid, string> drawingFileNames, string projectName, Guid newProjectId)
    {
        // Only the first ProjectInfo row counts as the project; with no row, originalProjectId is
        // Guid.Empty and no ProjectId values are replaced.
        ProjectInfo? info = project.ProjectInfo.FirstOrDefault();
        Guid originalProjectId = info?.ProjectId ?? Guid.Empty;

        // Replace all project-level foreign key IDs in one sweep by scanning all project rows.
        foreach (PropertyInfo collectionProperty in typeof(ProjectFile).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Non-list properties and empty lists are skipped.
            if (collectionProperty.GetValue(project) is not IList list || list.Count == 0)
                continue;

            // Matching properties are found once from the first row's runtime type and then read
            // on every row of the list.
            Type elementType = list[0]!.GetType();
            List<PropertyInfo> drawingIdProperties = GetAllAttributeProperties(elementType)
                .Where(prop => prop.Name.EndsWith("DrawingId", StringComparison.Ordinal) && (prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?))).ToList();
            List<PropertyInfo> projectIdProperties = GetAllAttributeProperties(elementType)
                .Where(prop => prop.Name == "ProjectId" && (prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?))).ToList();

            if (drawingIdProperties.Count == 0 && projectIdProperties.Count == 0)
                continue;

            foreach (object item in list)
            {
                foreach (PropertyInfo prop in drawingIdProperties)
                {
                    // A null Guid? fails this pattern and is skipped. For example, a value A
                    // mapped to B becomes B, while a value C absent from the map stays C.
                    if (prop.GetValue(item) is not Guid oldId)
                        continue;

                    if (drawingIds.TryGetValue(oldId, out Guid newId))
                    {
                        prop.SetValue(item, newId);
                    }
                }
                foreach (PropertyInfo prop in projectIdProperties)
                {
                    if (prop.GetValue(item) is not Guid projectIdValue)
                        continue;

                    // Only values equal to the original id change, so rows referencing any other
                    // project keep their ProjectId.
                    if (projectIdValue == originalProjectId && originalProjectId != Guid.Empty)
                    {
                        prop.SetValue(item, newProjectId);
                    }
                }
            }
        }

        // Update drawing file names
        foreach (Drawing drawing in project.Drawings)
        {
            // DrawingId itself ends in "DrawingId", so the sweep above has already remapped it;
            // drawingFileNames must therefore be keyed by the new ids. Paths are lowercased, so
            // "Plan.DWG" becomes "plan.dwg".
            if (drawingFileNames.TryGetValue(drawing.DrawingId, out string? dwgFileName))
                drawing.Path = dwgFileName.ToLowerInvariant();
        }

        if (info is not null)
        {
            info.ProjectName = projectName;
            info.ProjectId = newProjectId;
        }

        return;

        IEnumerable<PropertyInfo> GetAllAttributeProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        }
    }

    public static ProjectRevision AddRevision(ProjectFile project, string number, DateTime date, string description, string issuedBy)
    {
        ProjectInfo? info = project.ProjectInfo.FirstOrDefault();

        // The time of day is dropped from date, and blank or whitespace text is stored as null.
        // SortOrder is one past the current maximum, so existing orders 0, 1 and 4 give 5, and an
        // empty list gives 0.
        ProjectRevision revision = new ProjectRevision
        {
            ProjectRevisionId = Guid.NewGuid(),
            ProjectId = info?.ProjectId,
            RevisionNumber = number,
            RevisionDate = date.Date,
            Description = string.IsNullOrWhiteSpace(description) ? null : description,
            IssuedBy = string.IsNullOrWhiteSpace(issuedBy) ? null : issuedBy,
            SortOrder = project.ProjectRevisions.Count == 0 ? 0 : project.ProjectRevisions.Max(rev => rev.SortOrder) + 1,
        };

        project.ProjectRevisions.Add(revision);
        return revision;
    }
}

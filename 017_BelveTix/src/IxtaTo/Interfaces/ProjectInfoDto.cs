/*
 * Converts a working-database project record and its code rows into flat transfer objects.
 * FromProjectInfo copies each field, turning null strings into empty strings and a null
 * EnhancedLanguage into false, and builds Codes from the supplied code rows. A null record yields
 * a default instance whose string fields stay null, so empty and null strings are not
 * interchangeable across the two paths.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelveTix.IxtaTo.Interfaces;

/// <summary>
/// One code row kept by FromProjectInfo; all three strings are copied unchanged and may be null.
/// </summary>
public class ProjectCodeDto
{
    public string? Category { get; set; } = null!;
    public string? Document { get; set; } = null!;
    public string? Edition { get; set; } = null!;
}

public class ProjectInfoDto
{
    public string? ProjectState { get; set; }
    public string? ProjectZip { get; set; }
    public string? IndustryType { get; set; }
    public string? ConstructionType { get; set; }
    public string? OccupancyClassification { get; set; }
    public string? OccupancySubgroup { get; set; }
    public int? OccupancyLoad { get; set; }
    public string? Sprinklered { get; set; }
    public string? SprinklerStandard { get; set; }
    public int? Stories { get; set; }
    public string? NfpaCode { get; set; }
    public string? IfcCode { get; set; }
    public string? IbcCode { get; set; }
    public string? NecCode { get; set; }
    /// <summary>
    /// Starts empty so the list is not null by default, including in the null-record result.
    /// </summary>
    public List<ProjectCodeDto> Codes { get; set; } = [];
    public bool EnhancedLanguage { get; set; } = false;

    // ---------- FACTORY ----------
    public static ProjectInfoDto FromProjectInfo(jalnenex.workingdb.ProjectInfo projectInfo, IEnumerable<jalnenex.workingdb.ProjectCode>? codes = null)
    {
        if (projectInfo == null)
            return new ProjectInfoDto();

        // OccupancyLoad and Stories stay nullable as copied. Codes keeps only rows whose Category
        // is exactly "Document" or "Edition" (case-sensitive), sorted by SortOrder with ties
        // keeping input order; for rows Document/2, Other/1, Edition/1 the result is Edition then
        // Document.
        return new ProjectInfoDto
        {
            ProjectState = projectInfo.ProjectState ?? string.Empty,
            ProjectZip = projectInfo.ProjectZip ?? string.Empty,
            IndustryType = projectInfo.IndustryType ?? string.Empty,
            ConstructionType = projectInfo.ConstructionType ?? string.Empty,
            OccupancyClassification = projectInfo.OccupancyClassification ?? string.Empty,
            OccupancySubgroup = projectInfo.OccupancySubgroup ?? string.Empty,
            OccupancyLoad = projectInfo.OccupancyLoad,
            Sprinklered = projectInfo.Sprinklered ?? string.Empty,
            SprinklerStandard = projectInfo.SprinklerStandard ?? string.Empty,
            Stories = projectInfo.Stories,
            NfpaCode = projectInfo.NfpaCode ?? string.Empty,
            IfcCode = projectInfo.IfcCode ?? string.Empty,
            IbcCode = projectInfo.IbcCode ?? string.Empty,
            NecCode = projectInfo.NecCode ?? string.Empty,
            EnhancedLanguage = projectInfo.EnhancedLanguage ?? false,
            Codes = (codes ?? Enumerable.Empty<jalnenex.workingdb.ProjectCode>())
                    .Where(c => c.Category is "Document" or "Edition")
                    .OrderBy(c => c.SortOrder)
                    .Select(c => new ProjectCodeDto
                    {
                        Category = c.Category,
                        Document = c.Document,
                        Edition = c.Edition
                    })
                    .ToList()
        };
    }
}

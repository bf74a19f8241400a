using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AlriMex.Infrastructure.Database;
using AlriMex.ReportContract.Protocol;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.TitleBlock;
using BelveTix.Reports.OutOfProcess;
using jalnenex.projectdb;
using jalnenex.workingdb;

/// <summary>
/// The title-block report: the project's properties, grouped by what they describe, each shown by
/// a field that reads the drawing's custom property of that name (which the cover-sheet sync
/// writes, <see cref="RevisionQueries.SyncCoverSheets"/>).
/// </summary>
internal static class TitleBlockSelectors
{
    /// <summary>
    /// The title-block worksheet for the title block picked on the drawing
    /// <paramref name="drawingId"/>, rendered by the report writer; null when nothing was rendered.
    /// </summary>
    internal static ReportWorksheet GenerateReport(Guid drawingId, ObjectId? titleBlock)
    {
        var payload = new TitleBlockRenderPayload { Properties = TitleBlockFields() };
        var worksheets = new List<ReportWorksheet>
        {
            new ReportWorksheet
            {
                DrawingId = drawingId,
                EntityHandle = titleBlock?.Handle.ToString(),
                Type = ReportType.TitleBlock,
                GeneratedAt = DateTime.UtcNow,
            }
        };
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.TitleBlock, payload, null,
            new WorkbookSaveOptions(), worksheets, CancellationToken.None);
        return worksheets.FirstOrDefault(w => w.Sheet != null);
    }

    /// <summary>
    /// One field per text property of the project: its category from the name's prefix (Owner,
    /// Contractor, Engineer, a code, else Project) and its words as the display name.
    /// </summary>
    internal static List<TitleBlockFieldRow> TitleBlockFields() =>
        typeof(ProjectInfo).GetProperties().Where(p => p.PropertyType == typeof(string))
            .Select(p => new TitleBlockFieldRow
            {
                PropertyName = p.Name,
                DisplayName = Regex.Replace(p.Name, "(?<=[a-z])(?=[A-Z])", " "),
                Category = p.Name.StartsWith("Owner") ? "Owner"
                    : p.Name.StartsWith("Contract") ? "Contractor"
                    : p.Name.StartsWith("Engineer") ? "Engineer"
                    : p.Name.EndsWith("Code") ? "Codes"
                    : "Project",
            })
            .ToList();
}

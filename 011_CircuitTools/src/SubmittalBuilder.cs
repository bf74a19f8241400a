using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.Content;
using zalrora.Settings;

/// <summary>
/// The submittal book of the open project: a PDF with the custom cover (when set), a title page and
/// the list of the project's parts, each with its manufacturer and, when asked, how many the
/// project uses; parts in the saved part order, the rest by manufacturer and part number.
/// </summary>
internal static class SubmittalBuilder
{
    internal sealed record Part(Guid DeviceId, string PartNo, string Description, string Manufacturer, int Count);

    /// <summary>Asks where to save the book, writes it and opens it when the settings say so.</summary>
    internal static void CreateSubmittalBook()
    {
        SubmittalSettings settings = SettingsHelper.CurrentProjectSettings.Submittal;
        List<Part> parts;
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            parts = Parts(db, settings);
        // The user includes, omits and orders the parts on the submittal sheets screen first.
        var rows = parts.Select(p => new CircuitTools.WPF_Forms.SubmittalSheetsWindow.SheetRow
            { DeviceId = p.DeviceId, PartNo = p.PartNo, Description = p.Description, Manufacturer = p.Manufacturer }).ToList();
        var window = new CircuitTools.WPF_Forms.SubmittalSheetsWindow(rows, new List<CircuitTools.WPF_Forms.SubmittalSheetsWindow.SheetRow>(), settings, false);
        if (window.ShowDialog() != true)
            return;
        // The screen edits the project's submittal settings in place; they are kept for next time.
        SettingsHelper.SaveProjectSettings(SettingsHelper.CurrentProjectSettings);
        parts = window.Rows.Where(r => r.Include).Select(r => parts.First(p => p.DeviceId == r.DeviceId)).ToList();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = ".pdf",
            Filter = "PDF Files|*.pdf",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_Submittal.pdf"
        };
        if (dialog.ShowDialog() != true)
            return;
        File.WriteAllBytes(dialog.FileName, BuildBook(zalrora.Runtime.Project.CurrentProjectName, parts, settings, DateTime.Now));
        if (settings.OpenWhenComplete)
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    /// <summary>The parts that the project's devices use, with their counts, in book order.</summary>
    internal static List<Part> Parts(WorkingDbModel db, SubmittalSettings settings)
    {
        var parts = db.EntitiesTables.AsNoTracking().Include(e => e.DeviceTable).ThenInclude(d => d.Manufacturer)
            .Where(e => e.IsErased != true && e.IsMissing != true && e.ExcludeFromBOM != true).AsEnumerable()
            .Where(e => e.DeviceTable != null)
            .GroupBy(e => e.DeviceId)
            .Select(g => new Part(g.Key, g.First().DeviceTable.PartNo, g.First().DeviceTable.Description, g.First().DeviceTable.Manufacturer?.ManufacturerName, g.Count()));
        return SubmittalPartOrder.Apply(parts, p => p.DeviceId, p => p.Manufacturer, p => p.PartNo, settings.PartOrder);
    }

    /// <summary>The book's PDF bytes.</summary>
    internal static byte[] BuildBook(string projectName, List<Part> parts, SubmittalSettings settings, DateTime date)
    {
        var builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        PdfDocumentBuilder.AddedFont bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        if (!string.IsNullOrEmpty(settings.CustomCoverPath) && File.Exists(settings.CustomCoverPath))
        {
            using PdfDocument cover = PdfDocument.Open(settings.CustomCoverPath);
            for (int i = 1; i <= cover.NumberOfPages; i++)
                builder.AddPage(cover, i);
        }
        if (settings.IncludeTitlePage)
        {
            PdfPageBuilder title = builder.AddPage(PageSize.Letter);
            title.AddText("Submittal", 28, new PdfPoint(72, 640), bold);
            title.AddText(projectName ?? string.Empty, 18, new PdfPoint(72, 600), font);
            title.AddText(date.ToString("d"), 12, new PdfPoint(72, 575), font);
            if (settings.MarkPreliminary)
                title.AddText(SubmittalSettings.PreliminaryMark, 14, new PdfPoint(72, 540), bold);
        }
        const int perPage = 40;
        for (int start = 0; start == 0 || start < parts.Count; start += perPage)
        {
            PdfPageBuilder page = builder.AddPage(PageSize.Letter);
            page.AddText(start == 0 ? "Parts" : "Parts (continued)", 16, new PdfPoint(72, 740), bold);
            double y = 710;
            foreach (Part part in parts.Skip(start).Take(perPage))
            {
                string line = $"{part.PartNo}  {part.Description}  {part.Manufacturer}";
                if (settings.IncludeCountsLine)
                    line += $"  (x{part.Count})";
                page.AddText(line, 10, new PdfPoint(72, y), font);
                y -= 16;
            }
        }
        return builder.Build();
    }
}

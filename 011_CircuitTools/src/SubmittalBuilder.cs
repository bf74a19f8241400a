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
/// The submittal book of the open project, as the submittal sheets screen sets it up: the custom
/// cover (when set), a title page (with the counts line when asked), the Basis of Design page, a
/// table of contents, the list of the project's parts, each included part's attached sheet and its
/// listing sheets, and the chosen reports; parts in the saved part order, the rest by manufacturer
/// and part number.
/// </summary>
internal static class SubmittalBuilder
{
    internal sealed record Part(Guid DeviceId, string PartNo, string Description, string Manufacturer, int Count, string Csfm = null);

    /// <summary>One sheet of the book: a PDF or image file, or a web link to one.</summary>
    internal sealed record Sheet(string Title, string Source);

    private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Asks where to save the book, writes it and opens it when the settings say so.</summary>
    internal static void CreateSubmittalBook()
    {
        SubmittalSettings settings = SettingsHelper.CurrentProjectSettings.Submittal;
        List<Part> parts;
        ProjectInfo info;
        List<zalrora.Helpers.ProjectCodeRow> codes;
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
        {
            parts = Parts(db, settings);
            info = db.ProjectInfos.AsNoTracking().FirstOrDefault();
            codes = zalrora.Helpers.ProjectCodeStore.Load(db, info);
        }
        // The user includes, omits and orders the parts on the submittal sheets screen first.
        var rows = parts.Select(p => new CircuitTools.WPF_Forms.SubmittalSheetsWindow.SheetRow
        {
            DeviceId = p.DeviceId, PartNo = p.PartNo, Description = p.Description, Manufacturer = p.Manufacturer,
            CsfmTemplate = SubmittalAppSettings.CsfmSheetUrlTemplate, CanFindCsfm = SubmittalAppSettings.IsCsfmIndexConfigured, CsfmListing = p.Csfm
        }).ToList();
        var window = new CircuitTools.WPF_Forms.SubmittalSheetsWindow(rows, new List<CircuitTools.WPF_Forms.SubmittalSheetsWindow.SheetRow>(), settings,
            SubmittalAppSettings.IsCsfmConfigured, SubmittalAppSettings.CsfmIndexUrl, zalrora.Helpers.SubmittalNarrative.Unavailable(info?.EnhancedLanguage, info?.DesignNarrative));
        if (window.ShowDialog() != true)
            return;
        // The screen edits the project's submittal settings in place; they are kept for next time.
        SettingsHelper.SaveProjectSettings(SettingsHelper.CurrentProjectSettings);
        var included = window.Rows.Where(r => r.Include).ToList();
        parts = included.Select(r => parts.First(p => p.DeviceId == r.DeviceId)).ToList();
        var sheets = new List<Sheet>();
        foreach (var row in included)
        {
            if (!string.IsNullOrWhiteSpace(row.Source))
                sheets.Add(new Sheet($"{row.PartNo} {row.Description}", row.Source));
            if (SubmittalAppSettings.IsCsfmConfigured && settings.IncludeCsfmSheets)
                sheets.AddRange(row.CsfmSheets.Select(sheet => new Sheet($"{row.PartNo} CSFM listing {sheet.DisplayListing}", sheet.Url)));
        }
        List<zalrora.Helpers.NarrativeSection> basisOfDesign = null;
        if (settings.IncludeBasisOfDesign && zalrora.Helpers.SubmittalNarrative.Decide(info?.EnhancedLanguage, info?.DesignNarrative, info?.DesignNarrativeIsDraft).Render)
            basisOfDesign = zalrora.Helpers.SubmittalNarrative.Compose(new zalrora.Helpers.NarrativeProjectFacts
            {
                ProjectName = info.ProjectName, Address = info.ProjectAddress, City = info.ProjectCity, State = info.ProjectState, Zip = info.ProjectZip,
                OccupancyClassification = info.OccupancyClassification, OccupancySubgroup = info.OccupancySubgroup,
                OccupancyLoad = info.OccupancyLoad, ConstructionType = info.ConstructionType
            }, codes, info.DesignNarrative);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            DefaultExt = ".pdf",
            Filter = "PDF Files|*.pdf",
            AddExtension = true,
            FileName = $"{zalrora.Runtime.Project.CurrentProjectName}_Submittal.pdf"
        };
        if (dialog.ShowDialog() != true)
            return;
        File.WriteAllBytes(dialog.FileName, BuildBook(zalrora.Runtime.Project.CurrentProjectName, parts, settings, DateTime.Now, sheets, basisOfDesign));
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
            .Select(g => new Part(g.Key, g.First().DeviceTable.PartNo, g.First().DeviceTable.Description, g.First().DeviceTable.Manufacturer?.ManufacturerName, g.Count(), g.First().DeviceTable.CSFM));
        return SubmittalPartOrder.Apply(parts, p => p.DeviceId, p => p.Manufacturer, p => p.PartNo, settings.PartOrder);
    }

    /// <summary>
    /// The book's PDF bytes. The body (parts list, sheets, reports) is laid out first, so the
    /// title page can count its sheets and pages and the table of contents can give page numbers.
    /// </summary>
    internal static byte[] BuildBook(string projectName, List<Part> parts, SubmittalSettings settings, DateTime date,
                                     IReadOnlyList<Sheet> sheets = null, IReadOnlyList<zalrora.Helpers.NarrativeSection> basisOfDesign = null)
    {
        var body = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = body.AddStandard14Font(Standard14Font.Helvetica);
        PdfDocumentBuilder.AddedFont bold = body.AddStandard14Font(Standard14Font.HelveticaBold);
        var contents = new List<(string Title, int Page)>();
        int pages = 0;
        const int perPage = 40;
        contents.Add(("Parts", 1));
        for (int start = 0; start == 0 || start < parts.Count; start += perPage)
        {
            PdfPageBuilder page = body.AddPage(PageSize.Letter);
            pages++;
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
        int partsPages = pages;
        foreach (Sheet sheet in sheets ?? Array.Empty<Sheet>())
        {
            contents.Add((sheet.Title, pages + 1));
            pages += AddSheet(body, sheet, font, bold);
        }
        foreach (SubmittalReport report in SubmittalReportCatalog.Ordered(settings.IncludedReports))
        {
            contents.Add((report.Title, pages + 1));
            pages += AddTextPages(body, report.Title, new[] { report.Hint }, font, bold);
        }

        var builder = new PdfDocumentBuilder();
        font = builder.AddStandard14Font(Standard14Font.Helvetica);
        bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        int front = 0;
        if (!string.IsNullOrEmpty(settings.CustomCoverPath) && File.Exists(settings.CustomCoverPath))
        {
            using PdfDocument cover = PdfDocument.Open(settings.CustomCoverPath);
            for (int i = 1; i <= cover.NumberOfPages; i++, front++)
                builder.AddPage(cover, i);
        }
        if (settings.IncludeTitlePage)
        {
            PdfPageBuilder title = builder.AddPage(PageSize.Letter);
            front++;
            title.AddText("Submittal", 28, new PdfPoint(72, 640), bold);
            title.AddText(projectName ?? string.Empty, 18, new PdfPoint(72, 600), font);
            title.AddText(date.ToString("d"), 12, new PdfPoint(72, 575), font);
            if (settings.MarkPreliminary)
                title.AddText(SubmittalSettings.PreliminaryMark, 14, new PdfPoint(72, 540), bold);
            if (settings.IncludeCountsLine)
                title.AddText($"This package contains {sheets?.Count ?? 0} sheets and {pages - partsPages} pages of specifications and reports.",
                    10, new PdfPoint(72, 510), font);
        }
        if (basisOfDesign != null)
            front += AddTextPages(builder, zalrora.Helpers.SubmittalNarrative.Title,
                basisOfDesign.SelectMany(section => new[] { string.Empty, section.Title }.Concat(section.Lines)).Skip(1), font, bold);
        if (settings.IncludeTableOfContents)
        {
            int tocPages = (contents.Count + perPage - 1) / perPage;
            AddTextPages(builder, "Contents", contents.Select(entry => $"{entry.Title}  ....  {entry.Page + front + tocPages}"), font, bold);
        }
        using (PdfDocument laidOut = PdfDocument.Open(body.Build()))
            for (int i = 1; i <= laidOut.NumberOfPages; i++)
                builder.AddPage(laidOut, i);
        return builder.Build();
    }

    /// <summary>
    /// Puts a sheet's pages in the book: a PDF's pages are copied, a PNG or JPEG image fills a
    /// page; a sheet that can't be read or placed gets a page that says so. Returns the pages added.
    /// </summary>
    private static int AddSheet(PdfDocumentBuilder builder, Sheet sheet, PdfDocumentBuilder.AddedFont font, PdfDocumentBuilder.AddedFont bold)
    {
        byte[] bytes;
        try
        {
            bytes = Uri.TryCreate(sheet.Source, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? Http.GetByteArrayAsync(uri).GetAwaiter().GetResult()
                : File.ReadAllBytes(sheet.Source);
        }
        catch (Exception ex)
        {
            return AddTextPages(builder, sheet.Title, new[] { sheet.Source, "The submittal file could not be read: " + ex.Message }, font, bold);
        }
        if (bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F')
        {
            using PdfDocument document = PdfDocument.Open(bytes);
            for (int i = 1; i <= document.NumberOfPages; i++)
                builder.AddPage(document, i);
            return document.NumberOfPages;
        }
        var area = new PdfRectangle(36, 36, 576, 756);
        if (bytes.Length > 4 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
            builder.AddPage(PageSize.Letter).AddPng(bytes, area);
        else if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            builder.AddPage(PageSize.Letter).AddJpeg(bytes, area);
        else
            return AddTextPages(builder, sheet.Title, new[] { sheet.Source, "The submittal file is not a PDF, PNG or JPEG file; add it to the book by hand." }, font, bold);
        return 1;
    }

    /// <summary>Pages headed by the title with the lines below it, wrapped to the page width. Returns the pages added.</summary>
    private static int AddTextPages(PdfDocumentBuilder builder, string title, IEnumerable<string> lines, PdfDocumentBuilder.AddedFont font, PdfDocumentBuilder.AddedFont bold)
    {
        var wrapped = new List<string>();
        foreach (string line in lines)
        {
            string rest = line ?? string.Empty;
            do
            {
                int cut = rest.Length <= 95 ? rest.Length : rest.LastIndexOf(' ', 95) is int space && space > 0 ? space : 95;
                wrapped.Add(rest.Substring(0, cut));
                rest = rest.Substring(cut).TrimStart();
            }
            while (rest.Length > 0);
        }
        int count = 0;
        for (int start = 0; start == 0 || start < wrapped.Count; start += 40, count++)
        {
            PdfPageBuilder page = builder.AddPage(PageSize.Letter);
            page.AddText(start == 0 ? title : title + " (continued)", 16, new PdfPoint(72, 740), bold);
            double y = 710;
            foreach (string line in wrapped.Skip(start).Take(40))
            {
                page.AddText(line, 10, new PdfPoint(72, y), font);
                y -= 16;
            }
        }
        return count;
    }
}

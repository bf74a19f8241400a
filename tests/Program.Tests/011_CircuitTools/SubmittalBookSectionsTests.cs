/*
 * Writes a two-page datasheet PDF to a temp file and builds a book with SubmittalBuilder.BuildBook
 * from that sheet, one part, the settings and a basis-of-design narrative. It then reads the book
 * back with PdfPig to check page order and the contents entries. The temp file is deleted in
 * finally, so a failing assertion does not leave it behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using zalrora.Helpers;
using zalrora.Settings;

namespace Program.Tests.CircuitToolsTests;

public class SubmittalBookSectionsTests
{
    /// <summary>
    /// atcreate_submittal behind the check, past the submittal sheets screen: the book holds the
    /// Basis of Design page, a table of contents with each section's page, the parts list, the
    /// included part's attached PDF sheet page for page, and the chosen report.
    /// </summary>
    [Fact]
    public void Book_holds_the_attached_sheets_the_chosen_reports_the_basis_of_design_and_the_contents()
    {
        var sheetBuilder = new PdfDocumentBuilder();
        var sheetFont = sheetBuilder.AddStandard14Font(Standard14Font.Helvetica);
        for (int i = 1; i <= 2; i++)
            sheetBuilder.AddPage(PageSize.Letter).AddText($"Datasheet page {i}", 12, new PdfPoint(72, 700), sheetFont);
        // A new Guid in the file name keeps concurrent runs from sharing one temp file.
        string sheetPath = Path.Combine(Path.GetTempPath(), $"sheet-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(sheetPath, sheetBuilder.Build());
        try
        {
            var parts = new List<SubmittalBuilder.Part> { new(Guid.NewGuid(), "SD-100", "Smoke detector", "Acme", 3) };
            var settings = new SubmittalSettings { IncludeTitlePage = true, IncludeTableOfContents = true, IncludedReports = new List<string> { "report03" } };
            var basisOfDesign = SubmittalNarrative.Compose(new NarrativeProjectFacts { ProjectName = "Tower A" }, new List<ProjectCodeRow>(), "Detection throughout.");

            byte[] pdf = SubmittalBuilder.BuildBook("Tower A", parts, settings, new DateTime(2026, 1, 2),
                new[] { new SubmittalBuilder.Sheet("SD-100 Smoke detector", sheetPath) }, basisOfDesign);

            using var book = PdfDocument.Open(pdf);
            // Page strips spaces because extracted PDF text may be split by spaces, so the
            // expected strings are written without them.
            string Page(int number) => book.GetPage(number).Text.Replace(" ", "");
            // Seven pages: title, basis of design, contents, parts list, the two datasheet pages
            // and the report.
            Assert.Equal(7, book.NumberOfPages);
            Assert.Contains("1sheetsand3pages", Page(1));
            Assert.Contains("Detectionthroughout.", Page(2));
            // Contents entries give start pages: parts at 4, the datasheet at 5 with its second
            // page at 6, and the report at 7.
            Assert.Contains("Parts....4", Page(3));
            Assert.Contains("SD-100Smokedetector....5", Page(3));
            Assert.Contains("Report03....7", Page(3));
            Assert.Contains("SD-100", Page(4));
            Assert.Contains("Datasheetpage1", Page(5));
            Assert.Contains("Datasheetpage2", Page(6));
            Assert.Contains("Report03", Page(7));
        }
        finally
        {
            File.Delete(sheetPath);
        }
    }
}

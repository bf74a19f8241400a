/*
 * These tests drive the report writer through ReportWriterClient, from the plug-in side.
 * ReportWriterDispatch.Render either saves a workbook to a path or, with no path, fills each
 * ReportWorksheet with the sheet the writer rendered. WorkbookGridReader reads a saved workbook
 * back through the same client and turns the writer's errors into exceptions.
 */
using AlriMex.ReportContract.Protocol;
using BelveTix.Reports.Models;
using BelveTix.Reports.OutOfProcess;
using Xunit;

namespace Program.Tests.BelveTix;

public class ReportWriterClientTests
{
    // The payload is an anonymous object with the shape of GenericSheetRenderPayload: that model
    // type stands in both the writer and the plug-in, so a test cannot name it.
    private static object Panels(string text) => new
    {
        Items = new[] { new { WorksheetName = "Panels", Cells = new[] { new { Row = 1, Column = 1, Text = text } } } }
    };

    [Fact]
    public void DispatchSavesTheWorkbookThroughTheWriterAndTheGridReaderReadsItBack()
    {
        // The client runs the separate writer process, so the save and the read-back both go
        // through it.
        var client = new ReportWriterClient();
        var path = Path.Combine(Directory.CreateTempSubdirectory("report").FullName, "panels.xlsx");
        var worksheets = new List<ReportWorksheet> { new() };

        // With an output path and the multi-sheet save options, the workbook is written to disk.
        ReportWriterDispatch.Render(client, ReportRenderKind.GenericSheet, Panels("FACP-1"), path,
            ReportWriterDispatch.MultiSheetSaveOptions, worksheets, CancellationToken.None);

        var sheet = Assert.Single(WorkbookGridReader.Read(client, path, CancellationToken.None));
        Assert.Equal("Panels", sheet.Name);
        Assert.Equal("FACP-1", sheet.CellString(1, 1));
    }

    [Fact]
    public void WithoutAnOutputPathEachWorksheetGetsTheSheetTheWriterRendered()
    {
        var worksheets = new List<ReportWorksheet> { new() };

        // With no path, nothing is saved, and the rendered sheet goes into the worksheet list
        // instead.
        ReportWriterDispatch.Render(new ReportWriterClient(), ReportRenderKind.GenericSheet, Panels("FACP-2"), null,
            new WorkbookSaveOptions(), worksheets, CancellationToken.None);

        var sheet = Assert.Single(worksheets).Sheet!;
        Assert.Equal("Panels", sheet.Name);
        // The rendered cell keeps the row, column and raw text from the payload.
        Assert.Contains(sheet.Cells, c => c.RowNumber == 1 && c.ColumnNumber == 1 && c.RawValue == "FACP-2");
    }

    [Fact]
    public void AWorkbookTheWriterCannotReadFailsWithTheWritersMessage()
    {
        // When the writer cannot open the workbook, its message comes back inside an
        // InvalidOperationException.
        var error = Assert.Throws<InvalidOperationException>(() =>
            WorkbookGridReader.Read(new ReportWriterClient(), "/nonexistent/missing.xlsx", CancellationToken.None));
        Assert.Contains("Workbook not found", error.Message);
    }
}

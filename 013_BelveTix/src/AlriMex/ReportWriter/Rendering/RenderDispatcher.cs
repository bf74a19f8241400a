/*
 * Turns a render request into an Excel result: either one saved workbook file, or serialized sheet
 * data returned in the response. Execute picks a payload type and a renderer from the request kind
 * and deserializes the JSON payload. It then hands a list of items and a per-item render delegate
 * to RenderBatch, which creates the workbooks, saves files and serializes sheets. Payloads that
 * hold a single object are wrapped into a one-item list first, so those kinds take the same batch
 * path. The ReadWorkbook kind does no rendering; it serializes the sheets of an existing file
 * through SheetSerializer.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models.CircuitSheet;
using BelveTix.Reports.Models.ConduitFill;
using BelveTix.Reports.Models.GenericSheet;
using BelveTix.Reports.Models.Grid;
using BelveTix.Reports.Models.SummaryGrid;
using BelveTix.Reports.Models.TitleBlock;
using AlriMex.ReportContract.Protocol;
using AlriMex.ReportContract.Sheets;

namespace AlriMex.ReportWriter.Rendering;

internal static class RenderDispatcher
{
    /// <summary>
    /// Each case builds a new renderer for this request and passes CancellationToken.None. The
    /// lambda fits that renderer's own Render signature to the common (renderer, workbook, item)
    /// shape that RenderBatch calls.
    /// </summary>
    internal static RenderResponse Execute(RenderRequest request)
    {
        switch (request.Kind)
        {
            case ReportRenderKind.BatteryCalc:
            {
                var payload = ReportJson.Deserialize<BatteryCalcRenderPayload>(
                    request.PayloadJson);
                // Passing payload?.Items means a null payload and a null Items list both reach
                // RenderBatch as null, which raises its "deserialized to null" error.
                return RenderBatch(request, payload?.Items,
                    new BatteryCalcRenderer(),
                    (r, wb, item) => r.Render(wb, item.Data, item.Options,
                        CancellationToken.None));
            }

            case ReportRenderKind.LumpSum:
            {
                var payload = ReportJson.Deserialize<LumpSumRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, payload?.Items,
                    new LumpSumRenderer(),
                    (r, wb, item) => r.Render(wb, item.Data, item.QueryOptions,
                        item.Options, CancellationToken.None));
            }

            case ReportRenderKind.PointToPoint:
            {
                var payload = ReportJson.Deserialize<PointToPointRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, payload?.Items,
                    new PointToPointRenderer(),
                    (r, wb, item) => r.Render(wb, item.Data, item.QueryOptions,
                        item.Options, CancellationToken.None));
            }

            case ReportRenderKind.PanelSummary:
            {
                var payload = ReportJson.Deserialize<PanelSummaryRenderPayload>(
                    request.PayloadJson);
                // Besides the item data, this renderer takes the available current and the
                // point-to-point flag from each item, so these settings can differ between items
                // in one batch.
                return RenderBatch(request, payload?.Items,
                    new PanelSummaryRenderer(),
                    (r, wb, item) => r.Render(wb, item.Data,
                        item.AssemblyTotalAvailableCurrent,
                        item.UsePointToPointCalc, item.Options,
                        CancellationToken.None));
            }

            case ReportRenderKind.LumpSumSummary:
            {
                var payload = ReportJson.Deserialize<LumpSumSummaryRenderPayload>(
                    request.PayloadJson);
                // Here the whole payload is one render item. Single makes it a one-element list,
                // or null when deserialization returned null.
                return RenderBatch(request, Single(payload),
                    new LumpSumSummaryRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.PointToPointSummary:
            {
                var payload = ReportJson.Deserialize<PointToPointSummaryRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, Single(payload),
                    new PointToPointSummaryRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.DeviceReport:
                // The device renderer is chosen from the payload itself, so this kind is
                // deserialized before any renderer exists.
                return RenderDeviceReport(request);

            case ReportRenderKind.ColumnGrid:
            {
                var payload = ReportJson.Deserialize<ColumnGridRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, Single(payload),
                    new ColumnGridRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.TitleBlock:
            {
                var payload = ReportJson.Deserialize<TitleBlockRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, Single(payload),
                    new TitleBlockRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.ConduitFill:
            {
                var payload = ReportJson.Deserialize<ConduitFillRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, Single(payload),
                    new ConduitFillRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.SummaryGrid:
            {
                var payload = ReportJson.Deserialize<SummaryGridRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, Single(payload),
                    new SummaryGridRenderer(),
                    (r, wb, p) => r.Render(wb, p));
            }

            case ReportRenderKind.CircuitSheet:
            {
                var payload = ReportJson.Deserialize<CircuitSheetRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, payload?.Items, new CircuitSheetRenderer(),
                    (r, wb, item) => r.Render(wb, item));
            }

            case ReportRenderKind.GenericSheet:
            {
                var payload = ReportJson.Deserialize<GenericSheetRenderPayload>(
                    request.PayloadJson);
                return RenderBatch(request, payload?.Items, new GenericSheetRenderer(),
                    (r, wb, item) => r.Render(wb, item));
            }

            case ReportRenderKind.ReadWorkbook:
                // This kind ignores request.Mode and the output settings and always returns
                // serialized sheets.
                return ReadWorkbook(request);

            default:
                // An unrecognized kind throws rather than returning an unsuccessful response.
                throw new NotSupportedException(
                    $"Unsupported report kind: {request.Kind}");
        }
    }

    /// <summary>
    /// Null is checked here with its own message because payload.Variant has to be read to pick the
    /// renderer before RenderBatch could do its own null check.
    /// </summary>
    private static RenderResponse RenderDeviceReport(RenderRequest request)
    {
        DeviceReportRenderPayload payload =
            ReportJson.Deserialize<DeviceReportRenderPayload>(request.PayloadJson)
            ?? throw new InvalidOperationException(
                "DeviceReport payload deserialized to null.");

        var renderer = DeviceRenderBase.ForVariant(payload.Variant);

        return RenderBatch(request, new List<DeviceReportRenderPayload> { payload },
            renderer, (r, wb, p) => r.Render(wb, p));
    }

    /// <summary>
    /// Keeps null as null, so RenderBatch's null check still fires for single-object payloads.
    /// </summary>
    private static List<T>? Single<T>(T? payload) where T : class
        => payload is null ? null : new List<T> { payload };

    /// <summary>
    /// Serializes every worksheet of an existing workbook in workbook order and records each
    /// sheet's first table range, so a caller can find the table data.
    /// </summary>
    private static RenderResponse ReadWorkbook(
    RenderRequest request)
    {
        ReadWorkbookPayload payload =
            ReportJson.Deserialize<ReadWorkbookPayload>(
                request.PayloadJson)
            ?? throw new InvalidOperationException(
                "ReadWorkbook payload deserialized to null.");

        // A blank path and a missing file both throw FileNotFoundException before any stream is
        // opened.
        if (string.IsNullOrWhiteSpace(
                payload.InputPath) ||
            !File.Exists(payload.InputPath))
        {
            throw new FileNotFoundException(
                "Workbook not found: " + payload.InputPath);
        }

        var response = new RenderResponse
        {
            Success = true
        };

        // FileShare.ReadWrite lets the open succeed even while another process has the file open
        // for writing; this code only reads it.
        using var fs = new FileStream(
            payload.InputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);

        using var workbook = new XLWorkbook(fs);

        int itemIndex = 0;

        foreach (var worksheet in
                 workbook.Worksheets)
        {
            ReportSheet sheet =
                SheetSerializer.ToReportSheet(
                    worksheet);

            // Only the first table of each sheet is described. A sheet without tables leaves
            // FirstTable unset.
            var firstTable =
                worksheet.Tables.FirstOrDefault();

            if (firstTable is not null)
            {
                // Rows are worksheet row numbers, and HeaderRow is the table's first row. For a
                // table on A3:F20 with a totals row shown, this gives HeaderRow 3, FirstColumn 1,
                // LastColumn 6 and LastRow 19, so the totals row is left out of the range.
                sheet.FirstTable = new ReportTableRange
                {
                    HeaderRow =
                        firstTable.RangeAddress
                            .FirstAddress.RowNumber,

                    FirstColumn =
                        firstTable.RangeAddress
                            .FirstAddress.ColumnNumber,

                    LastColumn =
                        firstTable.RangeAddress
                            .LastAddress.ColumnNumber,

                    LastRow =
                        firstTable.ShowTotalsRow
                            ? firstTable
                                .RangeAddress
                                .LastAddress
                                .RowNumber - 1
                            : firstTable
                                .RangeAddress
                                .LastAddress
                                .RowNumber
                };
            }

            // ItemIndex here is the worksheet's position in the workbook, counted from 0, not an
            // index into a payload list.
            response.Sheets.Add(
                new RenderedSheet
                {
                    ItemIndex =
                        itemIndex++,

                    Sheet = sheet
                });
        }

        response.SheetCount =
            response.Sheets.Count;

        return response;
    }

    /// <summary>
    /// Calls the render delegate for every item and builds the response in one of two modes. The
    /// delegate must add its sheet to the workbook it receives and return that worksheet.
    /// </summary>
    private static RenderResponse RenderBatch<TRenderer, TItem>(
        RenderRequest request,
        List<TItem>? items,
        TRenderer renderer,
        Func<TRenderer, IXLWorkbook, TItem, IXLWorksheet> render)
    {
        if (items is null)
        {
            throw new InvalidOperationException(
                $"{request.Kind} payload deserialized to null.");
        }

        var response = new RenderResponse { Success = true };

        // SaveToFile renders all items into one shared workbook. The worksheets the delegate
        // returns are not used in this branch, and the response carries only SheetCount, with no
        // Sheets.
        if (request.Mode == RenderMode.SaveToFile)
        {
            using var workbook = new XLWorkbook();
            foreach (var item in items)
                render(renderer, workbook, item);

            response.SheetCount = workbook.Worksheets.Count;
            // Zero worksheets throws instead of writing an empty file; an empty item list ends up
            // here.
            if (response.SheetCount == 0)
            {
                throw new InvalidOperationException(
                    $"{request.Kind} produced no worksheets, so no file was written to " +
                    $"'{request.OutputPath}'.");
            }

            var outputPath = request.OutputPath;
            // The path is checked only after rendering and the sheet-count check. An empty batch
            // therefore reports the no-worksheets error even when the path is also blank.
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new InvalidOperationException(
                    "SaveToFile requested with no OutputPath.");

            workbook.ShowFormulas = request.SaveOptions.ShowFormulas;
            workbook.CalculateMode = request.SaveOptions.AutoCalculate
                ? XLCalculateMode.Auto
                : XLCalculateMode.Manual;

            // Before saving, each text cell that starts with "SYMBOL|" in any letter case is
            // emptied, so those strings never reach the file. Sheets with no used range are
            // skipped. The serialize branch below does no such clearing, so its sheets keep those
            // strings.
            foreach (var worksheet in workbook.Worksheets)
            {
                var used = worksheet.RangeUsed();
                if (used is null) continue;
                foreach (var cell in used.Cells())
                {
                    if (cell.DataType == XLDataType.Text &&
                        cell.GetString().StartsWith(
                            "SYMBOL|",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        cell.SetValue(string.Empty);
                    }
                }
            }

            workbook.SaveAs(outputPath);
            return response;
        }

        // Otherwise each item gets its own new workbook. Its sheet is serialized inside the
        // iteration because the workbook is disposed when the iteration ends. ItemIndex i ties
        // each sheet back to its position in items.
        for (int i = 0; i < items.Count; i++)
        {
            using var workbook = new XLWorkbook();
            var worksheet = render(renderer, workbook, items[i]);

            response.Sheets.Add(new RenderedSheet
            {
                ItemIndex = i,
                Sheet = SheetSerializer.ToReportSheet(worksheet)
            });
        }

        response.SheetCount = response.Sheets.Count;
        return response;
    }
}

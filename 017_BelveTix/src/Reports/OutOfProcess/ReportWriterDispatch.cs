using AlriMex.ReportContract.Protocol;
using BelveTix.Reports.Models;

namespace BelveTix.Reports.OutOfProcess
{
    /// <summary>
    /// Sends one report payload to the writer. With an output path the writer saves the workbook;
    /// without one it returns a sheet per payload item, which lands on the worksheet at the item's
    /// index.
    /// </summary>
    public static class ReportWriterDispatch
    {
        /// <summary>Save options of the reports that write one worksheet per panel or circuit.</summary>
        public static WorkbookSaveOptions MultiSheetSaveOptions => new() { AutoCalculate = true };

        public static void Render<TPayload>(
            IReportWriterClient writer,
            ReportRenderKind kind,
            TPayload payload,
            string? outputPath,
            WorkbookSaveOptions multiSheetSaveOptions,
            List<ReportWorksheet> worksheets,
            CancellationToken cancellationToken)
        {
            var request = new RenderRequest
            {
                Kind = kind,
                Mode = outputPath != null ? RenderMode.SaveToFile : RenderMode.ReturnSheets,
                OutputPath = outputPath,
                SaveOptions = multiSheetSaveOptions,
                CultureName = System.Globalization.CultureInfo.CurrentCulture.Name,
                PayloadJson = ReportJson.Serialize(payload)
            };

            RenderResponse response = writer.Render(request, cancellationToken);
            if (!response.Success)
                throw new InvalidOperationException($"The report writer failed to render {kind}: {response.ErrorMessage}");

            if (request.Mode != RenderMode.ReturnSheets)
                return;

            // A worksheet the writer returned no sheet for is dropped from the list.
            var rendered = new List<ReportWorksheet>();
            foreach (RenderedSheet sheet in response.Sheets.OrderBy(s => s.ItemIndex))
            {
                if (sheet.ItemIndex < 0 || sheet.ItemIndex >= worksheets.Count)
                    continue;
                worksheets[sheet.ItemIndex].Sheet = sheet.Sheet;
                rendered.Add(worksheets[sheet.ItemIndex]);
            }
            worksheets.Clear();
            worksheets.AddRange(rendered);
        }
    }
}

using System.Globalization;
using AlriMex.ReportContract.Protocol;
using AlriMex.ReportContract.Sheets;

namespace BelveTix.Reports.OutOfProcess;

/// <summary>Reads a report writer output workbook back into bounded <see cref="GridSheet"/>s.</summary>
public static class WorkbookGridReader
{
    /// <summary>Opens a generated <c>.xlsx</c> through the out-of-process writer
    /// (<see cref="ReportRenderKind.ReadWorkbook"/>), ordered by sheet number; throws when the
    /// writer reports a failure. A <paramref name="cancellationToken"/> abandons the wait while
    /// the writer's read is still in flight.</summary>
    public static List<GridSheet> Read(IReportWriterClient client, string path, CancellationToken cancellationToken)
    {
        // The current culture name travels with the request so the writer formats cell text the
        // way the user's locale would show it.
        RenderResponse response = client.Render(new RenderRequest
        {
            Kind = ReportRenderKind.ReadWorkbook,
            Mode = RenderMode.ReturnSheets,
            PayloadJson = ReportJson.Serialize(new ReadWorkbookPayload { InputPath = path }),
            CultureName = CultureInfo.CurrentCulture.Name
        }, cancellationToken);

        // A failed read is turned into an exception carrying the path and the writer's message, so
        // callers never receive a partial or empty sheet list for a broken workbook.
        if (!response.Success)
            throw new InvalidOperationException("No se pudo leer el libro generado '" + path + "': " + response.ErrorMessage);

        // Sheets are sorted by their workbook number rather than the order the writer returned
        // them, so callers can index the list by sheet position.
        return response.Sheets.OrderBy(sheet => sheet.ItemIndex).Select(sheet => new GridSheet(sheet.Sheet)).ToList();
    }

    /// <summary>One grid-derived sheet data source of a generated workbook: its first detected
    /// table-range only, bounded 1-based to
    /// <see cref="LastRowUsed"/>/<see cref="LastColumnUsed"/>.</summary>
    public sealed class GridSheet
    {
        private readonly ReportSheet _sheet;
        private readonly Dictionary<(int Row, int Column), ReportCell> _cells;

        internal GridSheet(ReportSheet sheet)
        {
            _sheet = sheet;
            // ToDictionary throws on a duplicate (row, column) pair, so the writer must emit each
            // cell once; lookups then cost one hash probe per cell.
            _cells = sheet.Cells.ToDictionary(cell => (cell.RowNumber, cell.ColumnNumber));
        }

        /// <summary>The sheet name.</summary>
        public string Name => _sheet.Name;

        /// <summary>Whether the sheet has no grid or no detected table range.</summary>
        public bool IsEmpty => _sheet.IsEmpty;

        /// <summary>1-based last populated grid row over the chosen table range, 0 when empty.</summary>
        public int LastRowUsed => _sheet.IsEmpty ? 0 : _sheet.FirstRowNumber + _sheet.RowCount - 1;

        /// <summary>1-based last populated grid column over the chosen table range, 0 when empty.</summary>
        public int LastColumnUsed => _sheet.IsEmpty ? 0 : _sheet.FirstColumnNumber + _sheet.ColumnCount - 1;

        /// <summary>The first table range of the sheet.</summary>
        public ReportTableRange? FirstTable => _sheet.FirstTable;

        /// <summary>The cell at a 1-based row/column of the chosen table range, empty when absent.</summary>
        public string CellString(int row, int column) =>
            _cells.TryGetValue((row, column), out ReportCell? cell) ? cell.RawValue : string.Empty;

        /// <summary>The cell at a 1-based row/column as a <see cref="DateTime"/> when the engine
        /// recognized the value as a date, otherwise <see langword="null"/>.</summary>
        public DateTime? CellDateTime(int row, int column) =>
            _cells.TryGetValue((row, column), out ReportCell? cell) && cell.DateTimeValue is not null
                ? DateTime.Parse(cell.DateTimeValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : null;
    }
}

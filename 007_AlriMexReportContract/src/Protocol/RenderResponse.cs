/*
 * Holds a render result: a success flag, error text and the rendered sheets, each tagged with an
 * item index.
 */
using System.Collections.Generic;
using AlriMex.ReportContract.Sheets;

namespace AlriMex.ReportContract.Protocol;

public sealed class RenderResponse
{
    public int SchemaVersion { get; set; } = ReportWireProtocol.SchemaVersion;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetail { get; set; }
    public List<RenderedSheet> Sheets { get; set; } = new();
    /// <summary>
    /// Stored apart from Sheets; this class does not derive it from the list.
    /// </summary>
    public int SheetCount { get; set; }
}

public sealed class RenderedSheet
{
    public int ItemIndex { get; set; }
    public ReportSheet Sheet { get; set; } = new ReportSheet();
}

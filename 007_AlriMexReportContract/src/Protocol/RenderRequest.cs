/*
 * Describes one render job: the report kind, how to deliver it, save options, culture and a
 * report-specific JSON payload string.
 */
using AlriMex.ReportContract;

namespace AlriMex.ReportContract.Protocol;

public sealed class RenderRequest
{
    /// <summary>
    /// Defaults to the protocol constant, so each new request is stamped with version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = ReportWireProtocol.SchemaVersion;
    public ReportRenderKind Kind { get; set; }
    public RenderMode Mode { get; set; }
    public string? OutputPath { get; set; }
    public WorkbookSaveOptions SaveOptions { get; set; } = new();
    public string? CultureName { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
}

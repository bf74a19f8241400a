/*
 * Keeps at most one pending report refresh in a static slot guarded by a single lock.
 * SetPendingRefresh parses the report type and circuit ID JSON into a ReportRefreshInfo and
 * replaces whatever was stored, and GetAndClearPendingRefresh hands it to exactly one caller and
 * empties the slot.
 */
using BelveTix.Reports.Models;
using System.Text.Json;

namespace BelveTix.DesignAssistant.Validation.Models;

public class ReportRefreshInfo
{
    public ReportType ReportType { get; set; }
    public List<Guid> CircuitIds { get; set; } = new();
    /// <summary>
    /// Kept as raw JSON text; only the circuit IDs are parsed on the way in.
    /// </summary>
    public string PanelSelectionsJson { get; set; }
    public string QueryOptionsJson { get; set; }
    public string TableObjectIdHandle { get; set; }
}

public static class ReportRefreshState
{
    private static ReportRefreshInfo _pendingRefresh;
    private static readonly object _lock = new();

    public static ReportRefreshInfo GetAndClearPendingRefresh()
    {
        lock (_lock)
        {
            // Reading and nulling under one lock means concurrent callers can't both receive the
            // same refresh; later callers get null.
            var refresh = _pendingRefresh;
            _pendingRefresh = null;
            return refresh;
        }
    }

    public static void SetPendingRefresh(
        string reportTypeStr,
        string circuitIdsJson,
        string queryOptionsJson,
        string panelSelectionsJson = null,
        string tableObjectIdHandle = null)
    {
        lock (_lock)
        {
            // An unknown or null report type string falls back to PanelSummary rather than failing.
            ReportType reportType = Enum.TryParse<ReportType>(reportTypeStr, out var parsed) ? parsed : ReportType.PanelSummary;

            // Null, empty or the JSON literal null give an empty list; malformed JSON throws
            // before the slot is assigned, leaving any earlier refresh in place.
            var circuitIds = string.IsNullOrEmpty(circuitIdsJson)
                ? new List<Guid>()
                : JsonSerializer.Deserialize<List<Guid>>(circuitIdsJson) ?? new List<Guid>();

            _pendingRefresh = new ReportRefreshInfo
            {
                ReportType = reportType,
                CircuitIds = circuitIds,
                PanelSelectionsJson = panelSelectionsJson,
                QueryOptionsJson = queryOptionsJson,
                TableObjectIdHandle = tableObjectIdHandle
            };
        }
    }

    public static bool HasPendingRefresh
    {
        get { lock (_lock) { return _pendingRefresh != null; } }
    }
}

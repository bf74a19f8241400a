using System.Collections.Generic;
using System.Linq;
using AlriMex.Assistant.Contract;

namespace zalrora.Helpers {
    /// <summary>
    /// Converts WPF's ProjectCodeRow into the Contract DTO the assistant will
    /// see. Lives at the adapter seam so the contract module stays free of
    /// any reference to the WPF/EF model.
    /// </summary>
    public static class AssistantProjectCodes {
        /// <summary>
        /// Returns rows sorted by intId.
        /// </summary>
        public static IReadOnlyList<AssistantProjectCode> For(IEnumerable<ProjectCodeRow> rows) {
            // A null input yields an empty list rather than null, so callers can always enumerate
            // the result.
            if (rows == null) {
                return System.Array.Empty<AssistantProjectCode>();
            }
            // Rows with no IntId sort after every numbered row; OrderBy is stable, so ties keep
            // their input order.
            return rows
                .Where(r => r != null
                            && r.Code != null)
                .OrderBy(r => r.IntId ?? int.MaxValue)
                .Select(r => new AssistantProjectCode(
                    r.Code ?? "",
                    r.Title ?? ""))
                .ToList();
        }
    }
}

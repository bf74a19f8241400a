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
        /// Returns rows sorted by their sort order.
        /// </summary>
        public static IReadOnlyList<AssistantProjectCode> For(IEnumerable<ProjectCodeRow> rows) {
            // A null input yields an empty list rather than null, so callers can always enumerate
            // the result.
            if (rows == null) {
                return System.Array.Empty<AssistantProjectCode>();
            }
            // OrderBy is stable, so rows of the same sort order keep their input order.
            return rows
                .Where(r => r != null
                            && r.Document != null)
                .OrderBy(r => r.SortOrder)
                .Select(r => new AssistantProjectCode(
                    r.Document ?? "",
                    r.Edition ?? ""))
                .ToList();
        }
    }
}

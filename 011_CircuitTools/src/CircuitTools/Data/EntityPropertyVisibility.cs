using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitTools.Data
{
    /// <summary>
    /// Resolves the effective Hidden flag for an entity's own exposed property.
    /// A per-entity row wins over the project-wide default, so toggling one
    /// entity's visibility can never touch any other entity.
    /// </summary>
    public static class EntityPropertyVisibility
    {
        /// <summary>
        /// Effective "is this one satisfied/hidden" answer for an
        /// ANY-of-rows rule: true (never effectively hidden) when there is
        /// no row with a non-blank Name at all, or when ANY named row of
        /// <paramref name="rowsOfName"/> is not hidden; false only when EVERY
        /// named row is hidden. One named row → exactly <c>!row.Hidden</c>.
        ///
        /// NOTE: "satisfied" here means "NOT effectively hidden" — it is NOT
        /// "has a visible value".
        /// </summary>
        public static bool ProjectSetting(IEnumerable<(string Name, bool Hidden)> rowsOfName)
        {
            // Rows with a blank Name are ignored completely, so a set of only blank rows counts as
            // not hidden. For example, [("A",true),("B",false)] gives true and [("A",true)] gives
            // false. Enumerates the input once.
            var namedRows = rowsOfName.Where(r => !string.IsNullOrWhiteSpace(r.Name)).ToList();
            return namedRows.Count == 0 || namedRows.Any(r => !r.Hidden);
        }

        /// <summary>
        /// Overlay pending per-entity visibility changes on top of what is
        /// saved: a pending deletion removes the entity's row, any other
        /// pending change replaces it.
        /// </summary>
        public static IEnumerable<(string Name, bool Hidden)> WithPending(
            IReadOnlyDictionary<Guid, (string Name, bool Hidden)> saved,
            IEnumerable<(Guid EntityId, string Name, bool Hidden, bool IsDeleted)> pending)
        {
            // Works on a copy so the saved dictionary is never changed. Pending changes apply in
            // order, so for the same entity the later one wins, and a deletion followed by an edit
            // brings the row back.
            var merged = new Dictionary<Guid, (string Name, bool Hidden)>(saved.Count);
            foreach (var kvp in saved) merged[kvp.Key] = kvp.Value;
            foreach (var p in pending)
            {
                if (p.IsDeleted) merged.Remove(p.EntityId);
                else merged[p.EntityId] = (p.Name, p.Hidden);
            }
            // The order of the rows is not defined. ProjectSetting only uses Any and Count, so the
            // order does not matter there.
            return merged.Values;
        }

        /// <summary>
        /// The Hidden flag to write onto a (new or existing) per-entity row:
        /// the entity's own existing visibility when it HAS a row with a
        /// property Name — preserving a deliberate per-entity override —
        /// otherwise the project-wide <paramref name="projectSetting"/> default.
        /// <paramref name="projectSetting"/> is only evaluated on the "no
        /// existing row" path.
        /// </summary>
        public static bool ForWrite((string Name, bool Hidden)? existingRow, Func<bool> projectSetting)
        {
            // A row with a blank Name counts as having no row at all and falls through to the
            // project default. A null row also falls through.
            if (existingRow is var (name, hidden) && !string.IsNullOrWhiteSpace(name)) return hidden;
            // Evaluated lazily, so the possibly costly project lookup runs only on this path.
            return projectSetting();
        }
    }
}

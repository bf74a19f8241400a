/*
 * Groups the solver's data shapes as nested types: a mutable index holding visited ids, a list of
 * constraint groups and a count per entity key, plus immutable record structs used as keys and
 * cost values.
 */
using System.Collections.Generic;

internal static class GraphSolver
{
    internal sealed class ConstraintIndex
    {
        /// <summary>
        /// As a set, adding an id that is already present changes nothing, so each id is recorded
        /// once.
        /// </summary>
        private readonly HashSet<int> visited = new HashSet<int>();
        private readonly List<GraphSolver.ConstraintGroup> groups = new List<GraphSolver.ConstraintGroup>();
        private readonly Dictionary<GraphSolver.EntityKey, int> counts = new Dictionary<GraphSolver.EntityKey, int>();
    }

    internal sealed class ConstraintGroup
    {
        private readonly int id;
        private readonly List<int> members;
    }

    /// <summary>
    /// Record struct equality compares all three fields, so (1, 2, false) and (1, 2, true) are
    /// distinct keys.
    /// </summary>
    internal readonly record struct SlotKey
    {
        private readonly int first;
        private readonly int second;
        private readonly bool reversed;

        public SlotKey(int first, int second, bool reversed)
        {
            this.first = first;
            this.second = second;
            this.reversed = reversed;
        }
    }

    internal readonly record struct CostEntry
    {
        private readonly bool isValid;
        private readonly decimal cost;
        private readonly string label;

        public CostEntry(bool isValid, decimal cost, string label)
        {
            this.isValid = isValid;
            this.cost = cost;
            this.label = label;
        }
    }

    internal enum EntityKey
    {
        Longer,
        ReachesLine,
        NotADevice,
        OtherCell,
        WiredElsewhere,
    }
}

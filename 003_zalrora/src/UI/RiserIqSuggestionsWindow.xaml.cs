/*
 * Holds one suggested setting change as a mutable data object, with its current and proposed
 * values, its reasoning and measurement, and any per-circuit changes.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace zalrora.UI
{
    public sealed class RiserIqSuggestion
    {
        public string Setting { get; set; }
        public string CurrentValue { get; set; }
        public string SuggestedValue { get; set; }
        public string Reason { get; set; }
        public string Measured { get; set; }
        /// <summary>
        /// Starts true, so a suggestion counts as recommended unless a caller clears it.
        /// </summary>
        public bool Recommended { get; set; } = true;
        public string Note { get; set; }
        /// <summary>
        /// Starts empty rather than null, so it can be enumerated unless reassigned.
        /// </summary>
        public List<RiserIqCircuitChange> Circuits { get; set; } = new List<RiserIqCircuitChange>();
    }
}

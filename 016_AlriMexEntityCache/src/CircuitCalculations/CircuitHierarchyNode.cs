/*
 * Holds one circuit's place in the tree built by CircuitHierarchyBuilder: its origin-device
 * details, its ordered devices, its child nodes, and text helpers that indent by depth.
 */
using System;
using System.Collections.Generic;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Represents a node in the circuit hierarchy tree.
    /// </summary>
    public class CircuitHierarchyNode
    {
        // --- Circuit Properties ---
        public Guid CircuitId { get; set; }
        public string CircuitName { get; set; } = string.Empty;

        // --- Origin Device Properties ---
        public Guid CircuitOriginDrawingId { get; set; }
        public string CircuitOriginEntityHandle { get; set; } = string.Empty;
        public Guid? CircuitOriginDeviceId { get; set; }
        /// <summary>
        /// Kept when the summary names no origin drawing; matches the builder's fallback text.
        /// </summary>
        public string CircuitOriginPartNo { get; set; } = "(No Origin Device)";
        public string? CircuitOriginDescription { get; set; }

        // --- Hierarchy Navigation ---
        public Guid? ParentCircuitId { get; set; }
        public string? ParentCircuitName { get; set; }

        // --- Hierarchy Info ---
        public int CircuitLevel { get; set; }
        /// <summary>
        /// Circuit names from the root down, joined by " → ".
        /// </summary>
        public string CircuitPath { get; set; } = string.Empty;
        public string DevicePath { get; set; } = string.Empty;

        // --- Contained data ---
        public List<CircuitDeviceInfo> Devices { get; set; } = new List<CircuitDeviceInfo>();
        public List<CircuitHierarchyNode> ChildCircuits { get; set; } = new List<CircuitHierarchyNode>();

        // --- Helper Properties ---
        public string CircuitHierarchyDisplay => new string(' ', CircuitLevel * 2) + CircuitName;
        /// <summary>
        /// Two spaces per level; e.g. level 2 with a null partNo gives four spaces, then "└ ?".
        /// </summary>
        public string GetDeviceHierarchyDisplay(string? partNo) => new string(' ', CircuitLevel * 2) + "└ " + (partNo ?? "?");
    }
}

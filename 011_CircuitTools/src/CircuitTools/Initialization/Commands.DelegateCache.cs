using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Graphing;
using zaldaNia.Layout.Graph;
using zalrora.Runtime;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>The filters and selectors the wire path commands hand to their queries.</summary>
        private sealed class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>Whether the circuit is the one chosen in the palette.</summary>
            internal bool IsSelectedCircuit(Guid circuitId) => circuitId != Guid.Empty && circuitId == StaticRuntimeVars.CurrentCircuitId;

            /// <summary>Whether the wire shows the circuit's label.</summary>
            internal bool IsLabelEdge(KeyValuePair<EdgeKey, Edge> entry) => entry.Key.ShowLabel && !entry.Key.ObjectId.IsNull;

            internal ObjectId GetEdgeObjectId(KeyValuePair<EdgeKey, Edge> entry) => entry.Key.ObjectId;
        }
    }
}

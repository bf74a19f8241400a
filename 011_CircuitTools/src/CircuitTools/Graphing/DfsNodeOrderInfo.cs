/*
 * Pairs a circuit device's identifiers (circuit name and id, device id, drawing id and entity
 * handle) with its position in a depth-first traversal and the graph Node it matches.
 */
using jalnenex.workingdb;
using System;
using zaldaNia.Layout.Graph;

namespace CircuitTools.Graphing
{
    /// <summary>
    /// DFS node order information for a circuit device
    /// </summary>
    public class DfsNodeOrderInfo
    {
        public string DfsCircuitName { get; set; }

        public Guid DfsCircuitId { get; set; }

        public Guid DfsCircuitDeviceId { get; set; }

        public Guid DfsDrawingId { get; set; }

        public string DfsEntityHandle { get; set; }

        public int DfsNodeOrder { get; set; }

        public Node DfsNode { get; set; }

    }
}

namespace BelveTix.DesignAssistant.Topology;

/// <summary>What a node of a channel's branch tree stands for.</summary>
public enum NodeKind
{
    Device,
    Isolator,
    Repeater,
    Splitter
}

/// <summary>
/// One node of a channel's branch tree. Parent is the index of the node it hangs under in
/// <see cref="ChannelTopology.Nodes"/>, -1 for the root.
/// </summary>
public abstract class TopologyNode(int parent)
{
    public int Parent { get; } = parent;
    public abstract NodeKind Kind { get; }
    public abstract string EntityKey { get; }
    public abstract string Label { get; }
    public virtual double LengthFeet => 0.0;
    public virtual int UnitLoads => 0;
}

/// <summary>
/// A powered device on the channel. NodeId is "drawingId:handle:circuitDeviceId".
/// </summary>
public sealed class FireChannelNode(int parent, double lengthFeet, int unitLoads, string partNo, bool isolator, string nodeId)
    : TopologyNode(parent)
{
    public string PartNo { get; } = partNo;
    public bool IsIsolator { get; } = isolator;
    public string NodeId { get; } = nodeId;

    public override double LengthFeet => lengthFeet;
    public override int UnitLoads => unitLoads;

    public override NodeKind Kind =>
        IsIsolator ? NodeKind.Isolator
        : PartNo.Contains("Repeater", StringComparison.OrdinalIgnoreCase) ? NodeKind.Repeater
        : NodeKind.Device;

    public override string EntityKey
    {
        get
        {
            var parts = NodeId.Split(':');
            return parts.Length >= 2 ? $"{parts[0]}::{parts[1]}" : NodeId;
        }
    }

    public Guid CircuitDeviceId =>
        Guid.TryParse(NodeId[(NodeId.LastIndexOf(':') + 1)..], out var id) ? id : Guid.Empty;

    public override string Label => string.IsNullOrEmpty(PartNo) ? NodeId : $"{PartNo} ({NodeId})";
}

/// <summary>
/// A second placement of a device already in the tree; Target is the index of its first node.
/// </summary>
public sealed class SplitterNode(int target, Guid drawingId, string entityHandle) : TopologyNode(target)
{
    public int Target { get; } = target;
    public override NodeKind Kind => NodeKind.Splitter;
    public override string EntityKey => $"{drawingId}::{entityHandle}";
    public override string Label => $"{entityHandle} (splitter)";
}

/// <summary>The nodes of a channel in placement order.</summary>
public sealed class TopologyNodes(List<TopologyNode> nodes) : IReadOnlyList<TopologyNode>
{
    public TopologyNodes() : this([])
    {
    }

    public TopologyNode this[int index] => nodes[index];
    public int Count => nodes.Count;
    public IEnumerator<TopologyNode> GetEnumerator() => nodes.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The circuit devices placed on the channel.</summary>
    public IEnumerable<Guid> Keys => nodes.OfType<FireChannelNode>().Select(n => n.CircuitDeviceId);

    public static implicit operator TopologyNodes(List<TopologyNode> nodes) => new(nodes);
}

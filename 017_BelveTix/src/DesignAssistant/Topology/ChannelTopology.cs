using System.Globalization;

namespace BelveTix.DesignAssistant.Topology;

/// <summary>
/// One circuit's channel: its branch tree of powered devices with the limits, caps and cable
/// resistance that the topology rules check.
/// </summary>
public sealed class ChannelTopology
{
    private const double MetersPerFoot = 0.3048;

    public Guid CircuitId { get; init; }
    public string CircuitName { get; init; } = string.Empty;
    public string PanelName { get; init; } = string.Empty;
    public string Display => string.IsNullOrEmpty(PanelName) ? CircuitName : $"{PanelName}/{CircuitName}";

    public string OriginEntityKey { get; init; } = string.Empty;
    public string? OriginRole { get; init; }
    public TopologyNodes Nodes { get; init; } = new();
    public double OhmsPerKft { get; init; }

    public double? MaxBranchLengthFeet { get; init; }
    public string? ChannelCaps { get; init; }
    public int? MaxDevicesBetweenIsolators { get; init; }
    public int? MaxRepeatersInSeries { get; init; }

    public double? CommsUnitLoadAmps { get; init; }
    public double? CommsSourceOhms { get; init; }
    public double? CommsActiveAmps { get; init; }
    public string? CommsDropLimits { get; init; }

    public IReadOnlyList<Guid> ChildCircuitIds { get; init; } = [];

    /// <summary>Cable length in feet from the root to each node, along the parent chain.</summary>
    private double[] DistancesFeet()
    {
        var distances = new double[Nodes.Count];
        for (var i = 0; i < Nodes.Count; i++)
        {
            var parent = Nodes[i].Parent;
            distances[i] = (parent >= 0 && parent < i ? distances[parent] : 0.0) + Nodes[i].LengthFeet;
        }
        return distances;
    }

    /// <summary>The device farthest from the root and its branch length in feet; null without devices.</summary>
    public (int NodeIndex, double LengthFeet)? FarthestDevice()
    {
        var distances = DistancesFeet();
        (int, double)? farthest = null;
        for (var i = 0; i < Nodes.Count; i++)
        {
            if (Nodes[i] is FireChannelNode && (farthest is null || distances[i] > farthest.Value.Item2))
                farthest = (i, distances[i]);
        }
        return farthest;
    }

    /// <summary>
    /// The longest run of devices with no isolator between them, with the node where it starts;
    /// null without devices.
    /// </summary>
    public (int StartIndex, int Count)? LongestRunBetweenIsolators()
    {
        var runs = new int[Nodes.Count];
        var starts = new int[Nodes.Count];
        (int, int)? longest = null;
        for (var i = 0; i < Nodes.Count; i++)
        {
            if (Nodes[i] is not FireChannelNode device)
                continue;
            var parent = device.Parent;
            var continues = parent >= 0 && parent < i && Nodes[parent] is FireChannelNode { IsIsolator: false };
            if (device.IsIsolator)
                continue;
            runs[i] = continues ? runs[parent] + 1 : 1;
            starts[i] = continues ? starts[parent] : i;
            if (longest is null || runs[i] > longest.Value.Item2)
                longest = (starts[i], runs[i]);
        }
        return longest;
    }

    /// <summary>
    /// The comms bus check: the distance in metres to the farthest comms device, that node, the
    /// number of comms devices drawing current (window), and the reach in metres at which the
    /// bus drop reaches the first limit in CommsDropLimits. Null when the channel has no comms
    /// device or no comms settings.
    /// </summary>
    public (double Distance, int Cell, int Window, double Cap)? CommsVoltageDrop()
    {
        if (CommsUnitLoadAmps is not > 0 || OhmsPerKft <= 0)
            return null;
        var comms = Enumerable.Range(0, Nodes.Count).Where(i => Nodes[i] is FireChannelNode { IsIsolator: true }).ToList();
        var dropLimit = ParseNumbers(CommsDropLimits).FirstOrDefault();
        if (comms.Count == 0 || dropLimit <= 0)
            return null;

        var distances = DistancesFeet();
        var cell = comms.OrderByDescending(i => distances[i]).First();
        var window = comms.Count;
        var amps = (CommsActiveAmps ?? 0.0) + window * CommsUnitLoadAmps.Value;
        var loopOhmsPerMeter = 2 * OhmsPerKft / 1000.0 / MetersPerFoot;
        var cap = Math.Max(0.0, (dropLimit / amps - (CommsSourceOhms ?? 0.0)) / loopOhmsPerMeter);
        return (distances[cell] * MetersPerFoot, cell, window, cap);
    }

    /// <summary>Role caps such as "ConnData:1; Audio:2".</summary>
    public static IEnumerable<(string Role, int Cap)> ParseCaps(string? caps)
    {
        if (string.IsNullOrWhiteSpace(caps))
            yield break;
        foreach (var entry in caps.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = entry.Split(':');
            if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out var cap))
                yield return (pair[0].Trim(), cap);
        }
    }

    /// <summary>
    /// End users per role: every section whose origin device sits on this channel counts once
    /// under its origin role.
    /// </summary>
    public static Dictionary<string, int> CountRolesAcrossSections(ChannelTopology channel, IReadOnlyDictionary<Guid, ChannelTopology> channels)
    {
        var keys = channel.Nodes.Select(n => n.EntityKey).ToHashSet();
        return channels.Values
            .Where(c => c.CircuitId != channel.CircuitId && !string.IsNullOrEmpty(c.OriginRole) && keys.Contains(c.OriginEntityKey))
            .GroupBy(c => c.OriginRole!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Repeaters on this channel plus those on each channel upstream of it, followed through the
    /// channel that holds each origin device.
    /// </summary>
    public static int RepeatersInSeries(ChannelTopology channel, IReadOnlyDictionary<string, ChannelTopology> channelByEntityKey)
    {
        var count = 0;
        var visited = new HashSet<Guid>();
        for (var current = channel; current != null && visited.Add(current.CircuitId);
             current = channelByEntityKey.GetValueOrDefault(current.OriginEntityKey))
        {
            count += current.Nodes.Count(n => n.Kind == NodeKind.Repeater);
        }
        return count;
    }

    private static IEnumerable<double> ParseNumbers(string? text) =>
        (text ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0.0)
            .Where(v => v > 0);
}

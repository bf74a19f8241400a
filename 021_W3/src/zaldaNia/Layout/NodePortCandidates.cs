using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
  /// <summary>
  /// A collection for node port candidates for a single node.
  /// </summary>
  public sealed class NodePortCandidates
  {
    [NotNull] internal readonly List<LayoutPortCandidate> HTB = new List<LayoutPortCandidate>();

    public NodePortCandidates()
    {
    }

    /// <summary>
    /// Keeps the passed list itself as HTB, so later additions through this instance also appear in
    /// that list.
    /// </summary>
    internal NodePortCandidates(List<LayoutPortCandidate> portCandidates)
    {
      this.HTB = portCandidates;
    }

  /// <summary>
  /// Gets the added candidates.
  /// </summary>
  [NotNull]
  public IEnumerable<LayoutPortCandidate> Candidates
    {
      get { return HTB; }
    }

  /// <summary>
  /// Adds a candidate to the collection at which the specified edge is permitted to attach.
  /// </summary>
  /// <param name="side">Determines the side/s at which this port can be used.</param>
  /// <param name="cost">This value can be used to prefer some ports. For example if Node A has candidates with costs 1.0 and 2.0 when connecting to Node B, the first will be chosen.</param>
  /// <param name="capacity">The capacity indicates the limited duplication of this port. For example 10 would allow 10 edges to connect to this port.</param>
  /// <param name="matchingId">This can be used to match specific target ports. For example, a candidate with matchingId
  /// "B" can be connected to one with the same matchingId.</param>
  /// <returns>this instance.</returns>
  [NotNull]
  public NodePortCandidates AddFreeCandidate(PortSides side, double cost = 0, int capacity = 1, [CanBeNull]object matchingId = null)
  {
    // Zero or negative capacity is rejected before anything is added, so a failed call leaves the
    // list unchanged.
    if (capacity <= 0) throw new ArgumentException("Capacity must be > 0: " + capacity);

    HTB.Add(LayoutPortCandidate.CreateFree(side, cost, capacity, matchingId));
    return this;
  }

  /// <summary>
  /// Adds a candidate to the collection at the specified offset of the node.
  /// </summary>
  /// <param name="side">Determines the side/s at which this port can be used.</param>
  /// <param name="offset">The offset relative to the node's bounds.</param>
  /// <param name="cost">This value can be used to prefer some ports. For example if Node A has candidates with costs 1.0 and 2.0 when connecting to Node B, the first will be chosen.</param>
  /// <param name="capacity">The capacity indicates the limited duplication of this port. For example 10 would allow 10 edges to connect to this port.</param>
  /// <param name="matchingId">This can be used to match specific target ports. For example, a candidate with matchingId
  /// "B" can be connected to one with the same matchingId.</param>
  /// <returns>this instance.</returns>
  [NotNull]
  public NodePortCandidates AddFixedCandidate(PortSides side, PointD offset, double cost = 0, int capacity = 1, [CanBeNull]object matchingId = null)
  {
    // Same capacity rule as free candidates: at least one edge must be able to use the port.
    if (capacity <= 0) throw new ArgumentException("Capacity must be > 0: " + capacity);

    HTB.Add(LayoutPortCandidate.CreateFixed(side, offset, cost, capacity, matchingId));
    return this;
  }

  /// <summary>
  /// Appends without checking capacity, unlike the public add methods.
  /// </summary>
  internal void hTI([NotNull]LayoutPortCandidate p)
  {
    HTB.Add(p);
  }

    [CanBeNull]
    internal static NodePortCandidates DTZ([NotNull]Node n)
    {
      // Returns null when the graph context has no data registered for this key.
      return n.Graph.Context.GetItemData(NodePortCandidatesDataKey)?[n];
    }

    internal int LTs()
    {
      return HTB.Count;
    }

    /// <summary>
    /// The data key under which the node port candidates are registered in the <see cref="zaldaNia.Layout.Graph.LayoutGraph.Context"/>.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<NodePortCandidates> NodePortCandidatesDataKey = W3.bXdP.qXgm;
  }
}

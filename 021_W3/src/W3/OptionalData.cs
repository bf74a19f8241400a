/*
 * Collects optional order and separation constraints for a layout and turns them into the forms
 * the layout reads. Each store is created only on its first Add call, so a store left null means
 * that kind of constraint was never set. GetOrderMapper maps every registered node to its key, and
 * flips ratios when the layout orientation is horizontal. GetSeparations copies the stored node
 * pairs and distances into a new list. ConstraintNode only carries a reference to the constraint
 * collection it belongs to.
 */
using System.Collections.Generic;
using static W3.RgLJ;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace W3
{
  /// <summary>
  /// Refers to the constraint set that a node's constraints belong to.
  /// </summary>
  internal sealed class ConstraintNode
  {
    /// <summary>
    /// Set once in the constructor and returned unchanged by Constraints.
    /// </summary>
    [NotNull]
    private readonly ConstraintCollection<ConstraintNode> constraints;

    public ConstraintNode([NotNull] ConstraintCollection<ConstraintNode> constraints)
    {
      this.constraints = constraints;
    }

    /// <summary>
    /// Exposes the constraint set that contains this node.
    /// </summary>
    [NotNull]
    internal ConstraintCollection<ConstraintNode> Constraints
    {
      get
      {
        return constraints;
      }
    }
  }

  /// <summary>
  /// Optional data structures supplementing the main data structures.
  /// Data structures defined here are used only in setups where the corresponding
  /// constraints are explicitly set.
  /// </summary>
  internal class OptionalData : hX1n
  {
    /// <summary>
    /// Both stores stay null until the first AddOrder or AddSeparation call; IsEmpty and the
    /// getters treat null as empty.
    /// </summary>
    private OrderData orderData;
    private SeparationData separationData;

    /// <summary>
    /// Reports empty only if the base data is empty and each store is either absent or holds no
    /// entries.
    /// </summary>
    public override bool IsEmpty()
    {
      return base.IsEmpty()
          && (orderData == null || orderData.IsEmpty())
          && (separationData == null || separationData.IsEmpty());
    }

    /// <summary>
    /// Sets a partial order on the set of given nodes.
    /// </summary>
    /// <param name="orderedDomain">The set of ordered nodes.</param>
    /// <param name="similarityClass">The key under which the nodes are registered.</param>
    internal void AddOrder(
        [NotNull] IEnumerable<Node> orderedDomain, [NotNull] Containment similarityClass)
    {
      if (orderData == null)
      {
        orderData = new OrderData(this);
      }
      orderData.Add(orderedDomain, similarityClass);
    }

    /// <summary>
    /// Creates a separation constraint between the given nodes.
    /// </summary>
    internal void AddSeparation([NotNull] Node firstSet, [NotNull] Node secondSet, double minimumDistance)
    {
      if (separationData == null)
      {
        separationData = new SeparationData();
      }
      separationData.Add(firstSet, secondSet, minimumDistance);
    }

    /// <summary>
    /// Returns null when no order was ever added, so callers must tell this apart from an empty
    /// mapper.
    /// </summary>
    [CanBeNull]
    internal IMapper<Node, Containment> GetOrderMapper()
    {
      if (orderData == null)
      {
        return null;
      }
      return orderData.CreateMapper();
    }

    [NotNull]
    internal ArrayList<MinDistanceNodePair> GetSeparations([NotNull] LayoutGraph graph)
    {
      // With no separations set, a fresh empty list is returned instead of null.
      if (separationData == null)
      {
        return new ArrayList<MinDistanceNodePair>();
      }
      return separationData.CreateSeparations();
    }

    private sealed class OrderData
    {
      [NotNull]
      private readonly Dictionary<Containment, IEnumerable<Node>> nodesByKey;

      [NotNull]
      private readonly ArrayList<Containment> keys;

      [NotNull]
      private readonly OptionalData owner;

      internal bool IsEmpty()
      {
        return keys.IsEmpty();
      }

      internal OrderData([NotNull] OptionalData owner)
      {
        this.owner = owner;
        keys = new ArrayList<Containment>();
        nodesByKey =
            new Dictionary<Containment, IEnumerable<Node>>
            ();
      }

      /// <summary>
      /// A repeated key replaces its node set but is appended to keys again, so CreateMapper visits
      /// it twice with the same nodes.
      /// </summary>
      internal void Add(IEnumerable<Node> nodes, Containment key)
      {
        nodesByKey[key] = nodes;
        keys.Append(key);
      }

      [NotNull]
      internal IMapper<Node, Containment> CreateMapper()
      {
        // Calls bX1K before the mapping is built and UX14 after it, keeping the two calls paired
        // around the loop.
        owner.bX1K();
        var mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Containment>();
        for (var i = 0; i < keys.Size(); i++)
        {
          var key = keys.Get(i);
          var nodes = nodesByKey[key];

          var value = key;
          // For LeftToRight and RightToLeft orientations the ratio is stored transposed, because
          // the axes are swapped in those orientations.
          var orientation = owner.yXlX.Orientation;
          if (orientation == LayoutOrientation.LeftToRight || orientation == LayoutOrientation.RightToLeft)
          {
            value = Transpose(key);
          }

          // A node listed under more than one key keeps the value of the key that comes last in
          // keys.
          foreach (var node in nodes)
          {
            mapper[node] = value;
          }
        }
        owner.UX14();
        return mapper;
      }

      /// <summary>
      /// Keys that are not ratio containments pass through unchanged; for the two handled modes the
      /// ratio is inverted, so 2.0 becomes 0.5.
      /// </summary>
      private Containment Transpose(Containment key)
      {
        if (!(key is Containment.RatioContainment))
        {
          return key;
        }
        var kind = key.GetMode();
        switch (kind)
        {
          case ContainmentMode.Kg8F:
            var first = (Containment.UnconstrainedContainment) key;
            // Keeps the fix-output-ratio flag and replaces only the ratio.
            return Containment.CreateUnconstrained(first.IsFixOutputRatio(), 1.0d / first.GetRatio());
          case ContainmentMode.Wg8f:
            var second = (Containment.CircularContainment) key;
            return Containment.CreateCircular(1.0d / second.GetRatio());
          default:
            return key;
        }
      }
    }

    /// <summary>
    /// Keeps separations in the order they were added.
    /// </summary>
    private sealed class SeparationData
    {
      [NotNull]
      internal readonly List<SeparationEntry> entries;

      internal bool IsEmpty()
      {
        return CollectionOps.IsNullOrEmpty(entries);
      }

      internal void Add(Node first, Node second, double distance)
      {
        entries.Add(new SeparationEntry(first, second, distance));
      }

      [NotNull]
      internal ArrayList<MinDistanceNodePair> CreateSeparations()
      {
        var result = new ArrayList<MinDistanceNodePair>();
        // Each entry yields one MinDistanceNodePair, so the result has exactly as many items as
        // entries.
        for (var i = 0; i < entries.Count; i++)
        {
          var entry = entries[i];
          result.Append(new MinDistanceNodePair(entry.First, entry.Second, entry.Distance));
        }
        return result;
      }

      public SeparationData()
      {
        entries = new List<SeparationEntry>();
      }
    }

    private sealed class SeparationEntry
    {
      [NotNull]
      internal readonly Node First;
      [NotNull]
      internal readonly Node Second;
      internal readonly double Distance;

      internal SeparationEntry([NotNull] Node first, [NotNull] Node second, double distance)
      {
        First = first;
        Second = second;
        Distance = distance;
      }
    }
  }
}

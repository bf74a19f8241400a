/*
 * Bundles the routing settings the hierarchical layout applies to an edge: the routing style,
 * segment-length minimums, minimum slope and distance, the recursive edge policy, and two routing
 * flags. Each numeric setter rejects negative values with ArgumentException and the routing style
 * setter rejects null, so a descriptor never holds a negative minimum or a null style. CreateCopy
 * builds a new descriptor by assigning through those same setters.
 */
using System;
using zaldaNia.Annotations;

namespace zaldaNia.Layout.Hierarchical
{
  public sealed class HierarchicalLayoutEdgeDescriptor
  {
    private RoutingStyleDescriptor routingStyleDescriptor;
    private RecursiveEdgePolicy recursiveEdgePolicy;
    /// <summary>
    /// Defaults are: first segment 10, last segment 15, overall length 20, octilinear segment 20,
    /// slope 0.2 and distance 10.
    /// </summary>
    private double minimumFirstSegmentLength = 10.0;
    private double minimumLastSegmentLength = 15.0;
    private double minDist = 20.0;
    private double minLengthOctilinear = 20.0;
    private double minSlope = 0.2;
    private double minDistance = 10.0;
    private bool directGroupContentEdgeRouting;
    private bool backLoopRouting;

    public HierarchicalLayoutEdgeDescriptor()
    {
      // Starts with orthogonal routing, so RoutingStyleDescriptor is non-null from construction
      // and matches its NotNull contract.
      routingStyleDescriptor = new RoutingStyleDescriptor(RoutingStyle.Orthogonal, false);
    }

    public double MinimumFirstSegmentLength
    {
      get => minimumFirstSegmentLength;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum first segment length must be non-negative: " + value);
        minimumFirstSegmentLength = value;
      }
    }

    public double MinimumLastSegmentLength
    {
      get => minimumLastSegmentLength;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum last segment length must be non-negative: " + value);
        minimumLastSegmentLength = value;
      }
    }

    /// <summary>
    /// Backed by minDist. Zero is accepted; only values below zero throw.
    /// </summary>
    public double MinimumLength
    {
      get => minDist;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum length must be non-negative: " + value);
        minDist = value;
      }
    }

    public double MinimumDistance
    {
      get => minDistance;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum distance must be non-negative: " + value);
        minDistance = value;
      }
    }

    public double MinimumSlope
    {
      get => minSlope;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Negative minimum slope: " + value);
        minSlope = value;
      }
    }

    [NotNull]
    public RoutingStyleDescriptor RoutingStyleDescriptor
    {
      get => routingStyleDescriptor;
      set
      {
        if (value == null)
          throw new ArgumentException("Routing style must not be null");
        routingStyleDescriptor = value;
      }
    }

    public double MinimumOctilinearSegmentLength
    {
      get => minLengthOctilinear;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum length must be non-negative: " + value);
        minLengthOctilinear = value;
      }
    }

    /// <summary>
    /// The routing style descriptor object is assigned by reference, not duplicated, so later
    /// changes to that object show up in both descriptors. Because the values pass through the
    /// validating setters, a copy never fails on a source that was itself built through them.
    /// </summary>
    [NotNull]
    public HierarchicalLayoutEdgeDescriptor CreateCopy()
    {
      return new HierarchicalLayoutEdgeDescriptor {
        RoutingStyleDescriptor = RoutingStyleDescriptor,
        MinimumDistance = MinimumDistance,
        MinimumLength = MinimumLength,
        MinimumSlope = MinimumSlope,
        MinimumOctilinearSegmentLength = MinimumOctilinearSegmentLength,
        MinimumFirstSegmentLength = MinimumFirstSegmentLength,
        MinimumLastSegmentLength = MinimumLastSegmentLength,
        RecursiveEdgePolicy = RecursiveEdgePolicy
      };
    }

    public RecursiveEdgePolicy RecursiveEdgePolicy
    {
      get => recursiveEdgePolicy;
      set => recursiveEdgePolicy = value;
    }

    public bool DirectGroupContentEdgeRouting
    {
      get => directGroupContentEdgeRouting;
      set => directGroupContentEdgeRouting = value;
    }

    public bool BackLoopRouting
    {
      get => backLoopRouting;
      set => backLoopRouting = value;
    }
  }
}

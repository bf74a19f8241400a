/*
 * Holds the settings for one bus: optional user-defined backbone points, router-computed points, a
 * minimum backbone segment length, and two flags for multiple backbone segments and automatic edge
 * grouping. Both flags default to true. Code outside the assembly can read the computed points but
 * cannot set them.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router
{
  public sealed class BusDescriptor
  {
    private PointD[] busPoints;
    private PointD[] computedBusPoints;

    /**
     * User defined points on the backbone segment.
     */
    [CanBeNull]
    public PointD[] BusPoints
    {
      get { return busPoints; }
      set { this.busPoints = value; }
    }

    /**
     * The points computed by the bus router. 
     */
    [CanBeNull]
    public PointD[] ComputedBusPoints
    {
      get { return computedBusPoints; }
      private set { this.computedBusPoints = value; }
    }

    /// <summary>
    /// Internal writer for ComputedBusPoints; it stores the array reference as given, and null is
    /// allowed.
    /// </summary>
    internal void SetComputedBusPoints(PointD[] points)
    {
      ComputedBusPoints = points;
    }

    private double minimumBackboneSegmentLength = 100;
    public double MinimumBackboneSegmentLength
    {
      get { return minimumBackboneSegmentLength; }
      set
      {
        // Values below 1 are rejected. For example, 0.5 throws, while 1 and the default 100 are
        // accepted.
        if (value < 1)
        {
          throw new ArgumentException("Invalid minimum backbone segment length: " + value);
        }
        minimumBackboneSegmentLength = value;
      }
    }

    private bool multipleBackboneSegments = true;
    public bool MultipleBackboneSegments
    {
      get { return multipleBackboneSegments; }
      set { multipleBackboneSegments = value; }
    }

    private bool automaticEdgeGrouping = true;
    public bool AutomaticEdgeGrouping
    {
      get { return automaticEdgeGrouping; }
      set { automaticEdgeGrouping = value; }
    }
  }
}

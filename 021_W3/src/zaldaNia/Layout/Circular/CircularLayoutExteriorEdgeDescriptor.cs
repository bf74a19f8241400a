using System;

namespace zaldaNia.Layout.Circular
{
  /// <summary>
  /// A descriptor for an exterior edge's routing style in circular layouts.
  /// </summary>
  public sealed class CircularLayoutExteriorEdgeDescriptor
  {
    private bool _createControlPoints;
    /// <summary>
    /// Defaults: 10 for edge distance, 20 for circle distance, an angle of 10, a curve length of 20
    /// and a smoothness of 0.7; each lies inside the range its setter accepts.
    /// </summary>
    private double _edgeDistance = 10;
    private double _circleDistance = 20;
    private double _preferredAngle = 10;
    private double _preferredCurveLength = 20;
    private double _smoothness = 0.7;

    /// <summary>
    /// Sets the minimum distance of the edge's first and last control point
    /// to the node that is routed by a <em>exterior edge</em>.
    /// </summary>
    public double EdgeDistance
    {
      get
      {
        return _edgeDistance;
      }

      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Negative exterior edge distance: " + value);
        }
        _edgeDistance = value;
      }
    }

    /// <summary>
    /// Sets the preferred angle between an <em>exterior edge</em> and the node's tangent
    /// at the node's position.
    /// </summary>
    public double PreferredAngle
    {
      get
      {
        return _preferredAngle;
      }

      set
      {
        // Values outside 0 to 45, such as 50 or -1, are rejected and the stored angle stays
        // unchanged.
        if (value < 0 || value > 45) {
          throw new ArgumentException("Preferred angle must be in the interval [0,45]");
        }
        _preferredAngle = value;
      }
    }

    /// <summary>
    /// Sets the preferred length of an exterior edge.
    /// </summary>
    public double PreferredCurveLength
    {
      get
      {
        return _preferredCurveLength;
      }

      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Negative preferred curve length: " + value);
        }
        _preferredCurveLength = value;
      }
    }

    /// <summary>
    /// Sets the minimum distance of the edge's second control point to the circle.
    /// </summary>
    public double CircleDistance
    {
      get
      {
        return _circleDistance;
      }

      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Circle distance must not be negative: " + value);
        }
        _circleDistance = value;
      }
    }

    /// <summary>
    /// Specifies the extent of smoothness. The higher the smoother the edge's
    /// curve.
    /// </summary>
    public double Smoothness
    {
      get
      {
        return _smoothness;
      }

      set
      {
        // Both ends are allowed, so 0 and 1 are valid and 1.0001 throws.
        if (value < 0 || value > 1)
        {
          throw new ArgumentException("The smoothness must be between 0 and 1, both inclusive");
        }

        _smoothness = value;
      }
    }

    /// <summary>
    /// Specifies whether control points should be created for exterior edges.
    /// </summary>
    public bool CreateControlPoints
    {
      get
      {
        return _createControlPoints;
      }

      set
      {
        _createControlPoints = value;
      }
    }
  }
}

using zaldaNia.Utils;

namespace zaldaNia.Layout.Circular
{
  /// <summary>
  /// A descriptor for an edge's routing style in circular layouts.
  /// </summary>
  public sealed class CircularLayoutEdgeDescriptor
  {
    /// <summary>
    /// Every routing field starts at its enum's zero value and control point creation starts off
    /// until set.
    /// </summary>
    private RoutingStyle _inCircleRoutingStyle;
    private OnCircleRoutingStyle _onCircleRoutingStyle;
    private RoutingStyle _betweenBubblesRoutingStyle;
    private bool _createControlPoints;

    /// <summary>
    /// Specifies the edge routing style for edges routed inside a circle.
    /// </summary>
    public RoutingStyle InCircleRoutingStyle
    {
      get
      {
        return _inCircleRoutingStyle;
      }

      set
      {
        _inCircleRoutingStyle = value;
      }
    }

    /// <summary>
    /// Specifies the edge routing style for edges connecting nodes that are
    /// associated with the same circle.
    /// </summary>
    public OnCircleRoutingStyle OnCircleRoutingStyle
    {
      get
      {
        return _onCircleRoutingStyle;
      }

      set
      {
        _onCircleRoutingStyle = value;
      }
    }

    /// <summary>
    /// Specifies the routing style between two circles.
    /// </summary>
    public RoutingStyle BetweenCirclesRoutingStyle
    {
      get
      {
        return _betweenBubblesRoutingStyle;
      }

      set
      {
        _betweenBubblesRoutingStyle = value;
      }
    }

    /// <summary>
    /// Specifies whether control points should be created for the edges.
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

// Missing from the first commit; written from its callers (EdgeCrossingCostExtension, CellEntrance,
// EdgeCellInfo).
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  /// <summary>
  /// Tells whether a new lane crosses a lane that is already registered in the same partition
  /// cell. Both lanes are chords of the cell between the borders they enter and leave by: two
  /// chords cross exactly when their ends alternate around the cell border.
  /// </summary>
  internal partial class LaneCrossingChecker
  {
    private const double Epsilon = 1e-06;

    private readonly EdgeCellInfo registered;

    internal LaneCrossingChecker(EdgeCellInfo registered)
    {
      this.registered = registered;
    }

    /// <summary>
    /// The crossing of the new lane, entering through enterRange and leaving through exitRange of
    /// its own enter and exit intervals, with the registered lane. Ends that share a border point
    /// leave the order open, so they count as no crossing.
    /// </summary>
    /// <param name="lane">the new lane</param>
    /// <param name="previous">the crossing already found between the two edges, or null</param>
    /// <param name="enterRange">the part of the lane's enter interval that is used</param>
    /// <param name="exitRange">the part of the lane's exit interval that is used</param>
    internal CrossingTestResult aWet(EdgeCellInfo lane, RequestCrossing previous, zaldaNia.Layout.Router.Interval enterRange, zaldaNia.Layout.Router.Interval exitRange)
    {
      RectD bounds = registered.Cell.Bounds;
      if (lane.EnterInterval == null || lane.ExitInterval == null || registered.EnterInterval == null || registered.ExitInterval == null)
      {
        return new CrossingTestResult(0, null);
      }
      double a1 = GetBorderPosition(bounds, registered.EnterInterval, registered.EnterInterval.Range);
      double a2 = GetBorderPosition(bounds, registered.ExitInterval, registered.ExitInterval.Range);
      double b1 = GetBorderPosition(bounds, lane.EnterInterval, enterRange ?? lane.EnterInterval.Range);
      double b2 = GetBorderPosition(bounds, lane.ExitInterval, exitRange ?? lane.ExitInterval.Range);
      if (a1 > a2)
      {
        (a1, a2) = (a2, a1);
      }
      if (IsEnd(b1, a1, a2) || IsEnd(b2, a1, a2))
      {
        return new CrossingTestResult(0, null);
      }
      bool firstInside = a1 < b1 && b1 < a2;
      bool secondInside = a1 < b2 && b2 < a2;
      if (firstInside == secondInside)
      {
        return new CrossingTestResult(0, null);
      }
      // A crossing of the same two edges found before is handed on, so it is kept only once.
      RequestCrossing crossing = previous ?? new RequestCrossing(lane.Item, registered.Item);
      return new CrossingTestResult(1, crossing);
    }

    private static bool IsEnd(double position, double a1, double a2)
    {
      return System.Math.Abs(position - a1) < Epsilon || System.Math.Abs(position - a2) < Epsilon;
    }

    /// <summary>
    /// The position of the range's center on the cell border, measured clockwise from the top left
    /// corner: top side, right side, bottom side, left side.
    /// </summary>
    private static double GetBorderPosition(RectD bounds, OrthogonalInterval interval, zaldaNia.Layout.Router.Interval range)
    {
      double center = (range.Minimum + range.Maximum) * 0.5;
      double location = interval.Location;
      double width = bounds.Width;
      double height = bounds.Height;
      if (interval.Vertical)
      {
        // A vertical interval lies on the left or right side; y runs along it.
        if (System.Math.Abs(location - (bounds.X + width)) < System.Math.Abs(location - bounds.X))
        {
          return width + (center - bounds.Y);
        }
        return 2 * width + height + (bounds.Y + height - center);
      }
      // A horizontal interval lies on the top or bottom side; x runs along it.
      if (System.Math.Abs(location - (bounds.Y + height)) < System.Math.Abs(location - bounds.Y))
      {
        return width + height + (bounds.X + width - center);
      }
      return center - bounds.X;
    }

    /// <summary>A crossing of the edge of a path search request with another item.</summary>
    internal partial class RequestCrossing
    {
      private readonly object request;
      private readonly object crossedItem;

      internal RequestCrossing(object request, object crossedItem)
      {
        this.request = request;
        this.crossedItem = crossedItem;
      }

      /// <summary>The request (or edge) whose path makes the crossing.</summary>
      internal object H5G6() => request;

      /// <summary>The item that is crossed.</summary>
      internal object u5GZ() => crossedItem;
    }

    /// <summary>The result of a crossing test: the number of crossings and the crossing found.</summary>
    internal sealed class CrossingTestResult
    {
      private readonly int count;
      private readonly RequestCrossing crossing;

      internal CrossingTestResult(int count, RequestCrossing crossing)
      {
        this.count = count;
        this.crossing = crossing;
      }

      /// <summary>The number of crossings.</summary>
      internal int v5Qy() => count;

      /// <summary>Whether a crossing was found.</summary>
      internal bool m5QX() => crossing != null;

      /// <summary>The crossing found, or null.</summary>
      internal RequestCrossing m5Qm() => crossing;
    }
  }
}

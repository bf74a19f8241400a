using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// Provides an implementation for partition cells that are used by the <see cref="IRouterPartition"/>s.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The bounds of a cell are immutable and describe an (axis-aligned) rectangle.
  /// It supports a layer for context data that is stored per key.
  /// </para>
  /// <para>
  /// In addition to the internal context data the cell provides getter methods for the list of nodes
  /// whose bounding boxes intersect the bounds of this cell.
  /// An empty list can mean either that the nodes haven't been assigned yet or that there are none.
  /// </para>
  /// </remarks>
  public sealed class PartitionCell
  {
    /// <summary>
    /// Static and shared by all cells, so ids count across partitions until ResetIdCounter is
    /// called; it is not thread-safe.
    /// </summary>
    private static int idCounter;
    private readonly RectD bounds;

    private readonly Myk<object, object> contextData = new Myk<object, object>();

    internal double[] TargetDistances;
    internal object WorkerData;
    private CellOccupancy attachedData;
    private Myk<object, object> secondaryData;
    internal ObstaclePartition.CellData partitionEntry;

    [NotNull]
    internal static readonly ValueDataKey<IList<Node>> IntersectingNodesKey = bXdP.dX7V;

    [NotNull]
    internal static readonly ValueDataKey<IList<Node>> NodesInNodeToEdgeDistanceKey = bXdP.vX7h;

    [NotNull]
    internal static readonly ValueDataKey<IList<NodeLabel>> NodeLabelsKey = bXdP.XX7k;

    [NotNull]
    internal static readonly ValueDataKey<IList<double>> PrimaryValuesKey = bXdP.JX7q;

    [NotNull]
    internal static readonly ValueDataKey<IList<object>> ObjectsKey = bXdP.yX7c;

    [NotNull]
    internal static readonly ValueDataKey<IList<double>> SecondaryValuesKey = bXdP.VX79;

    [NotNull]
    internal static readonly ValueDataKey<GridCellPartitioner.CellData> LayoutGridInfoKey = bXdP.pX7p;

    private readonly IRouterPartition partition;
    private readonly int id;

    /// <summary>
    /// Creates a new partition cell.
    /// </summary>
    /// <param name="bounds">The bounds of this cell.</param>
    /// <param name="partition">The partition this cell belongs to.</param>
    public PartitionCell(RectD bounds, IRouterPartition partition)
    {
      this.bounds = bounds;
      // The id is taken before the counter increments, so the first cell after a reset has id 0.
      id = idCounter++;
      this.partition = partition;
    }

    /// <summary>
    /// Creates a new partition cell with specified bounds.
    /// </summary>
    /// <param name="x">The left x-coordinate of the cell.</param>
    /// <param name="y">The top y-coordinate of the cell.</param>
    /// <param name="width">The width of the cell.</param>
    /// <param name="height">The height of the cell.</param>
    /// <param name="partition">The partition this cell belongs to.</param>
    internal PartitionCell(double x, double y, double width, double height, IRouterPartition partition)
      : this(new RectD(x, y, width, height), partition)
    {
    }

    /// <summary>
    /// Sets (overrides) the context data for the given key.
    /// </summary>
    /// <typeparam name="T">the data type</typeparam>
    /// <param name="key">the key to register the context data for.</param>
    /// <param name="dataValue">the context data value</param>
    internal void SetContextData<T>(ValueDataKey<T> key, T dataValue)
    {
      contextData[key] = dataValue;
    }

    /// <summary>
    /// Returns the context data for the given key.
    /// </summary>
    /// <typeparam name="T">the registered data type</typeparam>
    /// <param name="key">the key to query the context data for.</param>
    /// <returns>
    /// the context data for the given key
    /// </returns>
    internal T GetContextData<T>(ValueDataKey<T> key)
    {
      // The cast needs the key to have been stored with the same T; the key's type parameter is
      // what keeps the two consistent.
      return (T) contextData[key];
    }

    /// <summary>
    /// Removes the context data for the given key.
    /// </summary>
    /// <typeparam name="T">the data type of the removed context data</typeparam>
    /// <param name="key">the key of the context data.</param>
    internal void RemoveContextData<T>(ValueDataKey<T> key)
    {
      contextData.Remove(key);
    }

    /// <summary>
    /// Resets the context data for all keys.
    /// </summary>
    internal void ClearContextData()
    {
      contextData.Clear();
    }

    internal CellOccupancy GetAttachedData()
    {
      return attachedData;
    }

    internal void SetAttachedData(CellOccupancy data)
    {
      attachedData = data;
    }

    internal Myk<object, object> GetSecondaryData()
    {
      return secondaryData;
    }

    internal void SetSecondaryData(Myk<object, object> data)
    {
      secondaryData = data;
    }

    internal double GetValue(int index)
    {
      // Cells with no value array read as 0 at any index; with an array, an index out of range
      // throws.
      if (TargetDistances == null)
      {
        return 0;
      }
      return TargetDistances[index];
    }

    /// <summary>
    /// Gets the <see cref="IRouterPartition"/> this cell is associated with.
    /// </summary>
    public IRouterPartition Partition
    {
      get { return partition; }
    }

    /// <summary>
    /// Gets the unique identifier for this cell.
    /// </summary>
    public int Id
    {
      get { return id; }
    }

    /// <summary>
    /// Sets the id counter to zero.
    /// </summary>
    internal static void ResetIdCounter()
    {
      idCounter = 0;
    }

    /// <summary>
    /// Gets the bounds of this cell.
    /// </summary>
    public RectD Bounds
    {
      get { return bounds; }
    }

    /// <summary>
    /// Gets the minimum x-coordinate.
    /// </summary>
    public double MinX
    {
      get { return bounds.X; }
    }

    /// <summary>
    /// Gets the minimum y-coordinate.
    /// </summary>
    public double MinY
    {
      get { return bounds.Y; }
    }

    /// <summary>
    /// Gets the maximum x-coordinate.
    /// </summary>
    public double MaxX
    {
      // Derived from the bounds; for example a cell at x 10 with width 5 has MaxX 15.
      get { return bounds.X + bounds.Width; }
    }

    /// <summary>
    /// Gets the maximum y-coordinate.
    /// </summary>
    public double MaxY
    {
      get { return bounds.Y + bounds.Height; }
    }

    /// <summary>
    /// Gets the width.
    /// </summary>
    public double Width
    {
      get { return bounds.Width; }
    }

    /// <summary>
    /// Gets the height.
    /// </summary>
    public double Height
    {
      get { return bounds.Height; }
    }

    /// <summary>
    /// Returns the interval of this cell at the specified side.
    /// </summary>
    /// <param name="side">the side of this cell to retrieve the interval for</param>
    /// <returns>the interval of this cell at the specified side</returns>
    internal OrthogonalInterval GetSideInterval(CellSide side)
    {
      switch (side)
      {
        case CellSide.Top:
          // Horizontal sides span the x-range at a fixed y, with the last argument false; vertical
          // sides below span the y-range at a fixed x, with true.
          return new OrthogonalInterval(MinX, MaxX, MinY, false);
        case CellSide.Bottom:
          return new OrthogonalInterval(MinX, MaxX, MaxY, false);
        case CellSide.Left:
          return new OrthogonalInterval(MinY, MaxY, MinX, true);
        case CellSide.Right:
          return new OrthogonalInterval(MinY, MaxY, MaxX, true);
        default:
          // CellSide.None has no interval, so callers must handle null.
          return null;
      }
    }

    #region Private methods

    /// <summary>
    /// Creates an empty cell whose bounds contain the bounds of all given cells.
    /// </summary>
    /// <param name="cells">The cells whose bounds should be contained by the newly created empty cell.</param>
    internal static PartitionCell CreateEnclosingCell(ArrayList<PartitionCell> cells)
    {
      // The minimum starts at double.MaxValue and the maximum at double.MinValue, so the first
      // cell sets both values.
      double num = double.MaxValue;
      double num2 = double.MaxValue;

      double num3 = double.MinValue;
      double num4 = double.MinValue;

      // With no cells the extremes stay at their start values and the width becomes
      // double.MinValue - double.MaxValue, which is negative infinity.
      for (int i = 0; i < cells.Size(); i++)
      {
        PartitionCell cell = cells.Get(i);
        num = Math.Min(num, cell.MinX);
        num3 = Math.Max(num3, cell.MaxX);
        num2 = Math.Min(num2, cell.MinY);
        num4 = Math.Max(num4, cell.MaxY);
      }
      // The enclosing cell belongs to no partition and still takes an id from the shared counter.
      return new PartitionCell(num, num2, num3 - num, num4 - num2, null);
    }


    #endregion

    #region Routing initialization-dependent properties

    /// <summary>
    /// Gets the nodes that intersect this cell.
    /// </summary>
    /// <returns>The nodes that intersect this cell or an empty list if none have been assigned.</returns>
    public IList<Node> GetIntersectingNodes()
    {
      // A missing entry yields the empty list, so having no assignment and having no nodes look
      // the same.
      return this.GetContextData(IntersectingNodesKey) ?? YList<Node>.EmptyList;
    }

    /// <summary>
    /// Gets the nodes that are in node to edge distance.
    /// </summary>
    /// <returns>The nodes that are in node to edge distance of this cell or an empty list if none have been assigned.</returns>
    public IList<Node> GetNodesInNodeToEdgeDistance()
    {
      return this.GetContextData(NodesInNodeToEdgeDistanceKey) ?? YList<Node>.EmptyList;
    }

    /// <summary>
    /// Gets the layout grid cell descriptor for this cell.
    /// </summary>
    public LayoutGrid.CellDescriptor GetLayoutGridCellDescriptor()
    {
      var layoutGridInfo = this.GetContextData(LayoutGridInfoKey);
      // Returns null when no grid info was stored for this cell.
      return layoutGridInfo == null ? null : layoutGridInfo.Descriptor;
    }

    internal static CellSide ToSide(Direction direction)
    {
      switch (direction)
      {
        case Direction.Up:
          return CellSide.Top;
        case Direction.Down:
          return CellSide.Bottom;
        case Direction.Left:
          return CellSide.Left;
        case Direction.Right:
          return CellSide.Right;
      }
      return CellSide.None;
    }

    internal static CellSide ToSideOfMappedDirection(Direction direction)
    {
      return ToSide(KPz.MO2(direction));
    }

    internal static CellSide GetSide(LayoutPortCandidate candidate)
    {
      // A candidate on any side has no single cell side.
      if (candidate.Side == PortSides.Any)
      {
        return CellSide.None;
      }
      // Checks run in the order top, bottom, right, left, so a candidate on several sides maps to
      // the first match.
      if (candidate.IsOnSide(PortSides.Top))
      {
        return CellSide.Top;
      }
      if (candidate.IsOnSide(PortSides.Bottom))
      {
        return CellSide.Bottom;
      }
      if (candidate.IsOnSide(PortSides.Right))
      {
        return CellSide.Right;
      }
      if (candidate.IsOnSide(PortSides.Left))
      {
        return CellSide.Left;
      }
      return CellSide.None;
    }

    internal enum CellSide {
      Top,
      Bottom,
      Right,
      Left,
      None
    }

    #endregion
  }
}

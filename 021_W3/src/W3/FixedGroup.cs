using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Represents a group of nodes and edges whose layout may not be changed but which can be translated.
  /// </summary>
  internal sealed class FixedGroup
  {
    /// <summary>
    /// Nodes and edges kept in this group; Translate moves their layouts and bends by the same
    /// offsets as the extents.
    /// </summary>
    private readonly YList<Node> nodes;
    private readonly YList<Edge> edges;
    /// <summary>
    /// Four border lines indexed by Side; Top and Bottom run along x and hold a y value, Right and
    /// Left run along y and hold an x value.
    /// </summary>
    private readonly BorderLine[] extends;
    /// <summary>
    /// Stays false until the first rectangle or merged group sets real extents, so the placeholder
    /// lines from the constructor are never unioned into real ones.
    /// </summary>
    private bool extendsInitialized;
    private double positionOffset;
    private double valueOffset;
    private readonly IList<NodePortPointInfo> targetPortOffsets;
    private readonly IList<NodePortPointInfo> sourcePortOffsets;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:W3.FixedGroup"/> class that is constrained
    /// to a single edge.
    /// </summary>
    /// <param name="edge">The edge the group is constrained to.</param>
    public FixedGroup(Edge edge) : this()
    {
      // Records the edge's current port locations as the points its ends must keep; Translate
      // shifts them with the group.
      TargetPortOffsets.Add(new NodePortPointInfo(edge, edge.TargetPortLocation));
      SourcePortOffsets.Add(new NodePortPointInfo(edge, edge.SourcePortLocation));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="T:W3.FixedGroup"/> class that allows
    /// to insert edges and mixed nodes/edges.
    /// </summary>
    public FixedGroup()
    {
      nodes = new YList<Node>();
      edges = new YList<Edge>();
      targetPortOffsets = new List<NodePortPointInfo>();
      sourcePortOffsets = new List<NodePortPointInfo>();
      PositionOffset = 0;
      ValueOffset = 0;
      // Placeholder lines only: they are replaced, not merged, on first initialization because
      // extendsInitialized is still false.
      extends = new BorderLine[4];
      extends[(int) Side.Top] = new BorderLine(0, 1, 0);
      extends[(int) Side.Right] = new BorderLine(0, 1, 1);
      extends[(int) Side.Bottom] = new BorderLine(0, 1, 1);
      extends[(int) Side.Left] = new BorderLine(0, 1, 0);
      extendsInitialized = false;
    }

    /// <summary>
    /// Merges the extends of the other group and its constraints into this group.
    /// </summary>
    /// <param name="other">The other group.</param>
    /// <param name="addConstraints">Whether to merge the constraints of the other group.</param>
    public void MergeGroup(FixedGroup other, bool addConstraints)
    {
      // An uninitialized other group has only placeholder extents, so merging them would pull real
      // bounds toward them.
      if (other.extendsInitialized)
      {
        if (extendsInitialized)
        {
          extends[(int) Side.Top].MergeWithMin(other.extends[(int) Side.Top]);
          extends[(int) Side.Bottom].MergeWithMax(other.extends[(int) Side.Bottom]);
          extends[(int) Side.Right].MergeWithMax(other.extends[(int) Side.Right]);
          extends[(int) Side.Left].MergeWithMin(other.extends[(int) Side.Left]);

          // This group's own minmax is assumed non-null whenever its extents are initialized;
          // otherwise this call throws.
          if (other.minmax != null)
          {
            this.minmax.MergeOther(other.minmax);
          }
        }
        else
        {
          // Copies rather than shares the lines, so later merges or translations of this group do
          // not change the other group's extents.
          extends[(int) Side.Top] = other.extends[(int) Side.Top].CreateCopy(false, false);
          extends[(int) Side.Bottom] = other.extends[(int) Side.Bottom].CreateCopy(false, false);
          extends[(int) Side.Right] = other.extends[(int) Side.Right].CreateCopy(false, false);
          extends[(int) Side.Left] = other.extends[(int) Side.Left].CreateCopy(false, false);
          MinMaxPolygon mmp = other.minmax;
          if (mmp != null)
          {
            minmax = new MinMaxPolygon(mmp.Left, mmp.Right, mmp.Top, mmp.Bottom);
          }
          extendsInitialized = true;
        }
      }
      // Constraints are merged in full when asked, or when either side has no source and target
      // constraints at all; otherwise only one side is replaced.
      if (addConstraints || (CollectionUtil.IsNullOrEmpty(this.TargetPortOffsets) && CollectionUtil.IsNullOrEmpty(this.SourcePortOffsets)
                             || CollectionUtil.IsNullOrEmpty(other.TargetPortOffsets) && CollectionUtil.IsNullOrEmpty(other.SourcePortOffsets)))
      {
        // add all constraints of other to this
        CollectionUtil.AddAll(this.TargetPortOffsets, other.TargetPortOffsets);
        CollectionUtil.AddAll(this.SourcePortOffsets, other.SourcePortOffsets);
      } else if (srcConstraint == other.tgtConstraint)
      {
        this.TargetPortOffsets.Clear();
        CollectionUtil.AddAll(this.TargetPortOffsets, other.TargetPortOffsets);
      } else
      {
        this.SourcePortOffsets.Clear();
        CollectionUtil.AddAll(this.SourcePortOffsets, other.SourcePortOffsets);
      }
    }

    /// <summary>
    /// Initializes the extends of this group from a rectangle.
    /// </summary>
    public void SetExtendsFromRectangle(RectD rect)
    {
      SetExtendsFromRectangle(rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Initializes the extends of this group from a rectangle.
    /// <param name="x">The rectangle's x-coordinate of the upper left corner.</param>
    /// <param name="y">The rectangle's y-coordinate of the upper left corner.</param>
    /// <param name="width">The rectangle's width.</param>
    /// <param name="height">The rectangle's height.</param>
    /// </summary>
    public void SetExtendsFromRectangle(double x, double y, double width, double height)
    {
      // Clamping to 0.01 keeps zero or negative sizes from producing degenerate extents, so the
      // following check always holds.
      width = System.Math.Max(width, 0.01);
      height = System.Math.Max(height, 0.01);
      if (width > 0 && height > 0)
      {
        if (extendsInitialized)
        {
          // Setting the min or max value can only grow the existing extents along the given span,
          // never shrink them.
          extends[(int) Side.Top].SetMinValue(x, x + width, y);
          extends[(int) Side.Bottom].SetMaxValue(x, x + width, y + height);
          extends[(int) Side.Right].SetMaxValue(y, y + height, x + width);
          extends[(int) Side.Left].SetMinValue(y, y + height, x);
        }
        else
        {
          extends[(int) Side.Top] = new BorderLine(x, x + width, y);
          extends[(int) Side.Bottom] = new BorderLine(x, x + width, y + height);
          extends[(int) Side.Right] = new BorderLine(y, y + height, x + width);
          extends[(int) Side.Left] = new BorderLine(y, y + height, x);
          extendsInitialized = true;
        }
      }
    }

    /// <summary>
    /// Initializes the extends of this group from an oriented rectangle.
    /// </summary>
    internal void SetExtendsFromRectangle(OrientedRectangle rect)
    {
      // An up vector with one component near zero means the sides are parallel to the axes, so the
      // plain bounds are exact.
      if (IsAxisAligned(rect))
      {
        var bounds = rect.Bounds;
        SetExtendsFromRectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
      }
      else
      {
        // Each side of a rotated rectangle is added as a line; the modulo closes the outline from
        // the last corner back to the first.
        PointD[] rectPositions = RectangleOps.GetCorners(rect);
        for (int i = 0; i < rectPositions.Length; i++)
        {
          PointD start = rectPositions[i];
          PointD end = rectPositions[(i + 1) % rectPositions.Length];
          SetExtendsFromLine(start.X, start.Y, end.X, end.Y);
        }
      }
    }

    private static bool IsAxisAligned(OrientedRectangle rect)
    {
      return System.Math.Abs(rect.UpX) < 0.0001 || System.Math.Abs(rect.UpY) < 0.0001;
    }

    /// <summary>
    /// Initializes the extends from a line.
    /// </summary>
    /// <param name="startX">x-coordinate of the first point of the line</param>
    /// <param name="startY">y-coordinate of the first point of the line</param>
    /// <param name="endX">x-coordinate of the second point of the line</param>
    /// <param name="endY">y-coordinate of the second point of the line</param>
    public void SetExtendsFromLine(double startX, double startY, double endX, double endY)

    {
      // These four are the ends ordered by x, so the line can feed the Top and Bottom borders.
      double tmpX = startX < endX ? startX : endX;
      double tmpX2 = startX < endX ? endX : startX;
      double tmpY = startX < endX ? startY : endY;
      double tmpY2 = startX < endX ? endY : startY;

      // These four are the ends ordered by y, for the Right and Left borders, which run along y.
      double tmpXy = startY < endY ? startY : endY;
      double tmpXy2 = startY < endY ? endY : startY;
      double tmpYx = startY < endY ? startX : endX;
      double tmpYx2 = startY < endY ? endX : startX;

      if (System.Math.Abs(startX - endX) > 0.0001)
      {
        if (System.Math.Abs(startY - endY) > 0.0001)
        {
          // straight diagonal or oriented rectangle side
          if (extendsInitialized)
          {
            extends[(int) Side.Top].MergeWithMin(new BorderLine(tmpX, tmpX2, tmpY, tmpY2));
            extends[(int) Side.Bottom].MergeWithMax(new BorderLine(tmpX, tmpX2, tmpY, tmpY2));
            extends[(int) Side.Right].MergeWithMax(new BorderLine(tmpXy, tmpXy2, tmpYx, tmpYx2));
            extends[(int) Side.Left].MergeWithMin(new BorderLine(tmpXy, tmpXy2, tmpYx, tmpYx2));
          }
          else
          {
            extends[(int) Side.Top] = new BorderLine(tmpX, tmpX2, tmpY, tmpY2);
            extends[(int) Side.Bottom] = new BorderLine(tmpX, tmpX2, tmpY, tmpY2);
            extends[(int) Side.Right] = new BorderLine(tmpXy, tmpXy2, tmpYx, tmpYx2);
            extends[(int) Side.Left] = new BorderLine(tmpXy, tmpXy2, tmpYx, tmpYx2);
          }
        }
        else
        {
          // (almost) horizontal
          if (extendsInitialized)
          {
            extends[(int) Side.Top].SetMinValue(tmpX, tmpX2, tmpXy);
            // A horizontal line has no extent in y, so the span is widened by 0.5 on each side; a
            // line at y = 10 covers 9.5 to 10.5 on the Right and Left borders.
            extends[(int) Side.Right].SetMaxValue(tmpXy - 0.5, tmpXy2 + 0.5, tmpX2);
            extends[(int) Side.Bottom].SetMaxValue(tmpX, tmpX2, tmpXy2);
            extends[(int) Side.Left].SetMinValue(tmpXy - 0.5, tmpXy2 + 0.5, tmpX);
          }
          else
          {
            extends[(int) Side.Top] = new BorderLine(tmpX, tmpX2, tmpXy);
            extends[(int) Side.Right] = new BorderLine(tmpXy - 0.5, tmpXy2 + 0.5, tmpX2);
            extends[(int) Side.Bottom] = new BorderLine(tmpX, tmpX2, tmpXy2);
            extends[(int) Side.Left] = new BorderLine(tmpXy - 0.5, tmpXy2 + 0.5, tmpX);
          }
        }
      }
      else
      {
        if (System.Math.Abs(startY - endY) > 0.0001)
        {
          // (almost) vertical
          if (extendsInitialized)
          {
            extends[(int) Side.Top].SetMinValue(tmpX - 0.5, tmpX2 + 0.5, tmpXy);
            extends[(int) Side.Right].SetMaxValue(tmpXy, tmpXy2, tmpX2);
            extends[(int) Side.Bottom].SetMaxValue(tmpX - 0.5, tmpX2 + 0.5, tmpXy2);
            extends[(int) Side.Left].SetMinValue(tmpXy, tmpXy2, tmpX);
          }
          else
          {
            extends[(int) Side.Top] = new BorderLine(tmpX - 0.5, tmpX2 + 0.5, tmpXy);
            extends[(int) Side.Right] = new BorderLine(tmpXy, tmpXy2, tmpX2);
            extends[(int) Side.Bottom] = new BorderLine(tmpX - 0.5, tmpX2 + 0.5, tmpXy2);
            extends[(int) Side.Left] = new BorderLine(tmpXy, tmpXy2, tmpX);
          }
        }
        else
        {
          // one point
          if (extendsInitialized)
          {
            extends[(int) Side.Top].SetMinValue(tmpX - 0.5, tmpX2 + 0.5, tmpXy);
            extends[(int) Side.Right].SetMaxValue(tmpXy - 0.5, tmpXy2 + 0.5, tmpX2);
            extends[(int) Side.Bottom].SetMaxValue(tmpX - 0.5, tmpX2 + 0.5, tmpXy2);
            extends[(int) Side.Left].SetMinValue(tmpXy - 0.5, tmpXy2 + 0.5, tmpX);
          }
          else
          {
            extends[(int) Side.Top] = new BorderLine(tmpX - 0.5, tmpX2 + 0.5, tmpXy);
            extends[(int) Side.Right] = new BorderLine(tmpXy - 0.5, tmpXy2 + 0.5, tmpX2);
            extends[(int) Side.Bottom] = new BorderLine(tmpX - 0.5, tmpX2 + 0.5, tmpXy2);
            extends[(int) Side.Left] = new BorderLine(tmpXy - 0.5, tmpXy2 + 0.5, tmpX);
          }
        }
      }
      extendsInitialized = true;
    }

    /// <summary>
    /// Gets the left extends of this group.
    /// </summary>
    /// <value>The left extends.</value>
    public double left
    {
      get
      {
        // The leftmost point may lie at a span end of the Top or Bottom line or on the Left value,
        // so all three are compared.
        return System.Math.Min(extends[(int) Side.Top].MinPosition,
          System.Math.Min(extends[(int) Side.Bottom].MinPosition, extends[(int) Side.Left].MinValue));
      }
    }

    /// <summary>
    /// Gets the top extends of this group.
    /// </summary>
    /// <value>The top extends.</value>
    public double top
    {
      get
      {
        return System.Math.Min(extends[(int) Side.Top].MinValue,
          System.Math.Min(extends[(int) Side.Right].MinPosition, extends[(int) Side.Left].MinPosition));
      }
    }

    /// <summary>
    /// Gets the right extends of this group.
    /// </summary>
    /// <value>The right extends.</value>
    public double right
    {
      get
      {
        return System.Math.Max(extends[(int) Side.Top].MaxPosition,
          System.Math.Max(extends[(int) Side.Bottom].MaxPosition, extends[(int) Side.Right].MaxValue));
      }
    }

    /// <summary>
    /// Gets the bottom extends of this group.
    /// </summary>
    /// <value>The bottom extends.</value>
    public double bottom
    {
      get
      {
        return System.Math.Max(extends[(int) Side.Right].MaxPosition,
          System.Math.Max(extends[(int) Side.Bottom].MaxValue, extends[(int) Side.Left].MaxPosition));
      }
    }

    /// <summary>
    /// Gets or sets the position offset of this group.
    /// </summary>
    public double PositionOffset
    {
      set { this.positionOffset = value; }
      get { return positionOffset; }
    }

    /// <summary>
    /// Gets or sets the value offset of this group.
    /// </summary>
    public double ValueOffset
    {
      set { this.valueOffset = value; }
      get { return valueOffset; }
    }

    public ILinkedItemEnumerable<Node> Nodes => nodes;


    /// <summary>
    /// Adds a node to this group and updates the <see cref="MinMaxPolygon"/>.
    /// </summary>
    public void AddNode(Node node, LayoutGraph graph)
    {
      nodes.Add(node);
      if (minmax == null)
      {
        // The first node seeds the box from its own layout; later nodes are unioned using the
        // bounds from NodeMarginSupport.GetBoundsWithMargins.
        minmax = new MinMaxPolygon(node.Layout);
      }
      else
      {
        RectD b = NodeMarginSupport.GetBoundsWithMargins(graph, node);
        minmax.AddUnion(b.X, b.X + b.Width, b.Y, b.Y + b.Height);
      }

    }

    public ILinkedItemEnumerable<Edge> Edges => edges;

    public void AddEdge(Edge edge)
    {
      edges.Add(edge);
    }

    public IList<NodePortPointInfo> SourcePortOffsets => sourcePortOffsets;
    public IList<NodePortPointInfo> TargetPortOffsets => targetPortOffsets;
    public BorderLine getExtends(Side side)
    {
      return extends[(int) side];
    }

    public double xmin
    {
      get { return left; }
    }

    public double ymin
    {
      get { return top; }
    }

    public bool isExtendsInitialized()
    {
      return extendsInitialized;
    }

    /// <summary>
    /// Translates the extents of the group, its nodes, and its constraints
    /// by the specified offsets.
    /// </summary>
    public void Translate(double xoff, double yoff)
    {
      // An uninitialized group moves nothing, not even its nodes or constraints.
      if (extendsInitialized)
      {
        extends[(int) Side.Top].AddPositionOffset(xoff);
        extends[(int) Side.Top].AddValueOffset(yoff);

        // Right and Left run along y, so their position moves by yoff and their value by xoff; Top
        // and Bottom are the other way around.
        extends[(int) Side.Right].AddPositionOffset(yoff);
        extends[(int) Side.Right].AddValueOffset(xoff);

        extends[(int) Side.Bottom].AddPositionOffset(xoff);
        extends[(int) Side.Bottom].AddValueOffset(yoff);

        extends[(int) Side.Left].AddPositionOffset(yoff);
        extends[(int) Side.Left].AddValueOffset(xoff);


        foreach (Node node in Nodes)
        {
          node.Layout.X += xoff;
          node.Layout.Y += yoff;
        }

        foreach (Edge edge in Edges)
        {
          foreach (Bend bend in edge.Bends)
          {
            bend.X = bend.X + xoff;
            bend.Y = bend.Y + yoff;
          }
        }


        foreach (NodePortPointInfo constraint in TargetPortOffsets)
        {
          constraint.X = constraint.X + xoff;
          constraint.Y = constraint.Y + yoff;
        }
        foreach (NodePortPointInfo constraint in SourcePortOffsets)
        {
          constraint.X = constraint.X + xoff;
          constraint.Y = constraint.Y + yoff;
        }

        // minmax is expected to be set whenever the extents are initialized; otherwise this
        // throws.
        minmax.translate(xoff, yoff);
      }
    }


    /// <summary>
    /// The source node of the first edge with a target constraint, or null when there are none.
    /// </summary>
    public Node srcConstraint
    {
      get
      {
        if (CollectionUtil.IsNullOrEmpty(this.TargetPortOffsets))
        {
          return null;
        }
        else
        {
          return this.TargetPortOffsets[0].Edge.Source;
        }
      }
    }

    /// <summary>
    /// The target node of the first edge with a source constraint, or null when there are none.
    /// </summary>
    public Node tgtConstraint
    {
      get
      {
        if (CollectionUtil.IsNullOrEmpty(this.SourcePortOffsets))
        {
          return null;
        }
        else
        {
          return this.SourcePortOffsets[0].Edge.Target;
        }
      }
    }

    public double Width
    {
      get { return this.right - this.left; }
    }

    public double Height
    {
      get { return this.bottom - this.top; }
    }

    public double centerX
    {
      get { return (this.left + this.right) * 0.5; }
    }

    public double centerY
    {
      get { return (this.top + this.bottom) * 0.5; }
    }

    public MinMaxPolygon minmax { get; private set; }

    public bool hasEdgeRouterInBetweenScaling { get; set; }

    #region Nested type: MinMaxPolygon
    /// <summary>
    /// Axis-aligned bounding box of the group's nodes, kept apart from the border lines.
    /// </summary>
    internal sealed class MinMaxPolygon
    {
      double minX;
      double maxX;
      double minY;
      double maxY;

      internal MinMaxPolygon(NodeLayout nodeLayout) : this(nodeLayout.X, nodeLayout.X + nodeLayout.Width, nodeLayout.Y,
        nodeLayout.Y + nodeLayout.Height)
      {
      }

      internal MinMaxPolygon(double minX, double maxX, double minY, double maxY)
      {
        this.minX = minX;
        this.maxX = maxX;
        this.minY = minY;
        this.maxY = maxY;
      }


      public double Width => maxX - minX;

      public double Height => maxY - minY;


      internal void translate(double x, double y)
      {
        minX += x;
        maxX += x;
        minY += y;
        maxY += y;
      }

      internal void MergeOther(MinMaxPolygon that)
      {
        AddUnion(that.Left, that.Right, that.Top, that.Bottom);
      }

      internal void AddUnion(double left, double right, double top, double bottom)
      {
        minX = System.Math.Min(minX, left);
        maxX = System.Math.Max(maxX, right);
        minY = System.Math.Min(minY, top);
        maxY = System.Math.Max(maxY, bottom);
      }

      internal double centerX => (minX + maxX) * 0.5;

      internal double centerY => (minY + maxY) * 0.5;

      internal double Left => minX;

      internal double Right => maxX;

      internal double Top => minY;

      internal double Bottom => maxY;
    }
    #endregion

    #region Nested type: NodePortPointInfo
    /// <summary>
    /// Position that one end of an edge has to keep; it is changeable so that Translate can move
    /// it.
    /// </summary>
    internal sealed class NodePortPointInfo
    {
      /// <summary><c>PointD(circleX, circleY)</c> is the point where the edge shall be positioned.</summary>
      private readonly Edge edge;
      double circleX;
      double circleY;

      public NodePortPointInfo(Edge edge, PointD p)
      {
        this.edge = edge;
        X = p.X;
        Y = p.Y;
      }

      /// <summary>
      /// Returns the edge this constraint applies to.
      /// </summary>
      public Edge Edge => edge;

      public double X { get { return circleX; } set { circleX = value; } }

      public double Y { get { return circleY; } set { circleY = value; } }

      public PointD Point { get { return new PointD(X, Y); } set { X = value.X; Y = value.Y; } }
    }
    #endregion
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Partial
{
  /// <summary>
  /// Stores constraints as initializers and replays them onto a PartialLayout during SetupLayout.
  /// Each initializer maps its axis, its sides or its order into the current layout orientation at
  /// that moment, so the mapping depends on the orientation read in the same run.
  /// </summary>
  internal class ConstraintFactory
  {
    /// <summary>
    /// Creates a <see cref="T:ConstraintFactory"></see>.
    /// </summary>
    /// <remarks>
    /// For each layout run <see cref="T:ConstraintFactory"></see>must be a new instance.
    /// </remarks>
    public ConstraintFactory()
    {
      // Constraints are kept in the order they were added and are replayed in that order.
      constraintInitializers = new W3.FastArrayList<ConstraintInitializer>();
    }

    /// <summary>
    /// Returns <c>true</c> if there are currently no active constraints defined in this factory.
    /// </summary>
    /// <returns>Returns <c>true</c> if there are no constraints.</returns>
    public virtual bool IsEmpty()
    {
      return constraintInitializers.IsEmpty();
    }
    
    /// <summary>
    /// Edge data key for defining an edge's length.
    /// </summary>
    /// <remarks>The length will be used by appropriate layout styles to define the distance between the two 
    /// adjacent nodes of the edge.
    /// </remarks>
    [NotNull]
    public static readonly EdgeDataKey<double?> EdgeLengthKey = LayoutKeys.EdgeLengthDataKey;
    /// <summary>
    /// Layout stage dependent value data key for defining the style's layout orientation.
    /// </summary>
    [NotNull]
    private static readonly ValueDataKey<OrientationStage> OrientationKey =  OrientationStage.CoreLayoutOrientationKey;

    private Graph.LayoutGraph layoutGraph;
    private readonly W3.FastArrayList<ConstraintInitializer> constraintInitializers;
    private LayoutOrientation layoutOrientation;
    /// <summary>
    /// The orientation stage instance of the context.
    /// </summary>
    /// <remarks>We look this up here once, to avoid accessing the context implementation
    /// for each usage point inside the factory.</remarks>
    protected OrientationStage orientationStage;

    /// <summary>
    /// Prepares for the factory for a layout run.
    /// </summary>
    /// <param name="layoutGraph">The graph to be layouted.</param>
    /// <param name="partialLayout">The partial layout to interact with.</param>
    public void SetupLayout(Graph.LayoutGraph layoutGraph, PartialLayout partialLayout)
    {
      // The order of steps matters here. The orientation must be read before any initializer runs,
      // because Create reads layoutOrientation through this factory. Edge data and the flag are
      // set after all constraints have been added.
      this.layoutGraph = layoutGraph;
      SetupConstraintMapping();
      for (var i = 0; i < constraintInitializers.Size(); i++)
      {
        var constraintInitializer = constraintInitializers.Get(i);
        constraintInitializer.Create(partialLayout);
      }
      SetupLayoutSpecificParameter(partialLayout);      
      SetupEdgeData(partialLayout);
      
      // Tells the partial layout that the node layout descriptors have been handled for this run.
      partialLayout.NodeLayoutDescriptorsMapped = true;

      // This resets the orientation to TopToBottom. Any Create call made after this point would
      // therefore map constraints as if no orientation stage existed.
      TearDownLayout();
    }

    /// <summary>
    /// Reads the layout orientation and looks up the orientation stage in the context.
    /// </summary>
    protected internal void SetupConstraintMapping()
    {
      // If the context holds no orientation stage, TopToBottom is used. That is the frame in which
      // the constraints need no mapping.
      orientationStage = layoutGraph.Context.GetData<OrientationStage>(OrientationKey);
      if (null != orientationStage)
      {
        layoutOrientation = orientationStage.Orientation;
      }
      else
      {
        layoutOrientation = LayoutOrientation.TopToBottom;
      }
    }
    
    /// <summary>
    /// Maps a point given in top-to-bottom coordinates into the frame of the current layout
    /// orientation. Without a rotated stage, LeftToRight maps (3, 5) to (-5, 3). With a rotated
    /// stage, TopToBottom maps (3, 5) to (-3, 5). A value not covered by the switches comes back
    /// unchanged.
    /// </summary>
    internal PointD Transform(PointD coordinate)
    {
      // Rotated and unrotated stages need different mappings for the same orientation, so the
      // stage is checked first. If no stage was found, the unrotated table is used.
      if (orientationStage != null && orientationStage.IsRotated(layoutOrientation))
      {
        switch (layoutOrientation)
        {
          case LayoutOrientation.TopToBottom:
            return new PointD(-coordinate.X, coordinate.Y);
          case LayoutOrientation.LeftToRight:
            return new PointD(coordinate.Y, coordinate.X);
          case LayoutOrientation.RightToLeft:
            return new PointD(-coordinate.Y, -coordinate.X);
          case LayoutOrientation.BottomToTop:
            return new PointD(coordinate.X, -coordinate.Y);
        }
      }
      else
      {
        switch (layoutOrientation)
        {
          case LayoutOrientation.TopToBottom:
            return new PointD(coordinate.X , coordinate.Y);
          case LayoutOrientation.LeftToRight:
            return new PointD(-coordinate.Y , coordinate.X);
          case LayoutOrientation.RightToLeft:
            return new PointD(coordinate.Y , -coordinate.X);
          case LayoutOrientation.BottomToTop:
            return new PointD(-coordinate.X, -coordinate.Y);
        }
      }
      return coordinate;
    }

    /// <summary>
    /// Sets the specified edge lengths for the layout algorithm.
    /// </summary>
    /// <param name="partialLayout">The partial layout to interact with.</param>
    private void SetupEdgeData(PartialLayout partialLayout)
    {
      // Edge lengths are passed on only when the context provides data for EdgeLengthKey.
      // Otherwise the partial layout keeps its own lengths.
      var edgeMapper = layoutGraph.Context.GetItemData(EdgeLengthKey);
      if (edgeMapper != null)
      {
        partialLayout.EdgeLengths(layoutGraph.Edges.ToLinkedList(), edgeMapper);
      }
    }

    private void SetupLayoutSpecificParameter(PartialLayout partialLayout)
    {
      partialLayout.ConsiderEdgeLabels();
    }

    /// <summary>
    /// Frees ConstraintFactory from temporarily held data that is only needed during layout run.
    /// </summary>
    protected internal void TearDownLayout()
    {
      orientationStage = null;
      layoutOrientation = LayoutOrientation.TopToBottom;
    }

  /// <summary>
  /// Defines a minimum or exact distance between two nodes in a horizontal or vertical orientation.
  /// </summary>
  /// <param name="primaryNode">The first node that is part of the distance constraint.</param>
  /// <param name="secondaryNode">The second node that is part of the distance constraint.</param>
  /// <param name="maximumDistance">
  /// If set to 0 then the constraint requests that secondaryNode is positioned exactly next to primaryNode
  /// If set to values bigger than 0 the maximum distance constraint is defined between the two nodes.
  /// </param>
  /// <param name="orientation">Defines if the constraint influences the horizontal or vertical orientation. Can
  /// also be <see cref="Layout.ConstraintOrientation.Both"/> in which case horizontal and vertical constraints will
  /// be created.</param>
  public void AddDistanceConstraint(Node primaryNode, Node secondaryNode, double maximumDistance, ConstraintOrientation orientation)
  {
    ThrowExceptionIfArgumentIsNegative(maximumDistance, "maximumDistance");

    // Both is split into one horizontal and one vertical constraint. A stored constraint therefore
    // always has a single axis.
    if (orientation == ConstraintOrientation.Both)
    {
      AddDistanceConstraint(primaryNode, secondaryNode, maximumDistance, ConstraintOrientation.Horizontal);
      AddDistanceConstraint(primaryNode, secondaryNode, maximumDistance, ConstraintOrientation.Vertical);
    }
    else
    {
      constraintInitializers.Add(new DistanceConstraint(primaryNode, secondaryNode, maximumDistance, orientation));
    }
  }

  /// <summary>
  /// Defines a rectangular area bounding the nodes.
  /// </summary>
  /// <param name="nodes">The nodes whose center is considered.</param>
  /// <param name="width">The width of the area.</param>
  /// <param name="height">The height of the area.</param>
  public void AddBoundedAreaConstraint([NotNull] IEnumerable<Node> nodes, double width, double height)
  {
    ThrowExceptionIfArgumentIsNegative(width, "Width");
    ThrowExceptionIfArgumentIsNegative(height, "Height");

    constraintInitializers.Add(new BoundedAreaConstraint(this, nodes, width, height));
  }

  /// <summary>
  /// Defines a rectangular area bounding the nodes.
  /// </summary>
  /// <param name="nodes">The collection of nodes, whose centers are to be placed inside the
  /// bounded area.</param>
  /// <param name="topLeftX">The x-coordinate of the upper left corner of the constraint's bounding box.</param>
  /// <param name="topLeftY">The y-coordinate of the upper left corner of the constraint's bounding box.</param>
  /// <param name="width">Preferred width of the area.</param>
  /// <param name="height">Preferred height of the area.</param>
  public void AddBoundedAreaConstraint([NotNull] IEnumerable<Node> nodes, double topLeftX, double topLeftY,
                                              double width, double height)
  {
    ThrowExceptionIfArgumentIsNegative(width, "Width");
    ThrowExceptionIfArgumentIsNegative(height, "Height");

    constraintInitializers.Add(new BoundedArea2ndConstraint(this, topLeftX, topLeftY, width, height, nodes));
  }

  /// <summary>
  /// Defines that a collection of nodes will have one horizontal or vertical line, forming a sequence.
  /// </summary>
  /// <remarks>Adds a group constraint with the supplied parameters.</remarks>
  /// <param name="nodes">The collection of nodes to be placed on a horizontal or vertical line with
  /// no guaranteed sequence.</param>
  /// <param name="orientation">Defines if the collection lies in the horizontal or vertical dimension.</param>
  public void AddGroupConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation)
  {
    // The nodes are copied once so that both recursive calls, and the stored constraint, see the
    // same node set even if the source is a lazy sequence.
    var nodeArray = nodes.ToArray();
    if (orientation == ConstraintOrientation.Both)
    {
      AddGroupConstraint(nodeArray,  ConstraintOrientation.Horizontal);
      AddGroupConstraint(nodeArray,  ConstraintOrientation.Vertical);
    }
    else
    {
      constraintInitializers.Add(new GroupConstraint(this, orientation, nodeArray));
    }
  }

  /// <summary>
  /// Defines that two collections of nodes will have a minimum distance between their bounding boxes in the given orientation.
  /// </summary>
  /// <param name="nodesA">The first collection of nodes.</param>
  /// <param name="nodesB">The second collection of nodes.</param>
  /// <param name="orientation">Defines if the constraint lies in the horizontal or vertical dimension.</param>
  /// <param name="minimumDistance">Defines how much distance there should be min between the two
  /// node collections in the given orientation. If orientation is Both the distance is required in both
  /// orientations, horizontal and vertical.</param>
  public void AddBlockingConstraint([NotNull] IEnumerable<Node> nodesA, [NotNull] IEnumerable<Node> nodesB,
                                            ConstraintOrientation orientation, double minimumDistance)
  {
    // The nodes are copied before validation. With Both, both halves then share the same snapshot.
    var aNodesArray = nodesA.ToArray();
    var bNodesArray = nodesB.ToArray();
    // A minimum distance of zero is accepted, and only negative values throw.
    ThrowExceptionIfArgumentIsNegative(minimumDistance, "Minimum distance");

    if (orientation == ConstraintOrientation.Both)
    {
      AddBlockingConstraint(aNodesArray,  bNodesArray, ConstraintOrientation.Horizontal, minimumDistance);
      AddBlockingConstraint(aNodesArray, bNodesArray, ConstraintOrientation.Vertical, minimumDistance);
    }
    else
    {
      constraintInitializers.Add(new BlockingConstraint(this, orientation, aNodesArray, bNodesArray, minimumDistance));
    }
  }

  /// <summary>
  /// Defines that the nodes' centers will have the same coordinate regarding one dimension.
  /// </summary>
  /// <param name="nodes">The collection of nodes that will have the same location.</param>
  /// <param name="orientation">Defines the dimension in which the alignment on one line or column takes place.</param>
  public void AddAlignmentConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation)
  {
    // This overload has no range, so Both is rejected instead of being split into two axes.
    if (orientation == ConstraintOrientation.Both)
      throw new ArgumentException("Alignment constraints cannot be defined for both axes");

    constraintInitializers.Add(new AlignmentConstraint(this, orientation, nodes));
  }

  /// <summary>
  /// Defines that the centers of the given nodes will have nearly the same coordinate in one dimension,
  /// the alignment should be defined by a given range
  /// </summary>
  /// <param name="nodes">The collection of nodes that will have nearly the same coordinate in one dimension.</param>
  /// <param name="orientation">Defines the dimension in which the alignment happens.</param>
  /// <param name="alignmentRange">Defines the maximum range of the alignment.</param>
  public void AddAlignmentConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double alignmentRange)
  {
    ThrowExceptionIfArgumentIsNegative(alignmentRange, "Alignment range");
    // For Both, each axis receives its own alignment constraint with the same range.
    var nodesArray = nodes.ToArray();
    if (orientation == ConstraintOrientation.Both)
    {
      AddAlignmentConstraint(nodesArray, ConstraintOrientation.Horizontal, alignmentRange);
      AddAlignmentConstraint(nodesArray, ConstraintOrientation.Vertical, alignmentRange);
    }
    else
    {
      // A range of 0 also adds an exact alignment constraint. The ranged constraint below is added
      // in every case.
      if (alignmentRange == 0)
      {
        AddAlignmentConstraint(nodesArray, orientation);
      }

      constraintInitializers.Add(new AlignmentConstraint2ndConstraint(this, orientation, nodesArray, alignmentRange));
    }
  }

    /// <summary>
    /// Defines the ordering of the nodes' centers in one dimension.
    /// </summary>
    /// <param name="orderedNodes">The collection of nodes that will be ordered by their coordinate in one dimension.</param>
    /// <param name="orientation">Defines what layout dimension the ordering of the nodes takes place in.</param>
    public void AddOrderingConstraint([NotNull] IEnumerable<Node> orderedNodes, ConstraintOrientation orientation)
    {
      // The nodes are copied only when they are split across both axes. For a single axis the
      // sequence is stored as given and is only read when Create runs.
      if (orientation == ConstraintOrientation.Both)
      {
        var nodesArray = orderedNodes.ToArray();
        AddOrderingConstraint(nodesArray, ConstraintOrientation.Horizontal);
        AddOrderingConstraint(nodesArray, ConstraintOrientation.Vertical);
      }
      else
      {
        constraintInitializers.Add(new OrderingConstraint(this, orientation, orderedNodes));
      }
    }

    /// <summary>
    /// Defines that the nodes will placed like on the grid lines of a table. Some
    /// columns and rows are possibly empty.
    /// </summary>
    /// <param name="nodes">The collection of nodes that will be placed on row and column grid lines.</param>
    /// <param name="orientation">Defines the dimension in which the gridding takes place.</param>
    public void AddGriddingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation)
    {
      // Gridding needs a single axis, so Both throws. The exception text is shared with the
      // alignment overloads.
      if (orientation == ConstraintOrientation.Both)
        throw new ArgumentException("Alignment constraints cannot be defined for both axes");

      constraintInitializers.Add(new UnspacedGriddingConstraint(this, orientation, nodes));
    }

    /// <summary>
    /// Defines that the nodes will placed like on the grid lines of a table. All rows and columns
    /// will have at least one node and their center coordinates have a minimum distance from the
    /// distance of the last neighbor row or column.
    /// </summary>
    /// <param name="nodes">The nodes to be placed on rows and columns with equal locations.</param>
    /// <param name="orientation">Defines the dimension in which the gridding takes place.</param>
    /// <param name="distance">Defines the distance between neighboring rows or columns. Must not be negative.</param>
    public void AddGriddingConstraint([NotNull] IEnumerable<Node> nodes, ConstraintOrientation orientation, double distance)
    {
      // The distance is checked before the orientation. A negative distance therefore throws even
      // when Both is passed as well.
      ThrowExceptionIfArgumentIsNegative(distance, "Distance");
      if (orientation == ConstraintOrientation.Both)
        throw new ArgumentException("Alignment constraints cannot be defined for both axes");

      constraintInitializers.Add(new GriddingConstraint(this, orientation, nodes, distance));
    }

    /// <summary>
    /// Only values below zero throw, so zero passes. NaN also passes, because any comparison with
    /// NaN is false.
    /// </summary>
    private void ThrowExceptionIfArgumentIsNegative(double argument, string argumentName)
  {
    if (argument < 0)
    {
      throw new ArgumentException(argumentName + " can not be negative");
    }
  }

  #region Methods for handling orientation

  /// <summary>
  /// Returns the two arguments as a two-element array, in the opposite order when permute is true.
  /// Callers use it to exchange the two sides of a two-sided constraint when the layout direction
  /// is reversed.
  /// </summary>
  internal T[] Permute<T>(T setA, T setB, bool permute)
  {
    var first = permute ? setB : setA;
    var second = permute ? setA : setB;
    return new[] { first, second };
  }

/// <summary>
/// Determines which dimension should be interpreted as the dimension affected by the given constraint
/// based on the constraint's orientation and the given orientation swap.
/// </summary>
  /// <param name="orientation">Orientation of a constraint.</param>
  /// <param name="shouldSwap">Indicates if the generalized orientation should be the swapped dimension of the constraint orientation.</param>
  /// <returns>The generalized orientation.</returns>
  internal ConstraintOrientation GeneralizedOrientation(ConstraintOrientation orientation, bool shouldSwap)
  {
    if (shouldSwap)
    {
      return orientation == ConstraintOrientation.Horizontal
        ? ConstraintOrientation.Vertical
        : ConstraintOrientation.Horizontal;
    }
    return orientation;
  }

  /// <summary>
  /// Determines the swap state of the layout orientation between vertical and horizontal for the (possibly) qualified layout orientation stage given.
  /// </summary>
  internal bool[] OrientationShouldBeSwapped(ConstraintOrientation orientation)
  {
    var generalOrientationSwapped = false;
    var isLayoutOrientationReversed = false;
    if (layoutOrientation == LayoutOrientation.TopToBottom)
    {
      return new[] { generalOrientationSwapped, isLayoutOrientationReversed };
    }
    // For horizontal constraints, BottomToTop keeps both flags false. LeftToRight only swaps the
    // axis, and RightToLeft both swaps and reverses it.
    if (orientation == ConstraintOrientation.Horizontal)
    {
      switch (layoutOrientation)
      {
        case LayoutOrientation.BottomToTop:
          break;
        case LayoutOrientation.LeftToRight:
          generalOrientationSwapped = true;
          break;
        case LayoutOrientation.RightToLeft:
          isLayoutOrientationReversed = true;
          generalOrientationSwapped = true;
          break;
        default:
          throw new InvalidOperationException("Unknown Layout Orientation");
      }
    }
    else
    {
      // For vertical constraints, BottomToTop only reverses. LeftToRight both swaps and reverses,
      // and RightToLeft only swaps.
      switch (layoutOrientation)
      {
        case LayoutOrientation.LeftToRight:
          generalOrientationSwapped = true;
          isLayoutOrientationReversed = true;
          break;
        case LayoutOrientation.RightToLeft:
          generalOrientationSwapped = true;
          break;
        case LayoutOrientation.BottomToTop:
          isLayoutOrientationReversed = true;
          break;
        default:
          throw new InvalidOperationException("Unknown Layout Orientation");
      }
    }
    return new[] { generalOrientationSwapped, isLayoutOrientationReversed };
  }
  #endregion

    /// <summary>
    /// Has one axis and is passed through without orientation mapping. Both has already been split
    /// up by the caller.
    /// </summary>
    private sealed class DistanceConstraint : ConstraintInitializer
    {
      private readonly Graph.Node primaryNode;
      private readonly Graph.Node secondaryNode;
      private readonly double maxDistance;
      private readonly ConstraintOrientation orientation;

      internal DistanceConstraint(Graph.Node primaryNode, Graph.Node secondaryNode, double maximumDistance, ConstraintOrientation orientation)
      {
        this.primaryNode = primaryNode;
        this.secondaryNode = secondaryNode;
        this.maxDistance = maximumDistance;
        this.orientation = orientation;
      }

      public void Create(PartialLayout algorithm)
      {
        algorithm.DistanceConstraint(primaryNode, secondaryNode, maxDistance, orientation);
      }
    }

    /// <summary>
    /// Holds the size of the area only. The axes are mapped when Create runs, by exchanging width
    /// and height.
    /// </summary>
    private sealed class BoundedAreaConstraint : ConstraintInitializer
    {
      private readonly IEnumerable<Graph.Node> areaNodes;
      private readonly double areaWidth;
      private readonly double areaHeight;
      private readonly ConstraintFactory constraintFactory;

      internal BoundedAreaConstraint(ConstraintFactory constraintFactory, IEnumerable<Graph.Node> nodes, double width, double height)
      {
        this.constraintFactory = constraintFactory;
        areaNodes = nodes;
        areaWidth = width;
        areaHeight = height;
      }

      public void Create(PartialLayout algorithm)
      {
        // For vertical layout directions the axes keep their meaning. For LeftToRight and
        // RightToLeft the width and height are passed exchanged.
        if (constraintFactory.layoutOrientation == LayoutOrientation.TopToBottom || 
            constraintFactory.layoutOrientation == LayoutOrientation.BottomToTop)
          algorithm.AddBoundedAreaConstraint(areaNodes.ToLinkedByList(), areaWidth, areaHeight);
        else
          algorithm.AddBoundedAreaConstraint(areaNodes.ToLinkedByList(), areaHeight, areaWidth);
      }
    }

    private sealed class BoundedArea2ndConstraint : ConstraintInitializer
    {
      private readonly double topLeftX;
      private readonly double topLeftY;
      private readonly double areaWidth;
      private readonly double areaHeight;
      private readonly IEnumerable<Graph.Node> areaNodes;
      private readonly ConstraintFactory constraintFactory;

      internal BoundedArea2ndConstraint(ConstraintFactory constraintFactory, double topLeftX, double topLeftY,
                                      double width, double height, IEnumerable<Graph.Node> nodes)
      {
        this.constraintFactory = constraintFactory;
        this.topLeftX = topLeftX;
        this.topLeftY = topLeftY;
        areaWidth = width;
        areaHeight = height;
        areaNodes = nodes;
      }

      /// <summary>
      /// The rectangle is given as two corners so it can pass through Transform. The corners are
      /// then used to rebuild the top left point and the size in the layout frame.
      /// </summary>
      public void Create(PartialLayout algorithm)
      {
        var topLeft = new PointD(topLeftX, topLeftY);
        var bottomRight = new PointD(topLeftX + areaWidth, topLeftY + areaHeight);

        // After a mirror or a swap, the transformed "top left" corner may no longer be the
        // smallest corner. That is why min and max are taken again below. Example for unrotated
        // LeftToRight: with top left (10, 20) and size 30 x 40, the corners map to (-20, 10) and
        // (-60, 40). This gives a corner of (-60, 10) and a size of 40 x 30.
        var topLeftTransformed = constraintFactory.Transform(topLeft);
        var bottomRightTransformed = constraintFactory.Transform(bottomRight);
        var minX = Math.Min(topLeftTransformed.X, bottomRightTransformed.X);
        var minY = Math.Min(topLeftTransformed.Y, bottomRightTransformed.Y);
        var maxX = Math.Max(topLeftTransformed.X, bottomRightTransformed.X);
        var maxY = Math.Max(topLeftTransformed.Y, bottomRightTransformed.Y);
        var sizeX = maxX - minX;
        var sizeY = maxY - minY;

        algorithm.AddBoundedAreaConstraint(areaNodes.ToLinkedByList(),
                                           minX, minY, sizeX, sizeY);
      }
    }

    /// <summary>
    /// Only the axis is mapped to the layout frame. The order of the group does not matter.
    /// </summary>
    private sealed class GroupConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> groupNodes;
      private readonly ConstraintFactory constraintFactory;

      internal GroupConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodes)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        groupNodes = nodes;
      }

      public void Create(PartialLayout algorithm)
      {
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, orientationsSwapped[0]);
        algorithm.AddGroupConstraint(groupNodes.ToLinkedByList(), generalizedOrientation);
      }
    }

    private sealed class BlockingConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> nodesA;
      private readonly IEnumerable<Graph.Node> nodesB;
      private readonly double minimumDistance;
      private readonly ConstraintFactory constraintFactory;

      internal BlockingConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodesA, IEnumerable<Graph.Node> nodesB, double minimumDistance)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.nodesA = nodesA;
        this.nodesB = nodesB;
        this.minimumDistance = minimumDistance;
      }

      public void Create(PartialLayout algorithm)
      {
        // The axis is mapped to the layout frame. If the direction is reversed, nodesA and nodesB
        // exchange places, so that the first list stays on the same visual side of the second.
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var realOrientation = constraintFactory.GeneralizedOrientation(orientation, orientationsSwapped[0]);
        var listOrder = constraintFactory.Permute(nodesA, nodesB, orientationsSwapped[1]);
        algorithm.AddBlockingConstraint(listOrder[0].ToLinkedByList(), listOrder[1].ToLinkedByList(),
                                               realOrientation, minimumDistance);
      }
    }

    private sealed class AlignmentConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> nodes;
      private readonly ConstraintFactory constraintFactory;

      internal AlignmentConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodes)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.nodes = nodes;
      }

      public void Create(PartialLayout algorithm)
      {
        // Only the axis is mapped. A reversed direction does not change an alignment, so flag 1 is
        // ignored.
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalOrientationSwapped = orientationsSwapped[0];

        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, generalOrientationSwapped);
        algorithm.AddAlignmentConstraint(nodes.ToLinkedByList(), generalizedOrientation);
      }
    }

    private sealed class AlignmentConstraint2ndConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly double maxDistance;
      private readonly IEnumerable<Graph.Node> nodes;
      private readonly ConstraintFactory constraintFactory;

      internal AlignmentConstraint2ndConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation,
                                      IEnumerable<Graph.Node> nodes, double maxDistance)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.maxDistance = maxDistance;
        this.nodes = nodes;
      }

      public void Create(PartialLayout algorithm)
      {
        // Only the axis is mapped. The range is a distance, so it stays the same under reversal.
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalOrientationSwapped = orientationsSwapped[0];

        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, generalOrientationSwapped);
        algorithm.AddAlignmentConstraint(nodes.ToLinkedByList(), generalizedOrientation, maxDistance);
      }
    }


    private sealed class OrderingConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> nodes;
      private readonly ConstraintFactory constraintFactory;

      internal OrderingConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodes)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.nodes = nodes;
      }

      public void Create(PartialLayout algorithm)
      {
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalOrientationSwapped = orientationsSwapped[0];

        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, generalOrientationSwapped);
        IEnumerable<Graph.Node> orderedNodes = nodes;
        // A reversed axis would invert the requested order, so the sequence is reversed. This is
        // done on a copy, which leaves the caller's collection unchanged.
        if (orientationsSwapped[1])
        {
          orderedNodes = new YList<Graph.Node>(nodes);
          ((YList<Graph.Node>) orderedNodes).Reverse();
        }

        algorithm.AddOrderingConstraint(orderedNodes.ToLinkedByList(),
                                               generalizedOrientation);
      }
    }

    private sealed class UnspacedGriddingConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> nodes;
      private readonly ConstraintFactory constraintFactory;

      internal UnspacedGriddingConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodes)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.nodes = nodes;
      }

      public void Create(PartialLayout algorithm)
      {
        // Only the axis is mapped. A grid without spacing does not depend on the direction along
        // the axis.
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalOrientationSwapped = orientationsSwapped[0];

        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, generalOrientationSwapped);
        algorithm.AddGriddingConstraint(nodes.ToLinkedByList(), generalizedOrientation);
      }
    }

    private sealed class GriddingConstraint : ConstraintInitializer
    {
      private readonly ConstraintOrientation orientation;
      private readonly IEnumerable<Graph.Node> nodes;
      private readonly double distance;
      private readonly ConstraintFactory constraintFactory;

      internal GriddingConstraint(ConstraintFactory constraintFactory, ConstraintOrientation orientation, IEnumerable<Graph.Node> nodes, double distance)
      {
        this.constraintFactory = constraintFactory;
        this.orientation = orientation;
        this.nodes = nodes;
        this.distance = distance;
      }

      public void Create(PartialLayout algorithm)
      {
        // The axis is mapped, while the distance between rows or columns stays the same whatever
        // the direction.
        var orientationsSwapped = constraintFactory.OrientationShouldBeSwapped(orientation);
        var generalOrientationSwapped = orientationsSwapped[0];

        var generalizedOrientation = constraintFactory.GeneralizedOrientation(orientation, generalOrientationSwapped);
        algorithm.AddGriddingConstraint(nodes.ToLinkedByList(), generalizedOrientation, distance);
      }
    }

    /// <summary>
    /// Each stored constraint adds itself to the partial layout. Create is called once for each
    /// SetupLayout call, and it reads the factory's orientation at that time.
    /// </summary>
    protected interface ConstraintInitializer
    {
      void Create(PartialLayout algorithm);
    }
  }
}

/*
 * Places the children of a local root in a grid whose proportions follow an aspect ratio, puts the
 * root beside or above that grid, and reroutes each child edge with orthogonal bends. PlaceSubtree
 * keeps the shape mappers and the graph in fields only while CalculateSubtreeShape runs. That
 * method reads each child's finished subtree shape, builds padded boxes for
 * RectangleArrangement.cXtF, moves the root and child shapes to the arranged spots, and merges
 * them into the root shape it returns. For vertical arrangement, boxes are built with width and
 * height swapped and their X and Y are read back swapped, so one arrangement routine serves both
 * orientations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using static zaldaNia.Layout.Tree.TreeLayout;

namespace zaldaNia.Layout.Tree {
  public class AspectRatioSubtreePlacer : IFromSketchSubtreePlacer {
    private double horizontalDistance = 40.0;
    private double verticalDistance = 40.0;
    private double minimumFirstSegmentLength = 20.0;
    private double minimumLastSegmentLength = 20.0;
    private double aspectRatio = 1.0;
    /// <summary>
    /// Backing field of ChildArrangement; the default, Vertical, gives children Left connectors.
    /// </summary>
    private ChildArrangementPolicy previousArrangement = ChildArrangementPolicy.Vertical;
    private AspectRatioChildAlignmentPolicy previousAlignment = AspectRatioChildAlignmentPolicy.Leading;
    private RootPlacementPolicy rootPlacement = RootPlacementPolicy.Corner;
    // A mapper for node shapes.
    private IMapper<Node, SubtreeShape> nodeShapes;
    // A mapper for subtree shapes.
    private IMapper<Node, SubtreeShape> subtreeShapes;
    /// <summary>
    /// Set only while DetermineChildConnectors or PlaceSubtree runs, and reset to null in their
    /// finally blocks.
    /// </summary>
    [CanBeNull]
    protected LayoutGraph graph;

    public AspectRatioSubtreePlacer() {
    }
    internal AspectRatioSubtreePlacer(ChildArrangementPolicy childArrangement, double aspectRatio, AspectRatioChildAlignmentPolicy childAlignmentPolicy, double horizontalDistance, double verticalDistance) {
      // Values are assigned through the properties so that their range checks apply: negative
      // distances or a non-positive aspect ratio throw ArgumentException.
      ChildArrangement = childArrangement;
      HorizontalDistance = horizontalDistance;
      VerticalDistance = verticalDistance;
      AspectRatio = aspectRatio;
      ChildAlignmentPolicy = childAlignmentPolicy;
    }

    [CanBeNull]
    public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot) {
      return null;
    }

    public void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap) {
      graph = localRoot.Graph;
      try {
        for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
          Node targetNode = edge.Target;
          // Only Vertical yields Left; Horizontal and Automatic both yield Up, whatever
          // orientation Automatic later picks.
          connectorMap[targetNode] = ChildArrangement == ChildArrangementPolicy.Vertical ? ParentConnectorDirection.Left : ParentConnectorDirection.Up;
        }
      } finally {
        graph = null;
      }
    }

    [NotNull]
    public SubtreeShape PlaceSubtree([NotNull] IMapper<Node, SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection) {
      this.subtreeShapes = subtreeShapeProvider;
      this.nodeShapes = nodeShapeProvider;
      this.graph = graph;
      try {
        return CalculateSubtreeShape(localRoot);
      } finally {
        subtreeShapes = null;
        nodeShapes = null;
        this.graph = null;
      }
    }

    [NotNull]
    private SubtreeShape CalculateSubtreeShape([NotNull] Node localRoot) {
      SubtreeShape rootShape;
      // A leaf returns its node shape, changed only by the target point added at the end.
      if (localRoot.OutDegree == 0) {
        rootShape = QueryNodeShape(localRoot);
      } else {
        rootShape = QueryNodeShape(localRoot);
        bool isHorizontal;
        switch (ChildArrangement) {
          case ChildArrangementPolicy.Horizontal:
            isHorizontal = true;
            break;
          case ChildArrangementPolicy.Vertical:
            isHorizontal = false;
            break;
          case ChildArrangementPolicy.Automatic:
            // Automatic decides per root by comparing bounding areas; an undefined enum value
            // falls back to horizontal.
            isHorizontal = ProbablyBestIsHorizontal(localRoot);
            break;
          default:
            isHorizontal = true;
            break;
        }

        double spacing;
        double otherSpacing;
        double childOffsetX, childOffsetY, rootOffsetX, rootOffsetY;
        // The gap between the root and its children must fit both minimum segments. Example for
        // horizontal: a VerticalDistance of 50 with a first minimum of 10 and a last minimum of 20
        // leaves 20 spare, split 10 and 10. Child shapes then start 30 below their box top, and
        // the root ends 20 above the children's box top. With a VerticalDistance of 25, the gap
        // grows to 30 instead.
        double combinedSegments = minimumFirstSegmentLength + minimumLastSegmentLength;
        if (isHorizontal) {
          spacing = HorizontalDistance;
          // Along the row, the spacing is split evenly, with half placed before each child.
          childOffsetX = 0.5 * spacing;
          rootOffsetX = childOffsetX;
          if (VerticalDistance >= combinedSegments) {
            otherSpacing = VerticalDistance;
            double offset = 0.5 * (VerticalDistance - combinedSegments);
            childOffsetY = MinimumLastSegmentLength + offset;
            rootOffsetY = MinimumFirstSegmentLength + offset;
          } else {
            otherSpacing = combinedSegments;
            childOffsetY = MinimumLastSegmentLength;
            rootOffsetY = MinimumFirstSegmentLength;
          }
        } else {
          otherSpacing = VerticalDistance;
          childOffsetY = 0.5 * otherSpacing;
          rootOffsetY = childOffsetY;
          if (HorizontalDistance >= combinedSegments) {
            spacing = HorizontalDistance;
            double offset = 0.5 * (HorizontalDistance - combinedSegments);
            childOffsetX = MinimumLastSegmentLength + offset;
            rootOffsetX = MinimumFirstSegmentLength + offset;
          } else {
            spacing = combinedSegments;
            childOffsetX = MinimumLastSegmentLength;
            rootOffsetX = MinimumFirstSegmentLength;
          }
        }

        // place all immediate child shapes in a grid
        MutableRectangle[] boundingBoxes = new MutableRectangle[localRoot.OutDegree];
        MutableRectangle childrenBoundingBox = new MutableRectangle(0, 0, 0, 0);

        int index = 0;
        for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
          Node targetNode = edge.Target;

          SubtreeShape shape = QuerySubtreeShape(targetNode);
          edge.ClearBends();
          RectD bounds = shape.Bounds;
          if (isHorizontal) {
            // Each box is the subtree bounds padded by the full spacing on both axes; this padding
            // leaves room for the offsets computed above.
            boundingBoxes[index++] = new MutableRectangle(0, 0, bounds.Width + spacing, bounds.Height + otherSpacing);
          } else {
            // Vertical mode swaps width and height so the arrangement runs in a rotated frame;
            // positions read from these boxes later swap X and Y back.
            boundingBoxes[index++] = new MutableRectangle(0, 0, bounds.Height + otherSpacing, bounds.Width + spacing);
          }
        }
        // The ratio is inverted for the rotated frame, so an AspectRatio of 2 becomes 0.5.
        double ratio = isHorizontal ? AspectRatio : 1 / AspectRatio;
        RectangleArrangement.cXtF(boundingBoxes, childrenBoundingBox, ratio, (ArrangementAlignment)ChildAlignmentPolicy);

        // determine x-coordinate of hub point for centered root placement
        double centerHubX;
        switch (RootPlacement) {
          case RootPlacementPolicy.Center:
            // ComputeCenterBusXCoordinate may shift the boxes and rewrite childrenBoundingBox, so
            // it runs before any shape is positioned from them.
            centerHubX = ComputeCenterBusXCoordinate(isHorizontal, boundingBoxes, childrenBoundingBox, ratio, (ArrangementAlignment)ChildAlignmentPolicy);
            break;
          default:
            centerHubX = 0;
            break;
        }

        // reposition the whole subgroup so that it fits best relative to localRoot
        double subtreeOffsetX, subtreeOffsetY;
        if (isHorizontal) {
          // The root's bottom is placed rootOffsetY above the children box's top. For X: Center
          // aligns the root's center with the box center. Corner puts the root's right edge
          // rootOffsetX left of the box. CornerCompact puts the root's left edge there, so the
          // root extends over the box.
          subtreeOffsetY = -rootShape.MaxY + childrenBoundingBox.Y - rootOffsetY;
          switch (RootPlacement) {
            case RootPlacementPolicy.Center:
              subtreeOffsetX = (-rootShape.MinX - rootShape.MaxX) * 0.5 + childrenBoundingBox.X + childrenBoundingBox.Width * 0.5;
              break;
            default:
            // default shares Corner's branch, so undefined policies behave like Corner.
            case RootPlacementPolicy.Corner:
              subtreeOffsetX = -rootShape.MaxX + childrenBoundingBox.X - rootOffsetX;
              break;
            case RootPlacementPolicy.CornerCompact:
              subtreeOffsetX = -rootShape.MinX - rootOffsetX + childrenBoundingBox.X;
              break;
          }
        } else {
          // This is the same placement in the rotated frame: the box's Y supplies the X limit, and
          // its X range supplies the Y position.
          subtreeOffsetX = -rootShape.MaxX + childrenBoundingBox.Y - rootOffsetX;
          switch (RootPlacement) {
            case RootPlacementPolicy.Center:
              subtreeOffsetY = (-rootShape.MinY - rootShape.MaxY) * 0.5 + childrenBoundingBox.X + childrenBoundingBox.Width * 0.5;
              break;
            default:
            case RootPlacementPolicy.Corner:
              subtreeOffsetY = -rootShape.MaxY + childrenBoundingBox.X - rootOffsetY;
              break;
            case RootPlacementPolicy.CornerCompact:
              subtreeOffsetY = -rootShape.MinY - rootOffsetY + childrenBoundingBox.X;
              break;
          }
        }
        rootShape.Move(subtreeOffsetX, subtreeOffsetY);

        // move child placements to their positions and reroute edges
        index = 0;
        // Edges are walked in the same order as when the boxes were built, so the index pairs each
        // child with its own box.
        for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
          Node child = edge.Target;

          SubtreeShape shape = QuerySubtreeShape(child);
          MutableRectangle rect = boundingBoxes[index++];
          if (isHorizontal) {
            // The shape's min corner moves to its box corner plus the child offsets; the vertical
            // branch takes X from rect.Y and Y from rect.X.
            shape.Move(-shape.MinX + rect.X + childOffsetX, -shape.MinY + rect.Y + childOffsetY);
          } else {
            shape.Move(-shape.MinX + rect.Y + childOffsetX, -shape.MinY + rect.X + childOffsetY);
          }

          if (RootPlacement == RootPlacementPolicy.CornerCompact) {
            if (isHorizontal) {
              // The source port offset along the row axis becomes min(−half the root size + root
              // offset, 0). For example, root width 60 with rootOffsetX 20 gives −10, while
              // rootOffsetX 40 would give +10, which is clamped to 0.
              double offset = Math.Min(-0.5 * edge.Source.Layout.Width + rootOffsetX, 0);
              edge.SourcePortOffset = new PointD(offset, edge.SourcePortOffset.Y);
            } else {
              double offset = Math.Min(-0.5 * edge.Source.Layout.Height + rootOffsetY, 0);
              edge.SourcePortOffset = new PointD(edge.SourcePortOffset.X, offset);
            }
          }

          edge.ClearBends();
          // Hub routing applies only under Center, for a child whose box is not level with the
          // children box's top and whose edge does not already leave at the hub. Such an edge goes
          // to the top line, along it to the hub, along the hub to the child's row, and then
          // across to its connector.
          if (RootPlacement == RootPlacementPolicy.Center && !NodeShapesOnSameLayer(rect, childrenBoundingBox) && !AlreadyOnHub(edge, centerHubX, isHorizontal)) {
            if (isHorizontal) {
              edge.AddBend(edge.SourcePortLocation.X, childrenBoundingBox.Y, null, RelativePosition.After);
              edge.AddBend(centerHubX, childrenBoundingBox.Y, null, RelativePosition.After);
              edge.AddBend(centerHubX, rect.Y, null, RelativePosition.After);
              edge.AddBend(shape.ConnectorX, rect.Y, null, RelativePosition.After);
            } else {
              edge.AddBend(childrenBoundingBox.Y, edge.SourcePortLocation.Y, null, RelativePosition.After);
              edge.AddBend(childrenBoundingBox.Y, centerHubX, null, RelativePosition.After);
              edge.AddBend(rect.Y, centerHubX, null, RelativePosition.After);
              edge.AddBend(rect.Y, shape.ConnectorY, null, RelativePosition.After);
            }
          } else {
            // Otherwise the edge gets two bends: straight from the source port to the child's row,
            // then across to the connector.
            if (isHorizontal) {
              edge.AddBend(edge.SourcePortLocation.X, rect.Y, null, RelativePosition.After);
              edge.AddBend(shape.ConnectorX, rect.Y, null, RelativePosition.After);
            } else {
              edge.AddBend(rect.Y, edge.SourcePortLocation.Y, null, RelativePosition.After);
              edge.AddBend(rect.Y, shape.ConnectorY, null, RelativePosition.After);
            }
          }

          // The edge's target points and segments are added to the child shape before that shape
          // is merged into the root shape.
          shape.AppendTargetPoints(edge);
          shape.AddEdgeSegments(graph, edge);
          rootShape.MergeWith(shape);
        }
      }

      // append target points to root
      if (localRoot.InDegree > 0) {
        // Only the first in-edge is used; a root without in-edges gets no target point.
        PointD tp = localRoot.FirstInEdge.TargetPortLocation;
        rootShape.AddTargetPoint(tp.X, tp.Y);
        rootShape.UpdateConnectorShape();
      }

      return rootShape;
    }

    [CanBeNull]
    private SubtreeShape QuerySubtreeShape([NotNull] Node node) {
      return subtreeShapes[node];
    }

    [CanBeNull]
    private SubtreeShape QueryNodeShape([NotNull] Node node) {
      return nodeShapes[node];
    }


    private bool ProbablyBestIsHorizontal([NotNull] Node localRoot) {
      // Arranges the unrotated boxes with the plain ratio, then compares the area with the
      // children box's width and height added as arranged against the area with them swapped.
      // Example: root 40×20, both distances 40 and a children box of 200×100 give 280×160 = 44800
      // against 180×260 = 46800, so horizontal wins; ties also choose horizontal.
      MutableRectangle[] boundingBoxes = new MutableRectangle[localRoot.OutDegree];
      MutableRectangle childBoundingBox = new MutableRectangle(0, 0, 0, 0);
      int index = 0;
      for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
        Node targetNode = edge.Target;

        RectD childShapeBounds = QuerySubtreeShape(targetNode).Bounds;
        boundingBoxes[index++] = new MutableRectangle(0, 0, childShapeBounds.Width + HorizontalDistance, childShapeBounds.Height + VerticalDistance);
      }
      RectangleArrangement.cXtF(boundingBoxes, childBoundingBox, AspectRatio, (ArrangementAlignment)ChildAlignmentPolicy);

      double horizontalArea = (localRoot.Layout.Width + HorizontalDistance + childBoundingBox.Width) * (localRoot.Layout.Height + VerticalDistance + childBoundingBox.Height);
      double verticalArea = (localRoot.Layout.Width + HorizontalDistance + childBoundingBox.Height) * (localRoot.Layout.Height + VerticalDistance + childBoundingBox.Width);
      return horizontalArea <= verticalArea;
    }

    private double ComputeCenterBusXCoordinate(bool isHorizontal, [NotNull] MutableRectangle[] boundingBoxes, [NotNull] MutableRectangle childrenBoundingBox, double aspectRatio, ArrangementAlignment childAlignmentPolicy) {
      // With at most one box, or with every box at the same Y within 0.001, the hub is 0 and the
      // boxes stay as arranged.
      if (AllOnSameLayer(boundingBoxes)) {
        return 0;
      }

      double childBoundingBoxCenterX = childrenBoundingBox.GetCenterX();
      ArrayList<MutableRectangle> leadingChildNV = new ArrayList<MutableRectangle>();
      ArrayList<MutableRectangle> trailingChildNV = new ArrayList<MutableRectangle>();
      foreach (MutableRectangle childBoundingBox in boundingBoxes) {
        // Boxes whose center is at or left of the overall center go to the leading set; the rest
        // go to the trailing set.
        if (childBoundingBox.GetCenterX() <= childBoundingBoxCenterX) {
          leadingChildNV.Append(childBoundingBox);
        } else {
          trailingChildNV.Append(childBoundingBox);
        }
      }

      // With no leading boxes, the children box grows left by half the spacing and the hub is its
      // new left edge: X 100 with spacing 40 becomes X 80, hub 80.
      if (leadingChildNV.Size() == 0) {
        double offset = isHorizontal ? 0.5 * HorizontalDistance : 0.5 * VerticalDistance;
        childrenBoundingBox.X -= offset;
        childrenBoundingBox.Width += offset;
        return childrenBoundingBox.X;
      }
      if (trailingChildNV.Size() == 0) {
        // With no trailing boxes, the box grows right by half the spacing and the hub is its old
        // right edge.
        double offset = isHorizontal ? 0.5 * HorizontalDistance : 0.5 * VerticalDistance;
        childrenBoundingBox.Width += offset;
        return childrenBoundingBox.GetMaxX() - offset;
      }

      // Each set is rearranged separately, using half the ratio.
      double ratio = 0.5 * aspectRatio;
      // recompute bounding boxes for disjoint leading and trailing child node sets
      MutableRectangle leadingBoundingBox = new MutableRectangle();
      RectangleArrangement.cXtF(leadingChildNV.p3v(), leadingBoundingBox, ratio, childAlignmentPolicy);
      MutableRectangle trailingBoundingBox = new MutableRectangle();
      RectangleArrangement.cXtF(trailingChildNV.p3v(), trailingBoundingBox, ratio, childAlignmentPolicy);

      // Leading boxes shift by minus the leading group's max X, which puts that group's right edge
      // at 0, the hub value returned. Trailing boxes shift by the trailing group's X, and
      // vertically so that their group's top meets the leading group's top.
      double leadingOffsetX = -leadingBoundingBox.GetMaxX();
      double trailingOffsetX = trailingBoundingBox.X;
      double offsetY = leadingBoundingBox.Y - trailingBoundingBox.Y;

      // reposition child node shapes according to their subsets
      List<MutableRectangle>.Enumerator children = leadingChildNV.L3U();
      try {
        while (children.MoveNext()) {
          children.Current.X += leadingOffsetX;
        }
      } finally {
        children.Dispose();
      }
      children = trailingChildNV.L3U();
      try {
        while (children.MoveNext()) {
          MutableRectangle child = children.Current;
          child.X += trailingOffsetX;
          child.Y += offsetY;
        }
      } finally {
        children.Dispose();
      }

      // remember new bounding box of all child node shapes
      childrenBoundingBox.X = leadingBoundingBox.X + leadingOffsetX;
      childrenBoundingBox.Y = leadingBoundingBox.Y;
      childrenBoundingBox.Width = leadingBoundingBox.Width + trailingBoundingBox.Width;
      childrenBoundingBox.Height = Math.Max(leadingBoundingBox.Height, trailingBoundingBox.Height);
      return 0;
    }

    private bool AllOnSameLayer([NotNull] MutableRectangle[] boundingBoxes) {
      if (boundingBoxes.Length <= 1) {
        return true;
      }

      double y = boundingBoxes[0].Y;
      // Every box is compared against the first box's Y, with a tolerance of 0.001.
      return !boundingBoxes.Any(rect => Math.Abs(rect.Y - y) > 0.001);
    }

    private static bool NodeShapesOnSameLayer(MutableRectangle a, MutableRectangle b) {
      return Math.Abs(a.Y - b.Y) <= 0.001;
    }

    private static bool AlreadyOnHub(Edge edge, double centerHubX, bool isHorizontal) {
      // Compares the source port coordinate along the row axis (X when horizontal, Y when
      // vertical) with the hub.
      return Math.Abs((isHorizontal ? edge.SourcePortLocation.X : edge.SourcePortLocation.Y) - centerHubX) < 0.001;
    }

    /// <summary>
    /// Gets or sets the child arrangement policy.
    /// </summary>
    public ChildArrangementPolicy ChildArrangement {
      get {
        return previousArrangement;
      }
      set {
        this.previousArrangement = value;
      }
    }

    /// <summary>
    /// Gets or sets the vertical distance between child nodes.
    /// </summary>
    public double VerticalDistance {
      get {
        return verticalDistance;
      }
      set {
        // Zero is allowed; only negative distances throw.
        if (value < 0) {
          throw new ArgumentException();
        }
        verticalDistance = value;
      }
    }

    /// <summary>
    /// Gets or sets the horizontal distance between two children nodes.
    /// </summary>
    public double HorizontalDistance {
      get {
        return horizontalDistance;
      }
      set {
        if (value < 0) {
          throw new ArgumentException();
        }
        horizontalDistance = value;
      }
    }

    /// <summary>
    /// Gets or sets the aspect ratio for tweaking the layout of the children nodes.
    /// </summary>
    public double AspectRatio {
      get {
        return aspectRatio;
      }
      set {
        // The value must be strictly positive because vertical arrangement uses its reciprocal.
        if (value <= 0) {
          throw new ArgumentException();
        }
        aspectRatio = value;
      }
    }

    /// <summary>
    /// The policy how the children are aligned in their layer.
    /// </summary>
    public AspectRatioChildAlignmentPolicy ChildAlignmentPolicy {
      get {
        return previousAlignment;
      }
      set {
        this.previousAlignment = value;
      }
    }

    /// <summary>
    /// Gets or sets the root placement policy.
    /// </summary>
    public RootPlacementPolicy RootPlacement {
      get {
        return rootPlacement;
      }
      set {
        this.rootPlacement = value;
      }
    }

    /// <summary>
    /// Length kept clear on the root side of the root-to-children gap; it feeds rootOffsetX or
    /// rootOffsetY.
    /// </summary>
    public double MinimumFirstSegmentLength {
      get {
        return minimumFirstSegmentLength;
      }
      set {
        if (value < 0) {
          throw new ArgumentException("Minimum first segment length must not be negative");
        }
        minimumFirstSegmentLength = value;
      }
    }

    /// <summary>
    /// Length kept clear on the child side of that gap; it feeds childOffsetX or childOffsetY.
    /// </summary>
    public double MinimumLastSegmentLength {
      get {
        return minimumLastSegmentLength;
      }
      set {
        if (value < 0) {
          throw new ArgumentException("Minimum last segment length must not be negative");
        }
        minimumLastSegmentLength = value;
      }
    }
    [NotNull]
    public Comparison<Edge> CreateFromSketchComparison() {
      // The comparer receives true only for Vertical arrangement.
      return new SingleLayerSubtreePlacer.PositionComparer(ChildArrangement == ChildArrangementPolicy.Vertical).Compare;
    }

    [NotNull]
    public object Clone() {
      // This is a shallow copy: the mapper and graph fields are copied too, but PlaceSubtree
      // resets them to null after each call.
      return MemberwiseClone();
    }
  }
}

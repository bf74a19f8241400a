/*
 * Holds per-node settings for the hierarchical layout: minimum layer height and distance, tabular
 * group child spacing, a grid reference point, border-to-port gap ratio, minimum port distance,
 * port assignment mode and layer alignment. Setters throw ArgumentException for negative values,
 * and LayerAlignment also throws for values outside 0 to 1. GetTransformedGridReference turns the
 * stored reference into layout coordinates for a given orientation and mirroring.
 */
using System;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Hierarchical
{
  public sealed class HierarchicalLayoutNodeDescriptor
  {
    private double minHeight;
    private double minDist = 5.0;
    private double tabularGroupChildDistance;
    private PointD gridReference;
    private double border2PortGapRatio = 0.5;
    /// <summary>
    /// Starts at -1. Unlike the other setters, its setter accepts any value, including negatives.
    /// </summary>
    private double minPortDist = -1.0;
    private PortAssignmentMode portAssignment;
    /// <summary>
    /// Defaults to 0.5 and must stay within 0 to 1 inclusive.
    /// </summary>
    private double layerAlignment = 0.5;

    /// <summary>
    /// The grid reference starts at the origin, so the transform below returns zero offsets until
    /// it is set.
    /// </summary>
    public HierarchicalLayoutNodeDescriptor() => GridReference = PointD.Origin;

    public double BorderToPortGapRatio
    {
      get => border2PortGapRatio;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Border gap ratio must be non-negative: " + value);
        border2PortGapRatio = value;
      }
    }

    public double MinimumPortDistance
    {
      get => minPortDist;
      set => minPortDist = value;
    }

    public double LayerAlignment
    {
      get => layerAlignment;
      set
      {
        if (value < 0.0 || value > 1.0)
          throw new ArgumentException();
        layerAlignment = value;
      }
    }

    public double MinimumLayerHeight
    {
      get => minHeight;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum height must be non-negative: " + value);
        minHeight = value;
      }
    }

    public double MinimumDistance
    {
      get => minDist;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Minimum distance must be non-negative: " + value);
        minDist = value;
      }
    }

    public double TabularGroupChildDistance
    {
      get => tabularGroupChildDistance;
      set
      {
        if (value < 0.0)
          throw new ArgumentException("Table group node distance must not be negative.");
        tabularGroupChildDistance = value;
      }
    }

    public PointD GridReference
    {
      get => gridReference;
      set => gridReference = value;
    }

    /// <summary>
    /// Each orientation maps (x, y) by swapping and negating axes, and that orientation's mirror
    /// flag flips the sign of the resulting x. For reference (3, 5): top-to-bottom gives (3, 5), or
    /// (-3, 5) mirrored; bottom-to-top gives (-3, -5), or (3, -5) mirrored; left-to-right gives
    /// (-5, 3), or (5, 3) mirrored; right-to-left gives (5, -3), or (-5, -3) mirrored. Any other
    /// orientation returns the reference unchanged.
    /// </summary>
    internal PointD GetTransformedGridReference(LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      PointD gridReference = GridReference;
      switch (orientation)
      {
        case LayoutOrientation.TopToBottom:
          if ((mirroredOrientations & MirroredOrientations.TopToBottom) != 0)
            return new PointD(-gridReference.X, gridReference.Y);
          return gridReference;
        case LayoutOrientation.BottomToTop:
          if ((mirroredOrientations & MirroredOrientations.BottomToTop) != 0)
            return new PointD(gridReference.X, -gridReference.Y);
          return new PointD(-gridReference.X, -gridReference.Y);
        case LayoutOrientation.LeftToRight:
          if ((mirroredOrientations & MirroredOrientations.LeftToRight) != 0)
            return new PointD(gridReference.Y, gridReference.X);
          return new PointD(-gridReference.Y, gridReference.X);
        case LayoutOrientation.RightToLeft:
          if ((mirroredOrientations & MirroredOrientations.RightToLeft) != 0)
            return new PointD(-gridReference.Y, -gridReference.X);
          return new PointD(gridReference.Y, -gridReference.X);
        default:
          return gridReference;
      }
    }

    public PortAssignmentMode PortAssignment
    {
      get => portAssignment;
      set => portAssignment = value;
    }
  }
}

namespace Demo.jalsaTro.Layout.Hierarchical
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  #region OrientationHelper

  /// <summary>
  /// Utility class for orientation-dependent conversion of coordinates and rectangles.
  /// </summary>
  internal sealed class OrientationHelper
  {
    /// <summary>
    /// Backup of the absolute-coordinate mapper, held only between Setup and Restore; it stays null
    /// when the orientation is top-to-bottom or the context has no such data.
    /// </summary>
    private IMapper<Node, IRectangle> originalAlternativeGroupBoundsData;
    private IMapper<Edge, IEnumerable<PointD>> originalAlternativeEdgePathData;

    /// <summary>
    /// Sets up this OrientationHelper to perform coordinate conversions.
    /// </summary>
    internal void Setup(LayoutGraph graph, LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      // Top-to-bottom is the identity mapping, so nothing is wrapped and Restore then has nothing
      // to put back.
      if (orientation != LayoutOrientation.TopToBottom)
      {
        // NOTE: The data provided by the HierarchicalLayouter is always given in absolute coordinates.
        // During orientation-dependent native coordinate operations, it's no longer usable. However, we only need 
        // it to get the group node bounds (and possibly alternative edge paths) which are only used once while this
        // layouter is active.
        // We therefore keep a backup of this data and replace the data provided to the HierarchicalLayouter with 
        // orientation-dependent data.
        // When this layouter has run, the keys are set again to the backups, so any following algorithms can use
        // the expected absolute data.

        // Deal with alternative group bounds
        originalAlternativeGroupBoundsData = graph.Context.GetItemData(HierarchicalLayout.AlternativeGroupBoundsDataKey);

        if (originalAlternativeGroupBoundsData != null)
        {
          // The replacement converts lazily on each lookup and reads through the backup, so the
          // backup must stay registered elsewhere until Restore.
          graph.Context.AddItemData(HierarchicalLayout.AlternativeGroupBoundsDataKey,
            new DataGetter<Node, IRectangle>(node =>
            {
              var original = originalAlternativeGroupBoundsData[node];
              // if the node has alternative data, we need to convert it.
              if (original != null)
              {
                return AdaptBounds(original, orientation, mirroredOrientations);
              } else
              {
                // Nodes without alternative bounds must keep mapping to null so consumers can tell
                // them apart from converted bounds.
                return null;
              }
            }));
        }

        // Deal with alternative edge path data
        originalAlternativeEdgePathData = graph.Context.GetItemData(HierarchicalLayout.AlternativeEdgePathDataKey);
        if (originalAlternativeEdgePathData != null)
        {
          graph.Context.AddItemData(HierarchicalLayout.AlternativeEdgePathDataKey,
            new DataGetter<Edge, IEnumerable<PointD>>(edge =>
            {
              var original = originalAlternativeEdgePathData[edge];
              if (original != null)
              {
                // The converted path is materialized into a list, so each lookup builds a new
                // list.
                return AdaptPoints(original, orientation, mirroredOrientations);
              } else
              {
                return null;
              }
            }));
        }
      }
    }

    /// <summary>
    /// Restores the original coordinate system. Must only be called after <see cref="Setup"/> has been called before.
    /// </summary>
    internal void Restore(LayoutGraph graph)
    {
      // Restore puts back exactly what Setup replaced; without it later algorithms would read
      // rotated data under the absolute key.
      if (originalAlternativeGroupBoundsData != null)
      {
        graph.Context.AddItemData(HierarchicalLayout.AlternativeGroupBoundsDataKey, originalAlternativeGroupBoundsData);
      }

      if (originalAlternativeEdgePathData != null)
      {
        graph.Context.AddItemData(HierarchicalLayout.AlternativeEdgePathDataKey, originalAlternativeEdgePathData);
      }
    }

    /// <summary>
    /// Rotates coordinates according to the effective orientation.
    /// </summary>
    internal static PointD AdaptCoordinates(double x, double y, LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      // Mirroring flips the sign of one axis relative to the unmirrored mapping of the same
      // orientation. For example, with LeftToRight the point (2, 5) becomes (-5, 2) unmirrored and
      // (5, 2) mirrored.
      if (IsMirrored(orientation, mirroredOrientations))
      {
        switch (orientation)
        {
          case LayoutOrientation.TopToBottom:
            return new PointD(-x, y);
          case LayoutOrientation.LeftToRight:
            return new PointD(y, x);
          case LayoutOrientation.RightToLeft:
            return new PointD(-y, -x);
          case LayoutOrientation.BottomToTop:
            return new PointD(x, -y);
          default:
            throw new InvalidOperationException("Illegal orientation");
        }
      } else
      {
        switch (orientation)
        {
          case LayoutOrientation.TopToBottom:
            return new PointD(x, y);
          case LayoutOrientation.LeftToRight:
            return new PointD(-y, x);
          case LayoutOrientation.RightToLeft:
            return new PointD(y, -x);
          case LayoutOrientation.BottomToTop:
            return new PointD(-x, -y);
          default:
            throw new InvalidOperationException("Illegal orientation");
        }
      }
    }

    private static RectD AdaptBounds(IRectangle bounds, LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      // The center is rotated rather than the corner, because after a quarter turn the old
      // top-left corner is no longer the new top-left.
      var c = AdaptCoordinates(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5, orientation, mirroredOrientations);
      double w, h;
      // Horizontal orientations are quarter turns, so width and height swap; vertical ones are
      // half turns or mirrors that keep them. For example, a 40x10 box becomes 10x40 for
      // LeftToRight.
      if (orientation == LayoutOrientation.LeftToRight || orientation == LayoutOrientation.RightToLeft)
      {
        w = bounds.Height;
        h = bounds.Width;
      } else
      {
        w = bounds.Width;
        h = bounds.Height;
      }
      var result = new RectD(c.X - w * 0.5, c.Y - h * 0.5, w, h);
      return result;
    }

    private static IEnumerable<PointD> AdaptPoints(IEnumerable<PointD> points, LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      return points.Select(point => AdaptCoordinates(point.X, point.Y, orientation, mirroredOrientations)).ToList();
    }

    private static bool IsMirrored(LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      return new OrientationStage { MirroredOrientations = mirroredOrientations }.IsMirrored(orientation);
    }
  }

  #endregion
}

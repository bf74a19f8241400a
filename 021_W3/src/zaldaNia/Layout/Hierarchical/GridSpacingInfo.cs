// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>The grid spacing of a run together with the orientation it applies in.</summary>
  public partial class GridSpacingInfo
  {
    internal GridSpacingInfo(double gridSpacing, LayoutOrientation orientation, MirroredOrientations mirroredOrientations)
    {
      GridSpacing = gridSpacing;
      Orientation = orientation;
      MirroredOrientations = mirroredOrientations;
    }

    internal double GridSpacing { get; }

    internal LayoutOrientation Orientation { get; }

    internal MirroredOrientations MirroredOrientations { get; }
  }
}

// Data keys that zaldaNia/Layout/OrientationStage.cs takes from the library's key registry.
using EdgeLabelPreferredPlacement = zaldaNia.Layout.EdgeLabelPreferredPlacement;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind OrientationStageKey.</summary>
    internal static readonly ValueDataKey<OrientationStage> xXgc = new ValueDataKey<OrientationStage>("bXdP.xXgc");
  }
}

// Data keys that W3/EdgeLabelOrientationSupport.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind OrientationStageKey.</summary>
    internal static readonly ValueDataKey<OrientationStage> kXWm = new ValueDataKey<OrientationStage>("bXdP.kXWm");
  }
}

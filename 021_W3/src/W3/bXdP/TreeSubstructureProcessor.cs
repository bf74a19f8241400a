// Data keys that W3/TreeSubstructureProcessor.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind orientationStageKey.</summary>
    internal static readonly ValueDataKey<OrientationStage> pXgV = new ValueDataKey<OrientationStage>("bXdP.pXgV");
  }
}

// Data keys that zaldaNia/Layout/Orthogonal/OrthogonalLayout.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind SketchNodeMarkDataKey.</summary>
    internal static readonly NodeDataKey<bool> HX7g = new NodeDataKey<bool>("bXdP.HX7g");
    /// <summary>The key behind SketchEdgeMarkDataKey.</summary>
    internal static readonly EdgeDataKey<bool> aX72 = new EdgeDataKey<bool>("bXdP.aX72");
    /// <summary>The key behind EdgeDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<OrthogonalLayoutEdgeDescriptor> FX7d = new EdgeDataKey<OrthogonalLayoutEdgeDescriptor>("bXdP.FX7d");
    /// <summary>The key behind EdgeOrientationDataKey.</summary>
    internal static readonly EdgeDataKey<double?> eX7W = new EdgeDataKey<double?>("bXdP.eX7W");
    /// <summary>The key behind EdgeCrossingCostDataKey.</summary>
    internal static readonly EdgeDataKey<double> gXgz = new EdgeDataKey<double>("bXdP.gXgz");
    /// <summary>The key behind EdgeBendCostDataKey.</summary>
    internal static readonly EdgeDataKey<double> VXg4 = new EdgeDataKey<double>("bXdP.VXg4");
  }
}

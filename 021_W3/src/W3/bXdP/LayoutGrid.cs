// Data keys that zaldaNia/Layout/Grid/LayoutGrid.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LayoutGridCellDescriptorDataKey.</summary>
    internal static readonly NodeDataKey<LayoutGrid.CellDescriptor> qXWP = new NodeDataKey<LayoutGrid.CellDescriptor>("bXdP.qXWP");
  }
}

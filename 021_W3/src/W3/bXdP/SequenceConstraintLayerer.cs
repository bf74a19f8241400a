// Data keys that W3/SequenceConstraintLayerer.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LayersKey.</summary>
    internal static readonly ValueDataKey<IReadOnlyList<HierarchicalLayoutLayer>> aXWp = new ValueDataKey<IReadOnlyList<HierarchicalLayoutLayer>>("bXdP.aXWp");
  }
}

// Data keys that zaldaNia/Layout/Tree/CompactSubtreePlacer.cs takes from the library's key registry.
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind StrategyMementoDataKey.</summary>
    internal static readonly NodeDataKey<object> xXXE = new NodeDataKey<object>("bXdP.xXXE");
    /// <summary>The key behind ltY.</summary>
    internal static readonly ValueDataKey<TreeLayout> jXXA = new ValueDataKey<TreeLayout>("bXdP.jXXA");
  }
}

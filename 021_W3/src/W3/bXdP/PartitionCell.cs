// Data keys that zaldaNia/Layout/Router/PartitionCell.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind IntersectingNodesKey.</summary>
    internal static readonly ValueDataKey<IList<Node>> dX7V = new ValueDataKey<IList<Node>>("bXdP.dX7V");
    /// <summary>The key behind NodesInNodeToEdgeDistanceKey.</summary>
    internal static readonly ValueDataKey<IList<Node>> vX7h = new ValueDataKey<IList<Node>>("bXdP.vX7h");
    /// <summary>The key behind NodeLabelsKey.</summary>
    internal static readonly ValueDataKey<IList<NodeLabel>> XX7k = new ValueDataKey<IList<NodeLabel>>("bXdP.XX7k");
    /// <summary>The key behind PrimaryValuesKey.</summary>
    internal static readonly ValueDataKey<IList<double>> JX7q = new ValueDataKey<IList<double>>("bXdP.JX7q");
    /// <summary>The key behind ObjectsKey.</summary>
    internal static readonly ValueDataKey<IList<object>> yX7c = new ValueDataKey<IList<object>>("bXdP.yX7c");
    /// <summary>The key behind SecondaryValuesKey.</summary>
    internal static readonly ValueDataKey<IList<double>> VX79 = new ValueDataKey<IList<double>>("bXdP.VX79");
    /// <summary>The key behind LayoutGridInfoKey.</summary>
    internal static readonly ValueDataKey<GridCellPartitioner.CellData> pX7p = new ValueDataKey<GridCellPartitioner.CellData>("bXdP.pX7p");
  }
}

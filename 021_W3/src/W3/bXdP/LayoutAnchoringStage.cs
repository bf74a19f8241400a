// Data keys that zaldaNia/Layout/LayoutAnchoringStage.cs takes from the library's key registry.
using LayoutGrid = zaldaNia.Layout.Grid.LayoutGrid;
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
    /// <summary>The key behind NodeAnchoringPolicyDataKey.</summary>
    internal static readonly NodeDataKey<LayoutAnchoringPolicy> gXWu = new NodeDataKey<LayoutAnchoringPolicy>("bXdP.gXWu");
    /// <summary>The key behind EdgeAnchoringPolicyDataKey.</summary>
    internal static readonly EdgeDataKey<LayoutAnchoringPolicy> OXW1 = new EdgeDataKey<LayoutAnchoringPolicy>("bXdP.OXW1");
    /// <summary>The key behind NodeLabelAnchoringPolicyDataKey.</summary>
    internal static readonly NodeLabelDataKey<LayoutAnchoringPolicy> TXWl = new NodeLabelDataKey<LayoutAnchoringPolicy>("bXdP.TXWl");
    /// <summary>The key behind EdgeLabelAnchoringPolicyDataKey.</summary>
    internal static readonly EdgeLabelDataKey<LayoutAnchoringPolicy> AXWY = new EdgeLabelDataKey<LayoutAnchoringPolicy>("bXdP.AXWY");
  }
}

// Data keys that zaldaNia/Layout/AlignmentStage.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind SnapOffsetDataKey.</summary>
    internal static readonly NodeDataKey<IPoint> BXdV = new NodeDataKey<IPoint>("bXdP.BXdV");
    /// <summary>The key behind PrimaryIndexDataKey.</summary>
    internal static readonly NodeDataKey<int> NXdh = new NodeDataKey<int>("bXdP.NXdh");
    /// <summary>The key behind SecondaryIndexDataKey.</summary>
    internal static readonly NodeDataKey<int> DXdp = new NodeDataKey<int>("bXdP.DXdp");
  }
}

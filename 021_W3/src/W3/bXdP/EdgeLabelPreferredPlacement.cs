// Data keys that zaldaNia/Layout/EdgeLabelPreferredPlacement.cs takes from the library's key registry.
using System.Globalization;
using System.Text;
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeLabelPreferredPlacementDataKey.</summary>
    internal static readonly EdgeLabelDataKey<EdgeLabelPreferredPlacement> TXWA = new EdgeLabelDataKey<EdgeLabelPreferredPlacement>("bXdP.TXWA");
  }
}

// Data keys that zaldaNia/Layout/Tree/AssistantSubtreePlacer.cs takes from the library's key registry.
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind AssistantNodeDataKey.</summary>
    internal static readonly NodeDataKey<bool> kXXm = new NodeDataKey<bool>("bXdP.kXXm");
  }
}

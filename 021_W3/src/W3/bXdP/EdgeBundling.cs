// Data keys that zaldaNia/Layout/EdgeBundling.cs takes from the library's key registry.
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeBundleDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<EdgeBundleDescriptor> eXWL = new EdgeDataKey<EdgeBundleDescriptor>("bXdP.eXWL");
  }
}

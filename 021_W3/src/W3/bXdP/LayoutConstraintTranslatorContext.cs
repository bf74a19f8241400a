// Data keys that W3/LayoutConstraintTranslatorContext.cs takes from the library's key registry.
using System.Linq;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LgLl.</summary>
    internal static readonly ValueDataKey<System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>> yXgA = new ValueDataKey<System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>>("bXdP.yXgA");
  }
}

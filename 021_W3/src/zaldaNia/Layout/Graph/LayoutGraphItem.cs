using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph {
  /// <summary>
  /// Holds the owning graph, a mark and the per-item data slots sized by the graph on creation.
  /// </summary>
  public abstract class LayoutGraphItem : LayoutGraphItemBase {
    /// <summary>
    /// Returns the <see cref="LayoutGraph"/> this item belongs to or <c>null</c> if its not in any graph.
    /// </summary>
    internal LayoutGraph ownerGraph;
    internal int rawIndex;
    internal int Mark;
    internal object[] MapValues;

    internal LayoutGraphItem( LayoutGraph graph, int infoSize ) {
      ownerGraph = graph;
      MapValues = new object[infoSize];
    }
  }

  /// <summary>
  /// Base class for <see cref="LayoutGraphItem"/>.
  /// </summary>
  /// <remarks>
  /// Contains generic layout data and internal administrative information of a layout graph for example for topology management.
  /// </remarks>
  public abstract class LayoutGraphItemBase : ITagOwner {
    /// <summary>
    /// Links in the owning graph's doubly linked item list.
    /// </summary>
    internal LayoutGraphItemBase PreviousItem;
    internal LayoutGraphItemBase NextItem;
    private object _tag;

    internal LayoutGraphItemBase() { }

    public object Tag {
      get {
        return _tag;
      }
      set {
        _tag = value;
      }
    }
  }
}

using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Provides access to data associated with a <see cref="LayoutGraph"/>'s <see cref="Node">nodes</see>, <see cref="Edge">edges</see> and <see cref="NodeLabel">node labels</see>.
  /// </summary>
  /// <remarks>
  /// Objects of this class represent keys for an extensible node, edge and node label data storage mechanism associated
  /// with the owning <see cref="LayoutGraph"/>.
  /// To associate a value of type <i>V</i> with each node (or with a subset of the nodes), first
  /// create an instance <i>key</i> of this type <c>ValueDataKey&lt;V&gt;</c>.
  ///
  /// You can register an existing instance of <see cref="IValueDataMap{TItem, TValue}"/> with
  /// <see cref="LayoutGraph.AddNodeData{TValue}(ValueDataKey{TValue},IValueDataMap{Node,TValue})"/>.
  /// Then, querying and modifying the values associated with
  /// a node <i>node</i> can be done with the
  /// <see langword="this"/> indexer of the associated generic interface <see cref="IValueDataMap{TItem,TValue}"/>.
  ///
  /// However, in most cases, it may be easier to use the <i>default mapper</i>,
  /// a mechanism where a data map is internally instantiated automatically once a node is associated
  /// via a call to <see cref="LayoutGraph.SetNodeData{TValue}(Node,ValueDataKey{TValue},TValue)"/>.
  /// This mapper can be retrieved using <see cref="LayoutGraph.GetNodeData{TValue}(ValueDataKey{TValue})"/>;
  /// </remarks>
  /// <typeparam name="TValue">The type of the data value</typeparam>
  public sealed class ValueDataKey<TValue> : DataKey<TValue>
  {
    /// <summary>Initializes a new instance</summary>
    /// <remarks>
    /// Each generated <see cref="ValueDataKey{T}"/> instance is assigned a unique ID.
    /// For some implementations it may be necessary to manually specify an ID.
    /// This may be done using the parameter <see cref="DataKey{TValue}.Id"/>.
    /// </remarks>
    /// <param name="id">The optional ID to assign.</param>
    public ValueDataKey([CanBeNull]string id = null) : base(id, default(TValue)) { }
  }
}

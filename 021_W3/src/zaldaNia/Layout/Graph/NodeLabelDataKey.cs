using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Provides access to data associated with a <see cref="LayoutGraph"/>'s <see cref="NodeLabel">node labels</see>.
  /// </summary>
  /// <typeparam name="TValue">The type of the data value that can be stored.
  /// This should be a reference type or a nullable type to take advantage of the fallback mechanism.
  /// </typeparam>
  /// <remarks>
  /// Objects of this class represent keys for an extensible node data storage mechanism associated
  /// with the owning <see cref="LayoutGraph"/>.
  /// To associate a value of type <i>V</i> with each node label (or with a subset of the node labels), first
  /// create an instance <i>key</i> of this type <c>NodeLabelDataKey&lt;V&gt;</c>.
  ///
  /// You can register an existing instance of <see cref="IDataMap{TItem,TValue}"/> with
  /// <see cref="LayoutGraph.AddNodeLabelData{TValue}(NodeLabelDataKey{TValue},IDataMap{NodeLabel,TValue})"/>.
  /// Then, querying and modifying the values associated with
  /// a label <i>label</i> can be done with the
  /// <see langword="this"/> indexer of the associated generic interface <see
  /// cref="IDataMap{TItem,TValue}"/>.
  ///
  /// However, in most cases, it may be easier to use the <i>default mapper</i>,
  /// a mechanism where a data map is internally instantiated automatically once a label is associated
  /// via a call to <see cref="LayoutGraph.SetNodeLabelData{TValue}(NodeLabel,NodeLabelDataKey{TValue},TValue)"/>.
  /// This mapper can be retrieved using <see cref="LayoutGraph.GetNodeLabelData{TValue}(NodeLabelDataKey{TValue})"/>;
  /// </remarks>
  public sealed class NodeLabelDataKey<TValue> : DataKey<TValue>
  {
    /// <summary>
    /// Initializes a new instance
    /// </summary>
    /// <remarks>
    /// Each generated <see cref="NodeLabelDataKey{TValue}"/> instance is assigned a unique ID.
    /// For some implementations it may be necessary to manually specify an ID.
    /// This may be done using the parameter <see cref="DataKey{TValue}.Id"/>.
    /// 
    /// The parameter <see cref="fallbackValue"/> controls the default value that will be returned for data
    /// map queries where the value associated with a certain node label has not been assigned explicitly.
    /// </remarks>
    /// <param name="id">The optional ID to assign.</param>
    /// <param name="fallbackValue">
    /// A fallback value that will be used when a query is made against a data mapper that was not explicitly assigned a value for a certain node label.
    /// </param>
    public NodeLabelDataKey([CanBeNull]string id = null, [CanBeNull]TValue fallbackValue = default) : base(id, fallbackValue) { }
  }
}

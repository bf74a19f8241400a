using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Data;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// An instance of this class is used as the context for evaluating data providers that are queried while the layout algorithm executes.
  /// </summary>
  /// <remarks>
  /// Several layout methods accept this context as parameter and initialize its values with data providers that are explicitly set by the caller. It is also possible that implementations add or replace data at arbitrary times.
  /// <para>
  /// Implementations that apply additional temporary modifications should use <see cref="PushLayer"/> in order to apply additional data providers.
  /// </para>
  /// </remarks>
  public sealed partial class LayoutGraphContext
  {
    /// <summary>
    /// The current top layer holding the data.
    /// </summary>
    private Layer topLayer;

    /// <summary>
    /// Layer count kept for internal callers. PushLayer and PopLayer in this class do not update
    /// it.
    /// </summary>
    private int layerCount;

    /// <summary>
    /// The <see cref="LayoutGraph"/> instance, for which this context applies.
    /// </summary>
    private readonly LayoutGraph graph;

    /// <summary>
    /// The abort controller of this context.
    /// </summary>
    private LayoutAbortController abortHandler;

    /// <summary>
    /// The copy data of the graph, or <c>null</c>.
    /// </summary>
    private LayoutGraphCopyData graphCopyData;

    internal Layer TopLayer
    {
      get => topLayer;
      set => topLayer = value;
    }

    internal int LayerCount
    {
      get => layerCount;
      set => layerCount = value;
    }

    /// <summary>
    /// Private ctor used for cloning of contexts.
    /// </summary>
    /// <param name="graph">corresponding <see cref="LayoutGraph"/> host instance</param>
    /// <param name="topLayer">The current top layer.</param>
    private LayoutGraphContext(LayoutGraph graph, [NotNull] Layer topLayer)
    {
      // The abort controller always starts as the default one, which also makes
      // IsContextInitializedOrPropertiesAreSet return false until a caller sets another
      // controller.
      TopLayer = topLayer;
      abortHandler = LayoutAbortController.GetDefault();
      this.graph = graph;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="LayoutGraphContext"/> for the given <paramref name="graph"/>.
    /// </summary>
    /// <param name="graph">corresponding <see cref="LayoutGraph"/> host instance</param>
    internal LayoutGraphContext(LayoutGraph graph) : this(graph, new Layer(null)) { }

    /// <summary>
    /// Adds an additional context layer and updates the current top layer with the given information.
    /// </summary>
    /// <param name="layoutData">Determines getters and setters that are added to the current layer.</param>
    /// <returns>A restore token that can be used to restore the context to the state before the layer being pushed.</returns>
    /// <remarks>
    /// In order to remove the added layer use <see cref="PopLayer"/>.
    /// </remarks>
    [NotNull]
    public RestoreToken PushLayer([CanBeNull] LayoutData<Node, Edge, NodeLabel, EdgeLabel> layoutData = null)
    {
      // The new layer starts empty, so every lookup falls through to the previous top until values
      // are added.
      TopLayer = new Layer(TopLayer);
      if (layoutData != null)
      {
        var visitor = new ILayoutGraphGenericAdapter(graph);
        layoutData.Apply(visitor);
      }
      // The token pops whatever layer is on top when it runs, not necessarily the one pushed here,
      // so tokens must be restored in reverse order of pushing.
      return RestoreToken.Create(PopLayer);
    }

    /// <summary>
    /// Reverts the last <see cref="PushLayer"/>.
    /// </summary>
    public void PopLayer()
    {
      // The root layer is never removed. Popping an empty stack is a no-op rather than an error.
      if (TopLayer.ParentLayer != null)
        TopLayer = TopLayer.ParentLayer;
    }

    /// <summary>
    /// Gets or sets the copy data of the graph.
    /// </summary>
    [CanBeNull]
    public LayoutGraphCopyData GraphCopyData
    {
      get => graphCopyData;
      set => graphCopyData = value;
    }

    /// <summary>
    /// Allows for asynchronously aborting a long-running layout algorithm while it is running.
    /// </summary>
    [NotNull]
    public LayoutAbortController LayoutAbortController
    {
      get => abortHandler;
      set
      {
        // Null is rejected because IsContextInitializedOrPropertiesAreSet and the restore checks
        // dereference the controller.
        if (value == null)
          throw new ArgumentException("AbortHandler is not nullable");
        abortHandler = value;
      }
    }

    /// <summary>
    /// Returns the value associated to the given key.
    /// </summary>
    /// <param name="providerKey">The key for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="providerKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    private object GetDataProviderKey([NotNull] object providerKey)
    {
      return TopLayer.GetProviderKey(providerKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="ValueDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/>.</typeparam>
    /// <param name="dataKey">The <see cref="ValueDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public TValue GetData<TValue>([NotNull] ValueDataKey<TValue> dataKey)
    {
      // The object is cast directly. For a value-type TValue, a missing key (null) makes the
      // unboxing throw NullReferenceException, so such keys should be read with GetNullableData.
      return (TValue)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="ValueDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/>.</typeparam>
    /// <param name="dataKey">The <see cref="ValueDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public TValue? GetNullableData<TValue>([NotNull] ValueDataKey<TValue> dataKey) where TValue : struct
    {
      // Unboxing to TValue? accepts both null and a boxed TValue. A stored value of another type
      // throws InvalidCastException.
      return (TValue?)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="NodeDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/>.</typeparam>
    /// <param name="dataKey">The <see cref="NodeDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public IMapper<Node, TValue> GetItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey)
    {
      return (IMapper<Node, TValue>)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="EdgeDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/></typeparam>
    /// <param name="dataKey">The <see cref="EdgeDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public IMapper<Edge, TValue> GetItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey)
    {
      return (IMapper<Edge, TValue>)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="NodeLabelDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/></typeparam>
    /// <param name="dataKey">The <see cref="NodeLabelDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public IMapper<NodeLabel, TValue> GetItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey)
    {
      return (IMapper<NodeLabel, TValue>)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// Gets the value associated to the given <see cref="EdgeLabelDataKey{TValue}"/>.
    /// </summary>
    /// <typeparam name="TValue">The type for the value associated to <paramref name="dataKey"/></typeparam>
    /// <param name="dataKey">The <see cref="EdgeLabelDataKey{TValue}"/> for which the associated value should be returned.</param>
    /// <returns>the value associated to <paramref name="dataKey"/> or null, if no such value was found.</returns>
    [CanBeNull]
    public IMapper<EdgeLabel, TValue> GetItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey)
    {
      return (IMapper<EdgeLabel, TValue>)GetDataProviderKey(dataKey);
    }

    /// <summary>
    /// This method throws exceptions in case provided values are <see langword="null"/> where this is not allowed.
    /// </summary>
    private static void ThrowIfNull([CanBeNull] object value, string name, string message = null)
    {
      // The parameter name is passed so the exception names the argument the caller supplied.
      if (value == null) throw new ArgumentNullException(name, message);
    }

    /// <summary>
    /// Adds or replaces the specified value data to the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="data">The data to add.</param>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    public void AddData<TValue>([NotNull] ValueDataKey<TValue> dataKey, [CanBeNull] TValue data)
    {
      ThrowIfNull(dataKey, "dataKey");
      SetProvider(dataKey, data);
    }

    /// <summary>
    /// Adds or replaces the entry in the top layer only. Parent layers are never changed, so
    /// popping the layer brings back their values.
    /// </summary>
    private void SetProvider<TDataType>(ValueDataKey<TDataType> dataKey, [CanBeNull] TDataType data)
    {
      // The replay action captures the key and value, so a visitor later sees exactly what was
      // stored here.
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(data, visitor => visitor.SetDataProvider(dataKey, data));
    }

    /// <summary>
    /// Used for hiding nullable value data. A null TValue? is stored as a null object, which marks
    /// the key as hidden.
    /// </summary>
    private void SetProvider<TDataType>(ValueDataKey<TDataType> dataKey, TDataType? data) where TDataType : struct
    {
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(data, visitor => visitor.SetNullableDataProvider(dataKey, data));
    }

    private void SetProvider<TDataType>(NodeDataKey<TDataType> dataKey, [CanBeNull] IMapper<Node, TDataType> mapper)
    {
      // The by-reference flag is computed from the mapper's runtime type at replay time and is
      // passed to the visitor. Node and edge mappers carry it; label mappers do not.
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(mapper, visitor => visitor.SetDataProvider(dataKey, mapper, mapper is IByReferenceMapper<Node, TDataType>));
    }

    /// <summary>
    /// Adds or replaces the specified item data mapper to the context.<para/>
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="mapper">The <see cref="IMapper{TKey,TValue}"/> that maps each <see cref="Node"/> to a value of type <typeparamref name="TValue"/>.</param>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(NodeDataKey{TValue},DataGetter{Node,TValue},DataSetter{Node,TValue})"/>
    /// <seealso cref="AddItemConstantData{TValue}(NodeDataKey{TValue},TValue)"/>
    public void AddItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey, [NotNull] IMapper<Node, TValue> mapper)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(mapper, "mapper");
      SetProvider(dataKey, mapper);
    }

    /// <summary>
    /// Adds or replaces provider for the specified nodeData to the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data is added.</param>
    /// <param name="getter">Returns for a <see cref="Node"/> the corresponding custom value.</param>
    /// <param name="setter">May implement setting a mapped value for each <see cref="Node"/>.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> associated to <paramref name="dataKey"/>.</returns>
    /// <exception cref="ArgumentNullException">in case any argument except <paramref name="setter"/> is null</exception>
    /// <seealso cref="AddItemData{TValue}(NodeDataKey{TValue},IMapper{Node,TValue})"/>
    /// <seealso cref="Mappers.FromDelegate{TKey,TValue}"/>
    [NotNull]
    public IMapper<Node, TValue> AddItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey, [NotNull] DataGetter<Node, TValue> getter, [CanBeNull] DataSetter<Node, TValue> setter = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(getter, "getter");
      // A null setter is allowed. The resulting mapper is then only as writable as
      // Mappers.FromDelegate makes it without a setter.
      var mapper = Mappers.FromDelegate(getter, setter);
      AddItemData(dataKey, mapper);
      return mapper;
    }

    /// <summary>
    /// Adds or replaces the specified item data constant to the context by mapping all items to the provided constant value.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="constantValue">Item values for the custom data provider.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> that provides <paramref name="constantValue"/> for all items of type <see cref="Node"/>.</returns>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(NodeDataKey{TValue},IMapper{Node,TValue})"/>
    /// <seealso cref="AddItemData{TValue}(NodeDataKey{TValue},DataGetter{Node,TValue},DataSetter{Node,TValue})"/>
    [NotNull]
    public IMapper<Node, TValue> AddItemConstantData<TValue>([NotNull] NodeDataKey<TValue> dataKey, [NotNull] TValue constantValue)
    {
      ThrowIfNull(dataKey, "dataKey");
      // Null constants are rejected because a null value in the map means "hidden", not "every
      // item maps to null".
      ThrowIfNull(constantValue, "constantValue");
      var mapper = Mappers.FromConstant<Node, TValue>(constantValue);
      SetProvider(dataKey, mapper);
      return mapper;
    }

    private void SetProvider<TDataType>(EdgeDataKey<TDataType> dataKey, [CanBeNull] IMapper<Edge, TDataType> mapper)
    {
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(mapper, visitor => visitor.SetDataProvider(dataKey, mapper, mapper is IByReferenceMapper<Edge, TDataType>));
    }

    /// <summary>
    /// Adds or replaces the specified item data mapper to the context.<para/>
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="mapper">The <see cref="IMapper{TKey,TValue}"/> that maps each <see cref="Edge"/> to a value of type <typeparamref name="TValue"/>.</param>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(EdgeDataKey{TValue},DataGetter{Edge,TValue},DataSetter{Edge,TValue})"/>
    /// <seealso cref="AddItemConstantData{TValue}(EdgeDataKey{TValue},TValue)"/>
    public void AddItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey, [NotNull] IMapper<Edge, TValue> mapper)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(mapper, "mapper");
      SetProvider(dataKey, mapper);
    }

    /// <summary>
    /// Adds or replaces provider for the specified edgeData to the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data is added.</param>
    /// <param name="getter">Returns for a <see cref="Edge"/> the corresponding custom value .</param>
    /// <param name="setter">May implement setting a mapped value for each <see cref="Edge"/>.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> associated to <paramref name="dataKey"/>.</returns>
    /// <exception cref="ArgumentNullException">in case any argument except <paramref name="setter"/> is null</exception>
    /// <seealso cref="AddItemData{TValue}(EdgeDataKey{TValue},IMapper{Edge,TValue})"/>
    /// <seealso cref="Mappers.FromDelegate{TKey,TValue}"/>
    [NotNull]
    public IMapper<Edge, TValue> AddItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey, [NotNull] DataGetter<Edge, TValue> getter, [CanBeNull] DataSetter<Edge, TValue> setter = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(getter, "getter");
      var mapper = Mappers.FromDelegate(getter, setter);
      AddItemData(dataKey, mapper);
      return mapper;
    }

    /// <summary>
    /// Adds or replaces the specified item data constant to the context by mapping all items to the provided constant value.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="constantValue">Item values for the custom data provider.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> that provides <paramref name="constantValue"/> for all items of type <see cref="Edge"/>.</returns>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(EdgeDataKey{TValue},IMapper{Edge,TValue})"/>
    /// <seealso cref="AddItemData{TValue}(EdgeDataKey{TValue},DataGetter{Edge,TValue},DataSetter{Edge,TValue})"/>
    [NotNull]
    public IMapper<Edge, TValue> AddItemConstantData<TValue>([NotNull] EdgeDataKey<TValue> dataKey, [NotNull] TValue constantValue)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(constantValue, "constantValue");
      var mapper = Mappers.FromConstant<Edge, TValue>(constantValue);
      SetProvider(dataKey, mapper);
      return mapper;
    }

    private void SetProvider<TDataType>(NodeLabelDataKey<TDataType> dataKey, [CanBeNull] IMapper<NodeLabel, TDataType> mapper)
    {
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(mapper, visitor => visitor.SetDataProvider(dataKey, mapper));
    }

    /// <summary>
    /// Adds or replaces the specified item data mapper to the context.<para/>
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="mapper">The <see cref="IMapper{TKey,TValue}"/> that maps each <see cref="NodeLabel"/> to a value of type <typeparamref name="TValue"/>.</param>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(NodeLabelDataKey{TValue},DataGetter{NodeLabel,TValue},DataSetter{NodeLabel,TValue})"/>
    public void AddItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey, [NotNull] IMapper<NodeLabel, TValue> mapper)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(mapper, "mapper");
      SetProvider(dataKey, mapper);
    }

    /// <summary>
    /// Adds or replaces provider for the specified nodeLabelData to the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data is added.</param>
    /// <param name="getter">Returns for each <see cref="NodeLabel"/> the corresponding custom value.</param>
    /// <param name="setter">May implement setting a mapped value for each <see cref="NodeLabel"/>.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> associated to <paramref name="dataKey"/>.</returns>
    /// <exception cref="ArgumentNullException">in case any argument except <paramref name="setter"/> is null</exception>
    /// <seealso cref="AddItemData{TValue}(NodeLabelDataKey{TValue},IMapper{NodeLabel,TValue})"/>
    /// <seealso cref="Mappers.FromDelegate{TKey,TValue}"/>
    [NotNull]
    public IMapper<NodeLabel, TValue> AddItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey, [NotNull] DataGetter<NodeLabel, TValue> getter, [CanBeNull] DataSetter<NodeLabel, TValue> setter = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(getter, "getter");
      var mapper = Mappers.FromDelegate(getter, setter);
      AddItemData(dataKey, mapper);
      return mapper;
    }

    private void SetProvider<TDataType>(EdgeLabelDataKey<TDataType> dataKey, [CanBeNull] IMapper<EdgeLabel, TDataType> mapper)
    {
      TopLayer.ProviderMap[dataKey] = new Tuple<object, Action<DataProviderVisitor>>(mapper, visitor => visitor.SetDataProvider(dataKey, mapper));
    }

    /// <summary>
    /// Adds or replaces the specified item data mapper to the context.<para/>
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="mapper">The <see cref="IMapper{TKey,TValue}"/> that maps each <see cref="EdgeLabel"/> to a value of type <typeparamref name="TValue"/>.</param>
    /// <exception cref="ArgumentNullException">one or more arguments are <see langword="null"/></exception>
    /// <seealso cref="AddItemData{TValue}(EdgeLabelDataKey{TValue},DataGetter{EdgeLabel,TValue},DataSetter{EdgeLabel,TValue})"/>
    public void AddItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey, [NotNull] IMapper<EdgeLabel, TValue> mapper)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(mapper, "mapper");
      SetProvider(dataKey, mapper);
    }

    /// <summary>
    /// Adds or replaces provider for the specified edgeLabelData to the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data is added.</param>
    /// <param name="getter">Returns for each <see cref="EdgeLabel"/> the corresponding custom value.</param>
    /// <param name="setter">May implement setting a mapped value for each <see cref="EdgeLabel"/>.</param>
    /// <returns>An <see cref="IMapper{TKey, TValue}"/> associated to <paramref name="dataKey"/>.</returns>
    /// <exception cref="ArgumentNullException">in case any argument except <paramref name="setter"/> is null</exception>
    /// <seealso cref="AddItemData{TValue}(EdgeLabelDataKey{TValue},IMapper{EdgeLabel,TValue})"/>
    /// <seealso cref="Mappers.FromDelegate{TKey,TValue}"/>
    [NotNull]
    public IMapper<EdgeLabel, TValue> AddItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey, [NotNull] DataGetter<EdgeLabel, TValue> getter, [CanBeNull] DataSetter<EdgeLabel, TValue> setter = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      ThrowIfNull(getter, "getter");
      var mapper = Mappers.FromDelegate(getter, setter);
      AddItemData(dataKey, mapper);
      return mapper;
    }

    /// <summary>
    /// Removes the data for the specified key from the current layer of the context.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be removed.</param>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    public void Remove<TValue>([NotNull] DataKey<TValue> dataKey)
    {
      // Removes only the top-layer entry. A value for the same key in a parent layer becomes
      // visible again, so this is not the same as hiding.
      ThrowIfNull(dataKey, "dataKey");
      TopLayer.ProviderMap.Remove(dataKey);
    }

    /// <summary>
    /// Removes the top-layer entry so that lookups fall through to the parent layers. The "was it
    /// hidden" check is enforced only once the abort controller is not the default one, so on an
    /// uninitialized context any top-layer entry is simply removed.
    /// </summary>
    private void UnhideData([NotNull] object dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      if (!IsDataKeyHidden(dataKey) && IsContextInitializedOrPropertiesAreSet())
        throw new ArgumentException("Cannot unhide a data key that was not hidden earlier!");

      TopLayer.ProviderMap.Remove(dataKey);
    }

    /// <summary>
    /// A key is hidden exactly when the top layer holds an entry whose value is null. Entries in
    /// parent layers are not considered.
    /// </summary>
    private bool IsDataKeyHidden([NotNull] object dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      return TopLayer.ProviderMap.ContainsKey(dataKey) && TopLayer.ProviderMap[dataKey].Item1 == null;
    }

    private bool TopLayerContainsKey([NotNull] object dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      return TopLayer.ProviderMap.ContainsKey(dataKey);
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="key">The <see cref="ValueDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideNullableData<TValue>([NotNull] ValueDataKey<TValue> key) where TValue : struct
    {
      // If the top layer already holds the key, the token writes the value back, or does nothing
      // when that value was already null. If the key is not in the top layer, the token removes
      // the null entry, letting parent values show again.
      ThrowIfNull(key, "key");
      Action restoreAction;
      if (TopLayerContainsKey(key))
      {
        // Read before the null is written on the next step. Because the top layer contains the
        // key, this value comes from that layer, not from a parent.
        var providedValue = GetNullableData(key);
        if (providedValue.HasValue)
          restoreAction = () => AddData(key, providedValue.Value);
        else
          restoreAction = () => { };
      }
      else
      {
        restoreAction = () => UnhideData(key);
      }

      SetProvider(key, (TValue?)null);
      return RestoreToken.Create(restoreAction);
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="key">The <see cref="ValueDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideData<TValue>([NotNull] ValueDataKey<TValue> key) where TValue : class
    {
      ThrowIfNull(key, "key");
      Action restoreAction;
      if (TopLayerContainsKey(key))
      {
        // Same scheme as HideNullableData. The current top-layer value is captured before AddData
        // overwrites it with null.
        var providedValue = GetData(key);
        if (providedValue != null)
          restoreAction = () => AddData(key, providedValue);
        else
          restoreAction = () => { };
      }
      else
      {
        restoreAction = () => UnhideData(key);
      }

      AddData(key, (TValue)null);
      return RestoreToken.Create(restoreAction);
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The <see cref="NodeDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey)
    {
      // The current mapper is read through all layers before it is overwritten with null. The
      // order matters: reading after SetProvider would always yield null.
      ThrowIfNull(dataKey, "dataKey");
      var providedValue = GetItemData(dataKey);
      // If the key came only from a parent layer, restoring does not re-add that mapper to the top
      // layer. It removes the null entry instead, see GraphDataProviderHolder.
      var result = GraphDataProviderHolder(dataKey, providedValue, () => AddItemData(dataKey, providedValue));
      // Stores null in the top layer, which stops lookups from reaching parent values for this
      // key.
      SetProvider(dataKey, null);
      return result;
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The <see cref="EdgeDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      var providedValue = GetItemData(dataKey);

      var result = GraphDataProviderHolder(dataKey, providedValue, () => AddItemData(dataKey, providedValue));
      SetProvider(dataKey, null);
      return result;
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The <see cref="NodeLabelDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      var providedValue = GetItemData(dataKey);
      var result = GraphDataProviderHolder(dataKey, providedValue, () => AddItemData(dataKey, providedValue));
      SetProvider(dataKey, null);
      return result;
    }

    /// <summary>
    /// Hides the data for the given key in the current layer.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The <see cref="EdgeLabelDataKey{TValue}"/> whose data is hidden.</param>
    /// <returns>a <see cref="RestoreToken"/> that can be used to restore the previous state of the context.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataKey"/> is <see langword="null"/></exception>
    [NotNull]
    public RestoreToken HideItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey)
    {
      ThrowIfNull(dataKey, "dataKey");
      var providedValue = GetItemData(dataKey);

      var result = GraphDataProviderHolder(dataKey, providedValue, () => AddItemData(dataKey, providedValue));
      SetProvider(dataKey, null);
      return result;
    }

    /// <summary>
    /// Builds the restore token for the HideItemData overloads. It must be called before the null
    /// entry is written, because the presence check has to see the state before hiding.
    /// </summary>
    [NotNull]
    private RestoreToken GraphDataProviderHolder<TKey, TValue>([NotNull] DataKey<TValue> key, [CanBeNull]IMapper<TKey, TValue> originalMap, Action a) where TKey : class
    {
      // If the top layer already had an entry, restoring re-adds the captured mapper. Otherwise
      // restoring removes the entry, so the parent layers show through again.
      var hidden = TopLayerContainsKey(key);
      // Captured so that restoring can check that it runs against the same layer the hide was
      // applied to.
      var currentLayer = TopLayer;

      return RestoreToken.Create(() =>
      {
        // make sure that the restoration happens in the context where the hiding happened, otherwise the wrong data might be revealed
        if (graph.Context.TopLayer != currentLayer && IsContextInitializedOrPropertiesAreSet())
          throw new InvalidOperationException("Trying to restore hidden data at a time where the current context layer is not the context layer at the time of hiding.");

        if (hidden)
        {
          // A top-layer entry that already held null (a key that was hidden earlier) needs nothing
          // put back, because the entry will still be null.
          if (originalMap != null)
            a();
        }
        else
        {
          UnhideData(key);
        }
      });
    }

    /// <summary>
    /// The only signal used is whether the abort controller differs from the default. Consistency
    /// checks in restore and unhide depend on it.
    /// </summary>
    internal bool IsContextInitializedOrPropertiesAreSet()
    {
      return !LayoutAbortController.IsDefault();
    }

    /// <summary>
    /// Replaces the node data for <paramref name="dataKey"/> with a mapper that uses <paramref name="replacementGetter"/>.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementGetter">The getter that provides the data.</param>
    /// <returns>The mapper that is set for <paramref name="dataKey"/>.</returns>
    internal CompositeMapper<Node, TValue> MapItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey, [NotNull] DataGetter<Node, TValue> replacementGetter)
    {
      ThrowIfNull(dataKey, "dataKey");
      // Read through all layers, so the original may come from a parent layer. The restore action
      // then removes the new top-layer entry rather than copying the original down.
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementGetter: replacementGetter);
      AddItemData(dataKey, mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the node data for <paramref name="dataKey"/> with a new mapper.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementMap">Optional a map to replace the mapped data instead. </param>
    /// <returns>The created mapper. It is set for <paramref name="dataKey"/> unless <paramref name="replacementMap"/> is specified, which is set instead.</returns>
    internal CompositeMapper<Node, TValue> MapItemData<TValue>([NotNull] NodeDataKey<TValue> dataKey, [CanBeNull] IMapper<Node, TValue> replacementMap = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementMapper: replacementMap);
      AddItemData(dataKey, replacementMap ?? mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the edge data for <paramref name="dataKey"/> with a mapper that uses <paramref name="replacementGetter"/>.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementGetter">The getter that provides the data.</param>
    /// <returns>The mapper that is set for <paramref name="dataKey"/>.</returns>
    internal CompositeMapper<Edge, TValue> MapItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey, [NotNull] DataGetter<Edge, TValue> replacementGetter)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementGetter: replacementGetter);
      AddItemData(dataKey, (IMapper<Edge, TValue>)mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the edge data for <paramref name="dataKey"/> with a new mapper.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementMap">Optional a map to replace the mapped data instead. </param>
    /// <returns>The created mapper. It is set for <paramref name="dataKey"/> unless <paramref name="replacementMap"/> is specified, which is set instead.</returns>
    internal CompositeMapper<Edge, TValue> MapItemData<TValue>([NotNull] EdgeDataKey<TValue> dataKey, [CanBeNull] IMapper<Edge, TValue> replacementMap = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementMapper: replacementMap);
      AddItemData(dataKey, replacementMap ?? mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the node label data for <paramref name="dataKey"/> with a mapper that uses <paramref name="replacementGetter"/>.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementGetter">The getter that provides the data.</param>
    /// <returns>The mapper that is set for <paramref name="dataKey"/>.</returns>
    internal CompositeMapper<NodeLabel, TValue> MapItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey, [NotNull] DataGetter<NodeLabel, TValue> replacementGetter)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementGetter: replacementGetter);

      AddItemData(dataKey, mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the node label data for <paramref name="dataKey"/> with a new mapper.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementMap">Optional a map to replace the mapped data instead. </param>
    /// <returns>The created mapper. It is set for <paramref name="dataKey"/> unless <paramref name="replacementMap"/> is specified, which is set instead.</returns>
    internal CompositeMapper<NodeLabel, TValue> MapItemData<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey, [CanBeNull] IMapper<NodeLabel, TValue> replacementMap = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementMapper: replacementMap);
      AddItemData(dataKey, replacementMap ?? mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the edge label data for <paramref name="dataKey"/> with a mapper that uses <paramref name="replacementGetter"/>.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementGetter">The getter that provides the data.</param>
    /// <returns>The mapper that is set for <paramref name="dataKey"/>.</returns>
    internal CompositeMapper<EdgeLabel, TValue> MapItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey, [NotNull] DataGetter<EdgeLabel, TValue> replacementGetter)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementGetter: replacementGetter);
      AddItemData(dataKey, (IMapper<EdgeLabel, TValue>)mapper);
      return mapper;
    }

    /// <summary>
    /// Replaces the edge label data for <paramref name="dataKey"/> with a new mapper.
    /// </summary>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <param name="dataKey">The data key for which data should be added.</param>
    /// <param name="replacementMap">Optional a map to replace the mapped data instead. </param>
    /// <returns>The created mapper. It is set for <paramref name="dataKey"/> unless <paramref name="replacementMap"/> is specified, which is set instead.</returns>
    internal CompositeMapper<EdgeLabel, TValue> MapItemData<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey, [CanBeNull] IMapper<EdgeLabel, TValue> replacementMap = null)
    {
      ThrowIfNull(dataKey, "dataKey");
      var originalMap = GetItemData(dataKey);
      var mapper = MapItemDataHelper(dataKey, originalMap, v => SetProvider(dataKey, v), replacementMapper: replacementMap);
      AddItemData(dataKey, replacementMap ?? mapper);
      return mapper;
    }

    /// <summary>
    /// The presence check runs before the caller stores the new mapper. The CompositeMapper's
    /// action can then either put the original mapper back (action a) or remove the entry it added.
    /// </summary>
    private CompositeMapper<TKey, TValue> MapItemDataHelper<TKey, TValue>([NotNull] DataKey<TValue> dataKey, [CanBeNull] IMapper<TKey, TValue> originalMap, Action<IMapper<TKey, TValue>> a, [CanBeNull] DataGetter<TKey, TValue> replacementGetter = null, [CanBeNull] IMapper<TKey, TValue> replacementMapper = null) where TKey : class
    {
      var hidden = TopLayerContainsKey(dataKey);
      Action action = () =>
      {
        if (hidden)
        {
          a(originalMap);
        }
        else
        {
          // Removing rather than storing null makes the parent layers visible again, instead of
          // hiding the key.
          TopLayer.ProviderMap.Remove(dataKey);
        }
      };

      // Exactly one source is used. The getter wins when both are given, and if neither is given a
      // null replacement mapper is passed on.
      return replacementGetter != null ? new CompositeMapper<TKey, TValue>(action, replacementGetter) : new CompositeMapper<TKey, TValue>(action, replacementMapper);
    }

    /// <summary>
    /// Provides a data mapper for <paramref name="dataKey"/> that wraps the currently provided data.
    /// </summary>
    /// <param name="dataKey">The data key to identify the provider with.</param>
    /// <param name="createNew">Indicates if non-existing data should be created.</param>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <returns>A node mapper for <paramref name="dataKey"/> or null if there is no such provider and <paramref name="createNew"/> is <c>false</c>.</returns>
    [CanBeNull]
    internal DelegatingMapper<Node, TValue> GetItemMapper<TValue>([NotNull] NodeDataKey<TValue> dataKey, bool createNew = true)
    {
      ThrowIfNull(dataKey, "dataKey");
      return DetermineMapper<Node, TValue>(dataKey, createNew, map => SetProvider(dataKey, map));
    }

    /// <summary>
    /// Provides a data mapper for <paramref name="dataKey"/> that wraps the currently provided data.
    /// </summary>
    /// <param name="dataKey">The data key to identify the provider with.</param>
    /// <param name="createNew">Indicates if non-existing data should be created.</param>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <returns>An edge mapper for <paramref name="dataKey"/> or null if there is no such provider and <paramref name="createNew"/> is <c>false</c>.</returns>
    [CanBeNull]
    internal DelegatingMapper<Edge, TValue> GetItemMapper<TValue>([NotNull] EdgeDataKey<TValue> dataKey, bool createNew = true)
    {
      ThrowIfNull(dataKey, "dataKey");
      return DetermineMapper<Edge, TValue>(dataKey, createNew, map => SetProvider(dataKey, map));
    }

    /// <summary>
    /// Provides a data mapper for <paramref name="dataKey"/> that wraps the currently provided data.
    /// </summary>
    /// <param name="dataKey">The data key to identify the provider with.</param>
    /// <param name="createNew">Indicates if non-existing data should be created.</param>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <returns>A node label mapper for <paramref name="dataKey"/> or null if there is no such provider and <paramref name="createNew"/> is <c>false</c>.</returns>
    [CanBeNull]
    internal DelegatingMapper<NodeLabel, TValue> GetItemMapper<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey, bool createNew = true)
    {
      ThrowIfNull(dataKey, "dataKey");
      return DetermineMapper<NodeLabel, TValue>(dataKey, createNew, map => SetProvider(dataKey, map));
    }

    /// <summary>
    /// Provides a data mapper for <paramref name="dataKey"/> that wraps the currently provided data.
    /// </summary>
    /// <param name="dataKey">The data key to identify the provider with.</param>
    /// <param name="createNew">Indicates if non-existing data should be created.</param>
    /// <typeparam name="TValue">Type of the custom data.</typeparam>
    /// <returns>An edge label mapper for <paramref name="dataKey"/> or null if there is no such provider and <paramref name="createNew"/> is <c>false</c>.</returns>
    [CanBeNull]
    internal DelegatingMapper<EdgeLabel, TValue> GetItemMapper<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey, bool createNew = true)
    {
      ThrowIfNull(dataKey, "dataKey");
      return DetermineMapper<EdgeLabel, TValue>(dataKey, createNew, map => SetProvider(dataKey, map));
    }

    /// <summary>
    /// Wraps the mapper currently visible for the key, possibly from a parent layer, and stores the
    /// wrapper in the top layer. With createNew false and no mapper anywhere, nothing is stored and
    /// null is returned.
    /// </summary>
    [CanBeNull]
    private DelegatingMapper<TKey, TValue> DetermineMapper<TKey, TValue>([NotNull] DataKey<TValue> key, bool createNew, Action<IMapper<TKey, TValue>> b) where TKey : class
    {
      // The cast throws if the key's stored value is not an IMapper of this item type. A null or
      // missing value passes as null.
      var originalMapper = (IMapper<TKey, TValue>)GetDataProviderKey(key);
      if (originalMapper == null && !createNew)
        return null;

      // Evaluated before b(mapper) writes the wrapper, so the memento knows whether the top layer
      // had its own entry.
      var recentlyHidden = TopLayerContainsKey(key);
      // Undoing puts the original top-layer mapper back, which may be null and so keep the key
      // hidden. If the top layer had no entry, the memento removes the wrapper's entry instead.
      Action memento = () =>
      {
        if (recentlyHidden)
          b(originalMapper);
        else
          TopLayer.ProviderMap.Remove(key);
      };
      // The key's MapFactory is handed over, presumably for creating storage when there is no
      // original mapper (createNew with a null original).
      var mapper = new DelegatingMapper<TKey, TValue>(originalMapper, memento, key.MapFactory);
      b(mapper);
      return mapper;
    }

    /// <summary>
    /// Visits only the top layer's entries, in dictionary order. Values that exist only in parent
    /// layers are not passed to the visitor.
    /// </summary>
    internal void ExecuteVisitor(DataProviderVisitor visitor)
    {
      foreach (Tuple<object, Action<DataProviderVisitor>> entry in TopLayer.ProviderMap.Values)
      {
        entry.Item2(visitor);
      }
    }

    /// <summary>
    /// Builds a context for the graph of newContext whose data matches this context. Item data is
    /// translated through the given functions.
    /// </summary>
    internal LayoutGraphContext CloneContext(
      LayoutGraphContext newContext,
      Func<Node, Node> nodeMapper,
      Func<Edge, Edge> edgeMapper,
      Func<NodeLabel, NodeLabel> labelMapper,
      Func<EdgeLabel, EdgeLabel> edgeLabelMapper)
    {
      // Recursion runs from the root layer upward, so lower layers are copied first. A temporary
      // context wraps the parent layer only to reuse this method for it.
      var previous = TopLayer.ParentLayer == null ? null : new LayoutGraphContext(graph, TopLayer.ParentLayer);
      var clonedPrevious = previous?.CloneContext(newContext, nodeMapper, edgeMapper, labelMapper, edgeLabelMapper);

      var fixedNewContext = clonedPrevious ?? newContext;

      // The clone takes the top layer object of the context copied so far, not a fresh layer.
      // Every level therefore writes into one shared layer. An entry from a higher layer
      // overwrites the same key from a lower one, and hidden (null) entries are copied as null.
      // The abort controller is copied over the default that the private constructor installs.
      var clone = new LayoutGraphContext(newContext.graph, fixedNewContext.TopLayer) { LayoutAbortController = LayoutAbortController };
      var visitor = new CustomContextCloneVisitor(clone, nodeMapper, edgeMapper, labelMapper, edgeLabelMapper);
      // Only the entries of this context's own top layer are replayed here. The lower layers were
      // handled by the recursive call above.
      ExecuteVisitor(visitor);
      return clone;
    }

    /// <summary>
    /// Helper visitor implementation that creates a clone of the current context.
    /// </summary>
    private class CustomContextCloneVisitor : DataProviderVisitor
    {
      private readonly LayoutGraphContext clone;
      private readonly Func<Node, Node> nodeMapper;
      private readonly Func<Edge, Edge> edgeMapper;
      private readonly Func<NodeLabel, NodeLabel> labelMapper;
      private readonly Func<EdgeLabel, EdgeLabel> edgeLabelMapper;

      public CustomContextCloneVisitor(LayoutGraphContext clone, Func<Node, Node> nodeMapper, Func<Edge, Edge> edgeMapper, Func<NodeLabel, NodeLabel> labelMapper, Func<EdgeLabel, EdgeLabel> edgeLabelMapper)
      {
        this.clone = clone;
        this.nodeMapper = nodeMapper;
        this.edgeMapper = edgeMapper;
        this.labelMapper = labelMapper;
        this.edgeLabelMapper = edgeLabelMapper;
      }

      public override void SetDataProvider<T>(ValueDataKey<T> dataKey, T data)
      {
        clone.SetProvider(dataKey, data);
      }

      public override void SetDataProvider<T>(NodeDataKey<T> dataKey, IMapper<Node, T> mapper, bool copyReference)
      {
        // A null mapper stays null, so a key hidden in the source stays hidden in the clone.
        var cloneMapper = mapper != null ? MapperUtils.Compose<Node, Node, T>(mapper, nodeMapper, dataKey.MapFactory) : null;
        clone.SetProvider(dataKey, cloneMapper);
      }

      public override void SetDataProvider<T>(EdgeDataKey<T> dataKey, IMapper<Edge, T> mapper, bool copyReference)
      {
        var cloneMapper = mapper != null ? MapperUtils.Compose<Edge, Edge, T>(mapper, edgeMapper, dataKey.MapFactory) : null;
        clone.SetProvider(dataKey, cloneMapper);
      }

      public override void SetDataProvider<T>(NodeLabelDataKey<T> dataKey, IMapper<NodeLabel, T> mapper)
      {
        var cloneMapper = mapper != null ? MapperUtils.Compose<NodeLabel, NodeLabel, T>(mapper, labelMapper, dataKey.MapFactory) : null;
        clone.SetProvider(dataKey, cloneMapper);
      }

      public override void SetDataProvider<T>(EdgeLabelDataKey<T> dataKey, IMapper<EdgeLabel, T> mapper)
      {
        var cloneMapper = mapper != null ? MapperUtils.Compose<EdgeLabel, EdgeLabel, T>(mapper, edgeLabelMapper, dataKey.MapFactory) : null;
        clone.SetProvider(dataKey, cloneMapper);
      }
    }

    /// <summary>
    /// One level of the context's data. A key present in this layer shadows the same key in every
    /// parent layer, even when its stored value is null.
    /// </summary>
    internal sealed class Layer
    {
      /// <summary>
      /// Each entry pairs the stored value (Item1, read by lookups) with an action that replays the
      /// same value into a DataProviderVisitor (Item2, used for copying).
      /// </summary>
      [NotNull]
      private readonly Dictionary<object, Tuple<object, Action<DataProviderVisitor>>> providers;
      [CanBeNull]
      private readonly Layer parent;

      /// <summary>
      /// A parent of null marks the root layer, which PopLayer never removes.
      /// </summary>
      public Layer(Layer parent = null)
      {
        this.parent = parent;
        providers = new Dictionary<object, Tuple<object, Action<DataProviderVisitor>>>(11);
      }

      [NotNull]
      public Dictionary<object, Tuple<object, Action<DataProviderVisitor>>> ProviderMap
      {
        get { return providers; }
      }

      [CanBeNull]
      public Layer ParentLayer
      {
        get { return parent; }
      }

      [CanBeNull]
      public object GetProviderKey([NotNull] object providerKey)
      {
        Tuple<object, Action<DataProviderVisitor>> value;
        // A key present here stops the lookup even when its value is null, which is how hiding
        // works. Only a key absent from this layer falls through to the parent, so a chain of
        // three layers without the key returns null from the root.
        return providers.TryGetValue(providerKey, out value) ? value.Item1 : parent?.GetProviderKey(providerKey);
      }
    }
  }
}

using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Provides basic data management facilities for layout algorithms.
  /// </summary>
  public abstract class LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
      /// <summary>
      /// Called once per layout run so that each concrete layout data can push its item data and
      /// settings into the given adapter graph.
      /// </summary>
      internal abstract void Apply([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph);

    /// <summary>
    /// Adds the data in the form of a sequence of <see cref="object"/> that has subjects to be tagged.
    /// </summary>
    /// <param name="layoutDataGraph">The layout data graph to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the nodes with.</param>
    /// <param name="collection">The sequence of subjects that should be tagged.</param>
    internal static void LoadData([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeDataKey<bool> tag, [CanBeNull] ItemCollection<TNode> collection)
    {
      // A null collection means the caller set nothing, so no data is registered for the key; the
      // layout then sees no entry rather than an all-false one.
      if (collection != null) {
        LoadData(layoutDataGraph, tag, collection.CreateMapping());
      }
    }

    /// <summary>
    /// Adds the data in the form of a sequence of <see cref="object"/> that has subjects to be tagged.
    /// </summary>
    /// <param name="layoutDataGraph">The layout data graph to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the edges with.</param>
    /// <param name="collection">The sequence of subjects that should be tagged.</param>
    internal static void LoadData([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeDataKey<bool> tag, [CanBeNull] ItemCollection<TEdge> collection)
    {
      // A null collection registers nothing for this edge key, leaving the key absent instead of
      // mapping every edge to false.
      if (collection != null) {
        LoadData(layoutDataGraph, tag, collection.CreateMapping());
      }
    }

    /// <summary>
    /// Adds the data in the form of a sequence of <see cref="object"/> that has subjects to be tagged.
    /// </summary>
    /// <param name="layoutDataGraph">The layout data graph to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the node labels with.</param>
    /// <param name="collection">The sequence of subjects that should be tagged.</param>
    internal static void LoadData([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeLabelDataKey<bool> tag, [CanBeNull] ItemCollection<TNodeLabel> collection)
    {
      // A null collection registers nothing for this node label key.
      if (collection != null) {
        LoadData(layoutDataGraph, tag, collection.CreateMapping());
      }
    }

    /// <summary>
    /// Adds the data in the form of a sequence of <see cref="object"/> that has subjects to be tagged.
    /// </summary>
    /// <param name="layoutDataGraph">The layout data graph to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the edge labels with.</param>
    /// <param name="collection">The sequence of subjects that should be tagged.</param>
    internal static void LoadData([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeLabelDataKey<bool> tag, [CanBeNull] ItemCollection<TEdgeLabel> collection)
    {
      // A null collection registers nothing for this edge label key.
      if (collection != null) {
        LoadData(layoutDataGraph, tag, collection.CreateMapping());
      }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// </summary>
    /// <typeparam name="TValue">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the nodes with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    internal static void LoadData<TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeDataKey<TValue> tag, [CanBeNull] ItemMapping<TNode, TValue> mapping)
    {
      // A null mapping leaves the key unregistered; the mapping's own delegate is then passed on,
      // where a null delegate is skipped as well.
      if (mapping != null) {
        LoadData(layoutDataGraph, tag, mapping.CreateMapping());
      }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// </summary>
    /// <typeparam name="TValue">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the node labels with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    internal static void LoadData<TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeLabelDataKey<TValue> tag, [CanBeNull] ItemMapping<TNodeLabel, TValue> mapping)
    {
      // As with nodes, a null mapping registers nothing for the node label key.
      if (mapping != null) {
        LoadData(layoutDataGraph, tag, mapping.CreateMapping());
      }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// </summary>
    /// <typeparam name="TValue">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the edges with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    internal static void LoadData<TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeDataKey<TValue> tag, [CanBeNull] ItemMapping<TEdge, TValue> mapping)
    {
      // A null mapping registers nothing for the edge key.
      if (mapping != null) {
        LoadData(layoutDataGraph, tag, mapping.CreateMapping());
      }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// </summary>
    /// <typeparam name="TValue">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the edge labels with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    internal static void LoadData<TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeLabelDataKey<TValue> tag, [CanBeNull] ItemMapping<TEdgeLabel, TValue> mapping)
    {
      // A null mapping registers nothing for the edge label key.
      if (mapping != null) {
        LoadData(layoutDataGraph, tag, mapping.CreateMapping());
      }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// The given converter function is used to convert this ItemMapping to a
    /// mapper for the original graph elements which will then be added to the
    /// {@code NodeDataProvider}.
    /// </summary>
    /// <typeparam name="TOValue">The type of the values stored in the provider of the layout data graph.</typeparam>
    /// <typeparam name="TValue">The type of the values stored in the mapping of the layout algorithm.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the nodes with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    /// <param name="converter">The function to convert the mapping values to.</param>
    internal static void LoadData<TOValue, TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeDataKey<TValue> tag, [CanBeNull] ItemMapping<TNode, TOValue> mapping, [NotNull] Func<TOValue, TValue> converter)
    {
        // Both the mapping and its delegate may be null; either case registers nothing rather than
        // a converter wrapped around nothing.
        if (mapping != null) {
            IMapper<TNode, TOValue> originalMapper = mapping.CreateMapping();
            if (originalMapper != null) {
                // The converter runs lazily on each lookup, not once up front, so every read
                // re-evaluates the original mapper and the converter.
                IMapper<TNode, TValue> lMapper = Mappers.FromDelegate<TNode, TValue>(key => converter(originalMapper[key]));
                LoadData(layoutDataGraph, tag, lMapper); 
            }
        }
    }

    /// <summary>
    /// Adds data from the specified mapping to the specified key.
    /// The given converter function is used to convert this ItemMapping to a
    /// mapper for the original graph elements which will then be added to the
    /// {@code NodeDataProvider}.
    /// </summary>
    /// <typeparam name="TOValue">The type of the values stored in the provider of the layout data graph.</typeparam>
    /// <typeparam name="TValue">The type of the values stored in the mapping of the layout algorithm.</typeparam>
    /// <param name="layoutDataGraph">The catalog to add the data to.</param>
    /// <param name="tag">The tag to tag the subjects of the edges with.</param>
    /// <param name="mapping">The mapping to add to the provider.</param>
    /// <param name="converter">The function to convert the mapping values to.</param>
    internal static void LoadData<TOValue, TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeDataKey<TValue> tag, [CanBeNull] ItemMapping<TEdge, TOValue> mapping, [NotNull] Func<TOValue, TValue> converter)
    {
        // Same rules as the node variant: a null mapping or null delegate registers nothing, and
        // conversion happens on each lookup.
        if (mapping != null) {
            IMapper<TEdge, TOValue> originalMapper = mapping.CreateMapping();
            if (originalMapper != null) {
                IMapper<TEdge, TValue> lMapper = Mappers.FromDelegate<TEdge, TValue>(key => converter(originalMapper[key]));
                LoadData(layoutDataGraph, tag, lMapper); 
            }
        }
    }

    /// <summary>
    /// Adds the data in the form of a mapper to the data provider.
    /// </summary>
    /// <typeparam name="TValueType">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The node data provider to add the data to.</param>
    /// <param name="tag">The tag to store the values under.</param>
    /// <param name="mapper">The mapper to add to the provider.</param>
    internal static void LoadData<TValueType>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeDataKey<TValueType> tag, [CanBeNull] IMapper<TNode, TValueType> mapper)
    {
      // Only non-null mappers reach the adapter, so every registered key has a mapper behind it.
      if (mapper != null) {
        layoutDataGraph.AddItemData(tag, mapper);
      }
    }

    /// <summary>
    /// Adds the data in the form of a mapper to the data provider.
    /// </summary>
    /// <typeparam name="TValueType">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The node data provider to add the data to.</param>
    /// <param name="tag">The tag to store the values under.</param>
    /// <param name="mapper">The mapper to add to the provider.</param>
    internal static void LoadData<TValueType>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeDataKey<TValueType> tag, [CanBeNull] IMapper<TEdge, TValueType> mapper)
    {
      if (mapper != null) {
        layoutDataGraph.AddItemData(tag, mapper);
      }
    }

    /// <summary>
    /// Adds the data in the form of a mapper to the data provider.
    /// </summary>
    /// <typeparam name="TValueType">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The node data provider to add the data to.</param>
    /// <param name="tag">The tag to store the values under.</param>
    /// <param name="mapper">The mapper to add to the provider.</param>
    internal static void LoadData<TValueType>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] NodeLabelDataKey<TValueType> tag, [CanBeNull] IMapper<TNodeLabel, TValueType> mapper)
    {
      if (mapper != null) {
        layoutDataGraph.AddItemData(tag, mapper);
      }
    }

    /// <summary>
    /// Adds the data in the form of a mapper to the data provider.
    /// </summary>
    /// <typeparam name="TValueType">The type of the values stored in the provider.</typeparam>
    /// <param name="layoutDataGraph">The node data provider to add the data to.</param>
    /// <param name="tag">The tag to store the values under.</param>
    /// <param name="mapper">The mapper to add to the provider.</param>
    internal static void LoadData<TValueType>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] EdgeLabelDataKey<TValueType> tag, [CanBeNull] IMapper<TEdgeLabel, TValueType> mapper)
    {
      if (mapper != null) {
        layoutDataGraph.AddItemData(tag, mapper);
      }
    }

    internal static void LoadData<TValue>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph, [NotNull] ValueDataKey<TValue> tag, [CanBeNull] TValue value)
    {
      // The cast to object allows a null check for an unconstrained TValue; a default value type
      // such as 0 or false is not null and is still registered.
      if(((object)value!=null)) {
        layoutDataGraph.AddData(tag, value);
      }
    }

    #region node and edge comparators
    // Like LoadData() but specialcased for comparators:
    // they require mapping from local objcets to original objects, and in addition since comparators
    // are null-inclusive they need to hanble that too.
    //
    internal static void LoadNodeLocaltoOrig([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> adapter, [NotNull] ValueDataKey<Comparison<zaldaNia.Layout.Graph.Node>> tag, [CanBeNull] Comparison<TNode> comparison)
    {
      // A null comparison registers nothing, so the layout falls back to its own ordering.
      if(comparison == null) return;
      // The comparison is on the caller's TNode, while the layout sorts its own nodes, so each
      // node is mapped back through adapter.Node before comparing.
      LoadData(adapter, tag, CombinedComparator<zaldaNia.Layout.Graph.Node, TNode>(adapter.Node, comparison));
    }

    internal static void LoadEdgeLocaltoOrig([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> adapter, [NotNull] ValueDataKey<Comparison<zaldaNia.Layout.Graph.Edge>> tag, [CanBeNull] Comparison<TEdge> comparison)
    {
      if (comparison == null) return;
      // Edges are mapped back through adapter.Edge in the same way before the caller's comparison
      // sees them.
      LoadData(adapter, tag, CombinedComparator<zaldaNia.Layout.Graph.Edge, TEdge>(adapter.Edge, comparison));
    }


    internal static void LoadDataNodeLocaltoOrig([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> adapter, [NotNull] NodeDataKey<Comparison<zaldaNia.Layout.Graph.Node>> tag, [CanBeNull] ItemMapping<TNode, Comparison<TNode>> itemMapping)
    {
      // The mapped comparisons compare nodes of the layout graph, translated to TNode through
      // adapter.Node.
      LoadDataLocalToOrig(adapter, tag, itemMapping, adapter.Node);
    }

    internal static void LoadDataEdgeLocaltoOrig([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> adapter, [NotNull] NodeDataKey<Comparison<zaldaNia.Layout.Graph.Edge>> tag, [CanBeNull] ItemMapping<TNode, Comparison<TEdge>> itemMapping)
    {
      // The data key is per node while the comparisons order edges; each edge is translated to
      // TEdge through adapter.Edge.
      LoadDataLocalToOrig(adapter, tag, itemMapping, adapter.Edge);
    }

    // Common code for NodeComparators and EdgeComparators.
    // As C# infers from arguments, <TCompared> will be inferred as <Node> or <Edge>,
    // and <TOriginal> as <TNode> or <TEdge> respectively, and the lambda "toOriginalFunction"
    // needed to map from e.g. Node to TNode.
    //
    internal static void LoadDataLocalToOrig<TCompared, TOriginal>([NotNull] GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> adapter, [NotNull] NodeDataKey<Comparison<TCompared>> dataKey, [CanBeNull] ItemMapping<TNode, Comparison<TOriginal>> itemMapping, [NotNull] Func<TCompared, TOriginal> toOriginalFunction)
    {
      // A missing mapping, or one with nothing set, registers nothing for the key.
      if(itemMapping == null || !itemMapping.IsSpecified ) return;

      IMapper<TNode, Comparison<TCompared>> mapper;

      // A plain constant with no function and no auto-registration is wrapped once and shared by
      // all nodes, instead of being built on every lookup.
      if(!(itemMapping.IsMapperSpecified || itemMapping.Dictionary != null) && itemMapping.MapperFunction == null && itemMapping.IsConstantSpecified) {
        // A null constant means no ordering for any node, so the key is left unregistered.
        if(itemMapping.Constant == null) return;
        // fast-track for mappings that map every graph element to the same constant
        mapper = Mappers.FromConstant<TNode, Comparison<TCompared>>(CombinedComparator(toOriginalFunction, itemMapping.Constant));
        LoadData(adapter, dataKey, mapper);
      } else {
        IMapper<TNode, Comparison<TOriginal>> originalMapper = itemMapping.CreateMapping();

        mapper = Mappers.FromDelegate<TNode, Comparison<TCompared>>(item => {
          // A node may map to no comparison; the lambda keeps that as null instead of wrapping it.
          Comparison<TOriginal> originalComparator = originalMapper[item];
          return originalComparator == null ? null : CombinedComparator(toOriginalFunction, originalComparator);
        });
        LoadData(adapter, dataKey, mapper);
      }
    }

    /// <summary>
    /// Lifts a comparison on original items to one on layout items through f, adding a
    /// null-tolerant ordering.
    /// </summary>
    private static Comparison<TCompared> CombinedComparator<TCompared, TOriginal>(Func<TCompared, TOriginal> f, Comparison<TOriginal> comparator)
    {
      return new Comparison<TCompared>((x, y) => {
        var ox = f(x);
        var oy = f(y);

        // Items that map to null sort after every mapped item and compare equal to each other, so
        // the order stays consistent: for example with x→null and y→a, compare(x, y) is +1 and
        // compare(y, x) is -1.
        if ( ox == null && oy == null ) return 0;
        if ( ox == null ) return +1;
        if ( oy == null ) return -1;
        // The caller's comparison only ever sees two non-null originals.
        return comparator(ox, oy);
      }) ;
    }


    #endregion
    #region merging into composites

    /// <summary>
    /// Creates a layout data view that contains both data described through this layout data and
    /// through the arguments. 
    /// </summary>
    /// <param name="data">An array of layout data.</param>
    [NotNull]
    public LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> CombineWith([NotNull] params LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>[] data)
    {
      // Holds this instance first and then the arguments in their given order, so two arguments
      // give an array of length 3.
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>[] combine = new LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>[data.Length + 1];
      combine[0] = this;
      // The arguments are copied, so changing the caller's array later does not alter the
      // composite.
      Array.Copy(data, 0, combine, 1, data.Length);
      return new CompositeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>(combine);
    }
    #endregion merging into composites

    /// <summary>
    /// A boolean mapper that keeps the given collection in sync with the items mapped to <c>true</c>.
    /// </summary>
    internal sealed class CollectionMapper<TItem> : IMapper<TItem, bool>
    {
      private readonly ICollection<TItem> collection;
      private readonly DictionaryMapper<TItem, bool> membership = new DictionaryMapper<TItem, bool>(false);

      internal CollectionMapper(ICollection<TItem> collection)
      {
        this.collection = collection;
      }

      public bool this[TItem item] {
        get {
          return membership[item];
        }
        set {
          // Add and Remove run only when the state actually changes, so setting true twice adds
          // the item once and setting false on an absent item removes nothing.
          if (value && !membership[item]) {
            membership[item] = true;
            collection.Add(item);
          } else if (!value && membership[item]) {
            membership[item] = false;
            collection.Remove(item);
          }
        }
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout.Grouping;
using W3;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical {
  /// <summary>
  ///   Encapsulates sequence constraints that govern the order within layers.
  /// </summary>
  /// <remarks>
  ///   <para>
  ///     The constraints governing the order of nodes within layers are specified
  ///     and can then be used by the
  ///     <see cref = "HierarchicalLayout">zaldaNia Layout.Hierarchical.HierarchicalLayout</see>
  ///     to produce sequenced layouts.
  ///     </para>
  ///   <para>
  ///     A <see cref = "SequenceConstraintData{TNode,TEdge,TItem}">SequenceConstraintData</see>
  ///     instance may be registered with a
  ///     <see cref = "HierarchicalLayout">zaldaNia Layout.Hierarchical.HierarchicalLayout</see>
  ///     instance by setting its
  ///     <see cref = "HierarchicalLayoutCore.SequenceConstraintData">SequenceConstraintData</see>
  ///     property.
  ///     </para>
  /// </remarks>
  public sealed class SequenceConstraintData<TNode, TEdge, TItem>
    where TNode : class, TItem where TEdge : class, TItem where TItem : class {
    private readonly OrderingConstraintStore<TItem> constraintStore = new OrderingConstraintStore<TItem>();

    /// <summary>
    ///   Compares items by the comparables that an <see cref = "IMapper{K,V}" /> assigns to them.
    ///   Items without a comparable are placed last; two such items are considered equal.
    /// </summary>
    private sealed class ComparableComparer<TKey> : IComparer<TKey> {
      private readonly IMapper<TKey, IComparable> mapper;

      public ComparableComparer(IMapper<TKey, IComparable> mapper) {
        this.mapper = mapper;
      }

      public int Compare(TKey x, TKey y) {
        IComparable a = mapper[x];
        IComparable b = mapper[y];
        // Two items without a comparable compare as equal, so their relative order is left to the
        // sort.
        if (a == null && b == null) {
          return 0;
        }

        if (a == null) {
          return 1;
        }

        if (b == null) {
          return -1;
        }

        return a.CompareTo(b);
      }
    }

    private ItemMapping<TItem, IComparable> itemComparableMapping;

    /// <summary>
    ///   A constraint concerning the order within a layer that enforces the execution order for a
    /// <paramref name="beforeNode" /> and an
    /// <paramref name="afterNode" />
    /// .
    /// </summary>
    public void PlaceInOrder([NotNull] TNode beforeNode, [NotNull] TNode afterNode) {
      constraintStore.AddConstraint(beforeNode, OrderingConstraint.BeforeInstance, afterNode, false);
    }

    /// <summary>
    ///   A constraint concerning the order within a layer that enforces the execution order for a
    /// <paramref name="beforeNode" /> and an
    /// <paramref name="afterEdge" />
    /// .
    /// </summary>
    public void PlaceInOrder([NotNull] TNode beforeNode, [NotNull] TEdge afterEdge) {
      constraintStore.AddConstraint(beforeNode, OrderingConstraint.BeforeInstance, afterEdge, false);
    }

    /// <summary>
    ///   A constraint concerning the order within a layer that enforces the execution order for a
    /// <paramref name="beforeEdge" /> and an
    /// <paramref name="afterEdge" />
    /// .
    /// </summary>
    public void PlaceInOrder([NotNull] TEdge beforeEdge, [NotNull] TEdge afterEdge) {
      constraintStore.AddConstraint(beforeEdge, OrderingConstraint.BeforeInstance, afterEdge, false);
    }

    /// <summary>
    ///   A constraint concerning the order within a layer that enforces the execution order for a
    /// <paramref name="beforeEdge" /> and an
    /// <paramref name="afterNode" />
    /// .
    /// </summary>
    public void PlaceInOrder([NotNull] TEdge beforeEdge, [NotNull] TNode afterNode) {
      constraintStore.AddConstraint(beforeEdge, OrderingConstraint.BeforeInstance, afterNode, false);
    }

    /// <summary>
    ///   A constraint that enforces the fact that
    /// <paramref name="node" />
    /// should be placed at the head of its layer.
    /// </summary>
    public void PlaceAtHead([NotNull] TNode node) {
      constraintStore.AddConstraint(node, OrderingConstraint.AtHeadInstance, default(TItem), false);
    }

    /// <summary>
    ///   A constraint that enforces the fact that
    /// <paramref name="edge" />
    /// should be placed at the head of its layer.
    /// </summary>
    public void PlaceAtHead([NotNull] TEdge edge) {
      constraintStore.AddConstraint(edge, OrderingConstraint.AtHeadInstance, default(TItem), false);
    }

    /// <summary>
    ///   A constraint that enforces the fact that
    /// <paramref name="node" />
    /// should be placed at the tail of its layer.
    /// </summary>
    public void PlaceAtTail([NotNull] TNode node) {
      constraintStore.AddConstraint(node, OrderingConstraint.AtTailInstance, default(TItem), false);
    }

    /// <summary>
    ///   A constraint that enforces the fact that <paramref name="edge" /> should be placed at the tail of its layer.
    /// </summary>
    public void PlaceAtTail([NotNull] TEdge edge) {
      constraintStore.AddConstraint(edge, OrderingConstraint.AtTailInstance, default(TItem), false);
    }

    /// <summary>
    ///   Removes all previously defined constraints from this
    ///   instance.
    /// </summary>
    public void ClearConstraints() {
      constraintStore.M7ES();
    }

    /// <summary>
    ///   Returns or defines an (optional) ordering that shall be used to order the items.
    /// </summary>
    [NotNull]
    public ItemMapping<TItem, IComparable> ItemComparables {
      get {
        // The getter creates an empty mapping on first access, so reading this property also makes
        // Apply take the ranking path.
        return itemComparableMapping ?? (itemComparableMapping = new ItemMapping<TItem, IComparable>(null));
      }
      set {
        itemComparableMapping = value;
      }
    }

    internal void Apply<TNodeLabel, TEdgeLabel>(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> data)
        where TNodeLabel : class where TEdgeLabel : class {
      // With no explicit constraints and no ranking, nothing is written into the layout data.
      if (constraintStore.C7Eb() && itemComparableMapping == null) {
        return;
      }

      // The count covers both nodes and edges because constraints may relate either kind.
      int count = data.Nodes.Count + data.Edges.Count;
      OrderingConstraintStore<TItem> myConstraints = constraintStore;
      if (itemComparableMapping != null && count > 0) {
        // The ranking constraints are added to the result of B7wH on the store rather than to the
        // store itself, so repeated calls do not pile up ranking constraints in the stored set.
        myConstraints = constraintStore.B7wH();
        IMapper<TItem, IComparable> itemComparables = itemComparableMapping.CreateMapping();
        TItem[] ret = new TItem[count];
        int i = 0;
        foreach (TNode node in data.Nodes) {
          ret[i++] = node;
        }
        foreach (TEdge edge in data.Edges) {
          ret[i++] = edge;
        }
        // Sorting puts items without a comparable after all items that have one, so the loop below
        // can stop at the first null.
        ArrayOps.StableSort(ret, new ComparableComparer<TItem>(itemComparables));
        i = 0;
        List<TItem> list = new List<TItem>();
        List<TItem> list2 = new List<TItem>();
        IComparable oldComparable = null;
        // Items are grouped into runs of equal comparables; every item gets an ordering constraint
        // after each item of the previous run only. For values 1,1,2,3 both 1s come before the 2
        // and the 2 before the 3, but the two 1s get no constraint between them.
        while (i < count) {
          var item = ret[i++];
          var comp = itemComparables[item];
          if (comp == null) {
            // Items without a comparable get no ordering constraints from this ranking.
            break;
          }
          // A strictly greater value starts a new run, and the run just finished becomes the set
          // that later items must follow.
          if (oldComparable != null && comp.CompareTo(oldComparable) > 0) {
            list = list2;
            list2 = new List<TItem>();
          }
          oldComparable = comp;

          list2.Add(item);
          foreach (var item2 in list) {
            myConstraints.AddConstraint(item2, OrderingConstraint.BeforeInstance, item, false);
          }
        }
      }
      // Constraints are resolved over all nodes and edges together, then exposed as separate node
      // and edge mappers.
      var constraints = myConstraints.G7wU(data.Nodes.Concat<TItem>(data.Edges.Cast<TItem>()));
      IMapper<TNode, OrderingConstraintElement> nodeMapper = Mappers.FromDelegate<TNode, OrderingConstraintElement>((TNode key) => constraints[key], null);
      IMapper<TEdge, OrderingConstraintElement> edgeMapper = Mappers.FromDelegate<TEdge, OrderingConstraintElement>((TEdge key) => constraints[key], null);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(data, W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey, nodeMapper);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(data, W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey, edgeMapper);
    }
  }
}

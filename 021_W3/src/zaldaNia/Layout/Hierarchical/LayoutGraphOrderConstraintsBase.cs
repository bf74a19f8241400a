/*
 * Keeps ordering constraints between graph items by giving each item its own
 * OrderingConstraintElement in a two-way map and recording constraints between those elements in
 * one shared OrderingConstraintStore. Each method turns items into elements through itemMapping,
 * calls the store, and turns store results back into items through the reverse lookup from x2x().
 * Results whose element has no item are dropped. AddConstraint and UpdateElementData create
 * elements on demand, while the query and remove methods return empty sequences or do nothing for
 * items that have no element. BuildOrderConstraints fills a mapping from existing graph data
 * before an instance is constructed around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Base container class for ordering constraints on <see cref="LayoutGraph"/> elements stored in a <see cref="LayoutGraphContext"/>.
    /// </summary>
    /// <typeparam name="TItem">The type of the elements the constraints are applied to.</typeparam>
    public abstract class LayoutGraphOrderConstraintsBase<TItem> where TItem : class
    {
        /// <summary>
        /// The single store shared by all elements; each element this class creates is constructed
        /// with this store.
        /// </summary>
        internal readonly W3.OrderingConstraintStore<W3.OrderingConstraintElement> constraints;
        /// <summary>
        /// Pairs each item with its element; x2x() gives the reverse lookup that turns elements
        /// from the store back into items.
        /// </summary>
        internal readonly W3.TwoWayMap<TItem, W3.OrderingConstraintElement> itemMapping;

        /// <summary>
        /// Either argument may be null, and CreateEmpty passes neither.
        /// </summary>
        internal LayoutGraphOrderConstraintsBase(
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> orderingConstraints,
            W3.TwoWayMap<TItem, W3.OrderingConstraintElement> mapping)
        {
            // Null arguments are replaced by a fresh store and map, so both fields are never null
            // afterwards.
            constraints = orderingConstraints ?? new W3.OrderingConstraintStore<W3.OrderingConstraintElement>();
            itemMapping = mapping ?? new W3.TwoWayMap<TItem, W3.OrderingConstraintElement>();
        }

        /// <summary>
        /// Returns all ordering constraints that this instance stores.
        /// It consists of a tuple with the source node, the constraint and the target node.
        /// </summary>
        /// <returns>A collection of tuples, where the first element is a node, the second element is an ordering constraint and the last element is another node or null.</returns>
        [NotNull]
        public IEnumerable<Tuple<TItem, OrderingConstraint, TItem>> GetAllConstraints()
        {
            // Store entries whose source element, or non-null target element, has no mapped item
            // come back as null from OrderConstraintMapToTuple and are filtered out here.
            return constraints.P7EH().Select(OrderConstraintMapToTuple)
                .Where(tuple => tuple != null);
        }

        /// <summary>
        /// Indicates whether this instance does not have defined order constraints.
        /// </summary>
        public bool IsEmpty => constraints.C7Eb();

        /// <summary>
        /// Indicates whether the given item has ordering constraints.
        /// </summary>
        /// <param name="item">The item whose constraints should be examined.</param>
        /// <returns><c>true</c> if there are associated ordering constraints, <c>false</c> otherwise</returns>
        public bool HasConstraints([NotNull] TItem item)
        {
            // An item that was never constrained has no element, so the result is false without
            // asking the store.
            OrderingConstraintElement nodeElement = itemMapping[item] as OrderingConstraintElement;
            return nodeElement != null && constraints.V7E3(nodeElement);
        }

        /// <summary>
        /// Removes a constraint from the instance.
        /// </summary>
        /// <param name="sourceItem">The source node of the constraint.</param>
        /// <param name="orderingConstraint">An ordering constraint associated with <paramref name="sourceItem"/>.</param>
        /// <param name="targetItem">The other node of this constraint.</param>
        public void RemoveConstraint([NotNull] TItem sourceItem, [NotNull] OrderingConstraint orderingConstraint,
            [CanBeNull] TItem targetItem)
        {
            OrderingConstraintElement source = itemMapping[sourceItem];
            // An unknown source has no constraints to remove.
            if (source is null)
            {
                return;
            }

            if (targetItem is null)
            {
                // A null target selects the two-argument a7Eo overload, the same call
                // RemoveConstraint(item, constraint) makes, used for constraints such as AtHead or
                // AtTail that have no second item.
                constraints.a7Eo(source, orderingConstraint);
                return;
            }

            // A target without an element cannot be part of any stored constraint, so nothing is
            // removed and no error is raised.
            if (itemMapping[targetItem] is OrderingConstraintElement target)
            {
                constraints.u7EQ(source, orderingConstraint, target);
            }
        }


        /// <summary>
        /// Elements for both items are created on demand, so fresh items need no prior
        /// registration; a null reference is passed to the store as a null element.
        /// </summary>
        internal void AddConstraint([NotNull] TItem item, OrderingConstraint constraint, [CanBeNull] TItem reference = null)
        {
            OrderingConstraintElement itemElement = itemMapping.g2y(item);
            if (itemElement == null)
            {
                itemElement = new OrderingConstraintElement(constraints);
                itemMapping.o2R(item, itemElement);
            }

            W3.OrderingConstraintElement referenceElement = null;
            if (reference != null)
            {
                referenceElement = itemMapping.g2y(reference);
                if (referenceElement == null)
                {
                    referenceElement = new OrderingConstraintElement(constraints);
                    itemMapping.o2R(reference, referenceElement);
                }
            }

            constraints.AddConstraint(itemElement, constraint, referenceElement, false);
        }

        /// <summary>
        /// Each target element is mapped back to its item without null filtering, unlike
        /// GetConnectedConstraints.
        /// </summary>
        internal IEnumerable<Tuple<OrderingConstraint, TItem>> GetConstraintsWithTargets(TItem item)
        {
            OrderingConstraintElement element = itemMapping[item];
            if (element == null)
            {
                return Enumerable.Empty<Tuple<OrderingConstraint, TItem>>();
            }

            return constraints.M7E1(element).Select(GetConstraintElementTuple);
        }

        /// <summary>
        /// Both items need elements; if either is missing, no constraint can connect them, so the
        /// result is empty.
        /// </summary>
        internal IEnumerable<OrderingConstraint> GetConstraintsBetween(TItem sourceItem, TItem targetItem)
        {
            OrderingConstraintElement source = itemMapping[sourceItem];
            OrderingConstraintElement target = itemMapping[targetItem];
            if (source == null || target == null)
            {
                return Enumerable.Empty<OrderingConstraint>();
            }

            return constraints.g7Em(source, target);
        }

        internal IEnumerable<OrderingConstraint> GetConstraints(TItem item)
        {
            OrderingConstraintElement element = itemMapping[item];
            if (element == null)
            {
                return Enumerable.Empty<OrderingConstraint>();
            }

            return constraints.c7EN(element);
        }

        internal IEnumerable<Tuple<OrderingConstraint, TItem>> GetConnectedConstraints(TItem item)
        {
            OrderingConstraintElement element = itemMapping[item];
            if (element == null)
            {
                return Enumerable.Empty<Tuple<OrderingConstraint, TItem>>();
            }

            // A null target element yields a tuple with a null item, while a target element with
            // no mapped item yields null, which the Where step removes.
            return constraints.W7Eu(element)
                .Select(GetConnectedConstraintElementTuple)
                .Where(tuple => tuple != null);
        }

        internal void RemoveConstraints(TItem item)
        {
            OrderingConstraintElement element = itemMapping[item];
            if (element != null)
            {
                this.constraints.g7ED(element);
            }
        }

        /// <summary>
        /// The method walks the elements and records each one that has a non-null constraint
        /// element in elementMapping. It returns the store from G7wG of the last such element, or
        /// null when elements is null or none is mapped. For example, with three nodes where only
        /// the second has data, the result is that node's store and one mapping pair, and callers
        /// fall back to a new store on null.
        /// </summary>
        [CanBeNull]
        internal static W3.OrderingConstraintStore<W3.OrderingConstraintElement> BuildOrderConstraints<TElement>([CanBeNull] IEnumerable<TElement> elements,
            [NotNull] IMapper<TElement, W3.OrderingConstraintElement> constraintMapping, [NotNull] W3.TwoWayMap<TItem, W3.OrderingConstraintElement> elementMapping) where TElement : class, TItem
        {
            W3.OrderingConstraintStore<W3.OrderingConstraintElement> result = null;
            if (elements != null)
            {
                foreach (TElement element in elements)
                {
                    W3.OrderingConstraintElement constraintElement = constraintMapping[element];
                    if (constraintElement != null)
                    {
                        // Each mapped element overwrites result, so the value depends on the
                        // elements sharing one store.
                        result = constraintElement.G7wG();
                        elementMapping.o2R(element, constraintElement);
                    }
                }
            }

            return result;
        }

        internal void RemoveConstraint(TItem item, OrderingConstraint constraint)
        {
            OrderingConstraintElement element = itemMapping[item];
            if (element != null)
            {
                constraints.a7Eo(element, constraint);
            }
        }

        /// <summary>
        /// The old item's constraints are moved to the new item only if the old element exists and
        /// V7E3 reports it as present in the store. The new item's element is created if it is
        /// missing, then both elements are passed to j7EJ in old-to-new order.
        /// </summary>
        internal void UpdateElementData(TItem oldItem, TItem newItem)
        {
            OrderingConstraintElement oldElement = itemMapping.g2y(oldItem);
            if (oldElement == null || !constraints.V7E3(oldElement))
            {
                return;
            }

            OrderingConstraintElement newElement = itemMapping.g2y(newItem);
            if (newElement == null)
            {
                newElement = new OrderingConstraintElement(constraints);
                itemMapping.o2R(newItem, newElement);
            }

            constraints.j7EJ(oldElement, newElement);
        }

        /// <summary>
        /// conversion from internal representation to the item mapping representation
        /// </summary>
        /// <param name="a">The bean part, which is an internal representation</param>
        /// <returns>a tuple of ordering constraint and two graph items</returns>
        private Tuple<TItem, OrderingConstraint, TItem> OrderConstraintMapToTuple(Tuple<W3.OrderingConstraintElement, OrderingConstraint, W3.OrderingConstraintElement> a)
        {
            TItem tItem = itemMapping.x2x()[a.Item1];
            // Because TItem is a class, default(TItem) is null, so this check rejects sources with
            // no mapped item.
            if (tItem != default(TItem))
            {
                // A binary constraint is kept only if its target also maps back to an item, while
                // a unary constraint with a null Item3 is kept with a null target.
                if (a.Item3 != null)
                {
                    TItem tItem2 = itemMapping.x2x()[a.Item3];
                    if (tItem2 != default(TItem))
                    {
                        return Tuple.Create(tItem, a.Item2, tItem2);
                    }
                }
                else
                {
                    return Tuple.Create(tItem, a.Item2, default(TItem));
                }
            }

            return null;
        }

        private Tuple<OrderingConstraint, TItem> GetConstraintElementTuple(Tuple<OrderingConstraint, W3.OrderingConstraintElement> a)
        {
            return Tuple.Create(a.Item1, itemMapping.x2x()[a.Item2]);
        }

        private Tuple<OrderingConstraint, TItem> GetConnectedConstraintElementTuple(Tuple<OrderingConstraint, W3.OrderingConstraintElement> a)
        {
            if (a.Item2 is null)
            {
                // The explicit type arguments let default produce a null TItem for constraints
                // that have no target.
                return Tuple.Create<OrderingConstraint, TItem>(a.Item1, default);
            }

            if (itemMapping.x2x()[a.Item2] is TItem tItem)
            {
                return Tuple.Create(a.Item1, tItem);
            }

            return null;
        }
    }
}

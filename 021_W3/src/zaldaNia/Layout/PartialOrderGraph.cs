using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;

using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
	/// <inheritdoc />
	/// <summary>
	/// <p>
	/// A structure to maintain an arbitrary ordering of a set of items in a partial order.
	/// </p>
	/// <p>
	/// The subject items form the elements of the order, the predicate items serve as its labels.
	/// </p>
	/// <p>
	/// Each ordering is kept as an edge of a structure graph. An ordering without an object item
	/// points to a shared root node.
	/// </p>
	/// </summary>
	/// <typeparam name="TSubject">The type of subject items the order is to represent.</typeparam>
	/// <typeparam name="TPredicate">The type of predicate items allowed.
	/// </typeparam>
	internal class PartialOrderGraph<TSubject, TPredicate>
		where TSubject : class
		where TPredicate : class
	{
		/// <summary>
		/// Each item is a node and each order an edge tagged with its predicate; an order without
		/// an object item points to the shared root.
		/// </summary>
		private readonly LayoutGraph _structure;
		private readonly Node _root;
		private readonly IdentityDictionary<TSubject, Node> _subjectsTo = new IdentityDictionary<TSubject, Node>(); // item to node
        /// <summary>
        /// Instantiate this structure.
        /// </summary>
		public PartialOrderGraph()
		{
			_structure = LayoutGraph.CreateStructureGraph();
			// The root is created first, so it is always the first node; ToOrderList relies on
			// this when it skips it.
			_root = _structure.CreateNode();
		}

		/// <summary>
		/// Determines whether this structure is free of cycles over all items.
		/// </summary>
		/// <returns>Returns true iff there are no cycles.</returns>
		internal bool IsPartialOrder()
		{
			return W3.TopologicalSorting.IsAcyclic(_structure, new int[_structure.Nodes.Count]);
		}

		/// <summary>
		/// Queries the predicate items by subject.
		/// </summary>
		/// <param name="subject"></param>
		/// <returns></returns>
		public IEnumerable<TPredicate> QueryPredicates(TSubject subject)
		{
			var node = _subjectsTo[subject];
			return node == null
				? Enumerable.Empty<TPredicate>()
				: node.OutEdges.Where(edge => edge.Target == _root).Select(edge => (TPredicate)edge.Tag);
		}

		/// <summary>
		/// Queries the predicate items by their respective subject and object.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public IEnumerable<TPredicate> QueryPredicates(TSubject source, TSubject target)
		{
			var node1 = _subjectsTo[source];
			var node2 = _subjectsTo[target];
			if (node1 != null && node2 != null && node1.OutDegree > 0 && node2.InDegree > 0)
			{
				// Scans whichever side has fewer edges; both give the same predicates.
				if (node1.OutDegree < node2.InDegree)
				{
					return node1.OutEdges.Where(edge => edge.Target == node2).Select(edge => (TPredicate)edge.Tag);
				}
				return node2.InEdges.Where(edge => edge.Source == node1).Select(edge => (TPredicate)edge.Tag);
			}
			return Enumerable.Empty<TPredicate>();
		}

		/// <summary>
		/// Checks whether a subject item exists in the structure.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool Contains(TSubject item)
		{
			var node = _subjectsTo[item];
			// An item whose orders were all removed keeps its node but counts as absent.
			return node != null && node.Degree > 0;
		}

		/// <summary>
		/// Queries subject items with predecessors along with their <see cref="TPredicate"/> predicate items.
		/// </summary>
		[NotNull]
		public IEnumerable<Tuple<TPredicate, TSubject>> QueryPredecessors(TSubject item)
		{
			var node = _subjectsTo[item];
			if (node != null)
			{
				return node.OutEdges
					.Where(edge => edge.Target != _root)
					.Select(edge => Tuple.Create((TPredicate)edge.Tag, (TSubject)edge.Target.Tag));

			}
			return Enumerable.Empty<Tuple<TPredicate, TSubject>>();
		}

		/// <summary>
		/// Queries directional subject items with successors for a  <see cref="TPredicate"/> predicate item.
		/// </summary>
		[NotNull]
		public IEnumerable<Tuple<TPredicate, TSubject>> QuerySuccessors(TSubject item)
		{
			var node = _subjectsTo[item];
			if (node != null)
			{
				return node.OutEdges
					.Select(edge => Tuple.Create((TPredicate)edge.Tag, (TSubject)edge.Target.Tag));

			}
			return Enumerable.Empty<Tuple<TPredicate, TSubject>>();
		}


        /// <inheritdoc />
        /// <summary>
        /// Traverse the complete order graph on each edge (i.e. connection).
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.SpecialName]
        public IEnumerable<Tuple<TSubject, TPredicate, TSubject>> GetEnumerator()
        {
            // Root edges yield a null object item, because the root has no tag.
            return _structure.Edges.Select(edge =>
                Tuple.Create((TSubject)edge.Source.Tag, (TPredicate)edge.Tag, (TSubject)edge.Target.Tag));
        }
        /// <inheritdoc />
        /// <summary>
        /// Copies all orderings of this structure into another structure, mapping the items by the given callback.
        /// </summary>
        internal void ToOrderList<TObject>(PartialOrderGraph<TObject, TPredicate> @out, Func<TSubject, TObject> toObject) where TObject : class
        {
            var dataMap = _structure.CreateNodeDataMap<Node>();
            dataMap[_root] = @out._root;
            // Skip(1) leaves out the root, which was mapped to the target root above.
            foreach (var u in _structure.Nodes.Skip(1))
            {
                // all nodes but the root node have subjects
                var subject = toObject((TSubject)u.Tag);

                // Items mapping to the same object share one node in the target, so their orders
                // merge there.
                var node = @out.FindEquivalentNode(subject);

                dataMap[u] = node;
            }
            foreach (var edge in _structure.Edges)
            {
                var source = dataMap[edge.Source];
                var target = dataMap[edge.Target];

                var duplicatedEdge = @out._structure.CreateEdge(source, target);
                duplicatedEdge.Tag = edge.Tag;
            }

            // The map belongs to this structure's graph and must be released after use.
            _structure.DisposeDataMap(dataMap);
        }

        /// <inheritdoc />
        /// <summary>
        /// At each stage of item subdivision, new items may be introduced which are equivalent in terms
        /// of the specified <paramref name="toObject"/> sequence correspondence, but which do not yet
        /// exist in this structure. This method is used to obtain or even construct such items in this structure,
        /// together with a lookup store to prevent instantiation of already processed ones.
        /// </summary>
        internal IMapper<TSubject, TObject> AccurateRepeatableLookup<TObject>(
            [CanBeNull] IEnumerable<TSubject> items,
            Func<TObject> newTObject, PartialOrderGraph<TObject, TPredicate> @out) where TObject : class
        {
            var selectedSubjects = items == null ? null : new HashSet<TSubject>(items);
            var accurateObjects = new IdentityDictionary<TSubject, TObject>();
            var relevantOrders = new List<Tuple<TSubject, TPredicate, TSubject>>();
            TObject p;
            TObject t;
            foreach (var quint in GetEnumerator())
            {
                // With a selection, an order is kept only when its subject and any object item are
                // both selected; orders on the root need only the subject.
                if (selectedSubjects == null || (selectedSubjects.Contains(quint.Item1) && (quint.Item3 == null || selectedSubjects.Contains(quint.Item3))))
                {
                    // Each subject gets one new object on first sight and reuses it afterwards, so
                    // repeated items map consistently.
                    p = accurateObjects[quint.Item1];
                    if (p == null)
                    {
                        p = newTObject();
                        accurateObjects[quint.Item1] = p;
                    }
                    if (quint.Item3 != null)
                    {
                        t = accurateObjects[quint.Item3];
                        if (t == null)
                        {
                            t = newTObject();
                            accurateObjects[quint.Item3] = t;
                        }
                    }
                    else
                    {
                        t = default(TObject);
                    }

                    relevantOrders.Add(quint);
                }
            }
            // Each kept order is created once in the target, from the objects mapped above.
            foreach (var quint in relevantOrders)
            {
                var source = accurateObjects[quint.Item1];
                var target = quint.Item3 != null ? accurateObjects[quint.Item3] : default(TObject);

                @out.CreateOrder(source, quint.Item2, target, false);
            }

            return accurateObjects;
        }
		/// <summary>
		/// Gets or creates the counterpart node for a given item.
		/// </summary>
		private Node FindEquivalentNode(TSubject item)
		{
			// A null item stands for the root, letting orders without an object share it.
			if (item == null)
			{
				return _root;
			}
			var node = _subjectsTo[item];
			if (node == null)
			{
				node = _structure.CreateNode();
				node.Tag = item;
				_subjectsTo[item] = node;
			}
			return node;
		}

		/// <summary>
		/// Remove all ordering from the specified item, subject and predicate.
		/// </summary>
		/// <param name="item"></param>
		public void Remove([NotNull] TSubject item)
		{
			var node = _subjectsTo[item];
			if (node != null)
			{
				// The cursor walks both in and out edges, so the item is cleared as subject and as
				// object.
				var edges = node.Edges.GetCursor();
				while (edges.Ok)
				{
					_structure.Remove(edges.Current);
					edges.Next();
				}
			}
		}

		/// <summary>
		/// Subtracts the order induced by a specific item, subject and predicate.
		/// </summary>
		public void Remove([NotNull] TSubject item, TPredicate predicate)
		{
			var node = _subjectsTo[item];
			if (node != null)
			{
				var edges = node.Edges.GetCursor();
				while (edges.Ok)
				{
					// Predicates are compared by reference, not by equality.
					if (edges.Current.Tag == (object)predicate)
					{
						_structure.Remove(edges.Current);
					}
					edges.Next();
				}
			}
		}


		/// <summary>
		/// Subtracts a specific order ponit by its two subject items and predicate item.
		/// </summary>
		public void Remove([NotNull] TSubject fromItem, TPredicate ttr, [NotNull] TSubject toItem)
		{
			var node = _subjectsTo[fromItem];
			var otherNode = _subjectsTo[toItem];
			if (node != null && otherNode != null)
			{
				var edges = node.OutEdges.GetCursor();
				while (edges.Ok)
				{
					if (edges.Current.Target == otherNode && edges.Current.Tag == (object)ttr)
					{
						_structure.Remove(edges.Current);
					}
					edges.Next();
				}
			}
		}

		/// <summary>
		/// Removed all order relations from this structure.
		/// </summary>
		public void Clear()
		{
			var edges = _structure.Edges.GetCursor();

			while (edges.Ok)
			{
				_structure.Remove(edges.Current);
				edges.Next();
			}
		}

		/// <summary>
		/// Removed all order relations from the specified item.
		/// </summary>
		/// <param name="item"></param>
		public void RemovePartial(TSubject item)
		{
			var node = _subjectsTo[item];
			if (node != null)
			{
				// Removing and reinserting the node drops all its edges while keeping the node and
				// its lookup entry.
				_structure.Remove(node);
				_structure.Reinsert(node);
			}
		}


		/// <summary>
		/// Checks whether this structure is empty of any ordering.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsEmpty()
		{
			return _structure.Edges.Count == 0;
		}

		/// <summary>
		/// Inserts a new ordering between two subject items with a predicate item.
		/// </summary>
		/// <param name="subject"></param>
		/// <param name="predicate"></param>
		/// <param name="obj"></param>
		/// <param name="bidirectional"></param>
		public void CreateOrder([NotNull] TSubject subject, [NotNull] TPredicate predicate, [CanBeNull] TSubject obj, bool bidirectional = false)
		{
			var node = FindEquivalentNode(subject);
			var node2 = FindEquivalentNode(obj);
			_structure.CreateEdge(node, node2).Tag = predicate;
			// No reverse edge is made to the root, since the root never acts as a subject.
			if (bidirectional && node2 != _root)
			{
				_structure.CreateEdge(node2, node).Tag = predicate;
			}
		}

		/// <summary>
		/// Moves all orderings of an item over to another item.
		/// </summary>
		public void Redirect(TSubject oldItem, TSubject newItem)
		{
			var node = _subjectsTo[oldItem];
			// An item without orders has nothing to move, so no node is created for the new item.
			if (node != null && node.Degree > 0)
			{
				var node2 = FindEquivalentNode(newItem);

				// Redirecting an item onto itself would loop forever, as its edges would never
				// leave it.
				if (node != node2)
				{
					// Each ChangeEdge moves the first edge away, so the loop ends when none is
					// left.
					while (node.FirstOutEdge != null)
					{
						_structure.ChangeEdge(node.FirstOutEdge, node2, node.FirstOutEdge.Target, null);
					}
					while (node.FirstInEdge != null)
					{
						_structure.ChangeEdge(node.FirstInEdge, node.FirstInEdge.Source, node2, null);
					}
				}
			}
		}

	}
}

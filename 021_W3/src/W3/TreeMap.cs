/*
 * Implements an ordered dictionary as a red-black tree of Node objects joined by left, right and
 * parent links. Keys are ordered by the supplied IComparer or, when none is given, by casting each
 * key to IComparable. Lookups, Put and RemoveKey all start from FindNode's binary descent. New
 * nodes go through InsertIntoTree and then FixAfterInsert, removals go through DeleteNode and
 * FixAfterDelete, and both fix-ups restore the coloring with RotateLeft and RotateRight. Within
 * this class, root is shared by every member and count changes only in Put, RemoveNode and Clear,
 * while the key, value and entry collections are live views over the same map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Utils;


namespace W3
{
	/// <summary>
	/// Both type parameters are reference types, so default(TKey) and default(TValue) are null, and
	/// that null is what lookups and FirstKey or LastKey hand back for a missing entry.
	/// </summary>
	internal class TreeMap<TKey, TValue> : IDictionary<TKey, TValue>, ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable where TKey : class where TValue : class 
	{
		/// <summary>
		/// With no comparer, keys must implement IComparable or CompareKeys throws
		/// InvalidCastException. No comparison runs while the map is empty, so the first key stored
		/// is never checked.
		/// </summary>
		public TreeMap()
		{
		}

		/// <summary>
		/// A null comparer here behaves the same as the parameterless constructor.
		/// </summary>
		public TreeMap(IComparer<TKey> comparer)
		{
			this.comparer = comparer;
		}

		/// <summary>
		/// Unlike Get, this lets a caller tell a missing key from a key stored with a null value;
		/// value is null when the key is absent.
		/// </summary>
		public bool TryGetValue(TKey key, out TValue value)
		{
			TValue found = default(TValue);
			Node node = this.FindNode(key);
			bool result;
			if (node != null)
			{
				found = node.GetValue();
				result = true;
			}
			else
			{
				result = false;
			}
			value = found;
			return result;
		}

		/// <summary>
		/// The getter returns null for a missing key rather than throwing; the setter inserts or
		/// replaces through Put.
		/// </summary>
		public TValue this[TKey key]
		{
			get
			{
				return this.Get(key);
			}
			set
			{
				this.Put(key, value);
			}
		}

		/// <summary>
		/// Only item.Key is used, so the entry is removed whatever value it holds; the result comes
		/// from comparing count before and after RemoveKey.
		/// </summary>
		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			int before = this.count;
			this.RemoveKey(item.Key);
			return before != this.count;
		}

		public int Count
		{
			get
			{
				return this.count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool ContainsKey(TKey key)
		{
			return this.FindNode(key) != null;
		}

		/// <summary>
		/// Goes through Put, so an existing key gets its value replaced and no exception is raised
		/// for a duplicate.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			this.Put(key, value);
		}

		/// <summary>
		/// Removes the node FindNode located and reports whether one existed; RemoveNode adjusts
		/// count.
		/// </summary>
		bool IDictionary<TKey, TValue>.Remove(TKey key)
		{
			Node node = this.FindNode(key);
			bool result;
			if (node != null)
			{
				this.RemoveNode(node);
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			this.Put(item.Key, item.Value);
		}

		/// <summary>
		/// Only the root reference and count are reset, and the nodes are left to the garbage
		/// collector; Keys and Values stay valid because they read the map itself.
		/// </summary>
		public void Clear()
		{
			this.root = null;
			this.count = 0;
		}

		/// <summary>
		/// object.Equals treats two nulls as equal, so a key stored with null matches a pair whose
		/// value is null.
		/// </summary>
		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			Node node = this.FindNode(item.Key);
			return node != null && object.Equals(node.GetValue(), item.Value);
		}

		/// <summary>
		/// Writes entries in iteration order starting at index; a too-short array makes the
		/// indexing throw IndexOutOfRangeException partway through, after some slots are already
		/// written.
		/// </summary>
		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index)
		{
			IEnumerator<KeyValuePair<TKey, TValue>> enumerator = this.GetEnumerator();
			while (enumerator.MoveNext())
			{
				array[index++] = enumerator.Current;
			}
			enumerator.Dispose();
		}

		/// <summary>
		/// Created on first use and cached, so every call returns the same view, which reads the
		/// live map rather than a copy.
		/// </summary>
		public ICollection<TKey> Keys
		{
			get
			{
				if (this.keys == null)
				{
					this.keys = new TreeMap<TKey, TValue>.KeyCollection(this);
				}
				return this.keys;
			}
		}

		public ICollection<TValue> Values
		{
			get
			{
				if (this.values == null)
				{
					this.values = new TreeMap<TKey, TValue>.ValueCollection(this);
				}
				return this.values;
			}
		}

		/// <summary>
		/// Entries builds a new EntryCollection on each call, and its enumerator records the tree's
		/// nodes at the moment it is created.
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return this.Entries().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		/// <summary>
		/// Turns node's left child into the subtree's top. Example: N with left child P, where P's
		/// right subtree is B: afterwards P sits where N was, N is P's right child and B becomes
		/// N's left subtree, so the in-order sequence is unchanged. Nothing happens if node or its
		/// left child is null.
		/// </summary>
		public void RotateRight(Node node)
		{
			if (node == null)
			{
				return;
			}
			Node pivot = TreeMap<TKey, TValue>.Left(node);
			if (pivot == null)
			{
				return;
			}
			node.Left = TreeMap<TKey, TValue>.Right(pivot);
			if (TreeMap<TKey, TValue>.Right(pivot) != null)
			{
				TreeMap<TKey, TValue>.Right(pivot).SetParent(node);
			}
			// N's old parent must be read here, before node.SetParent(pivot) below overwrites it,
			// so that P can be hooked into the correct parent slot or become root.
			pivot.SetParent(TreeMap<TKey, TValue>.ParentOf(node));
			if (TreeMap<TKey, TValue>.ParentOf(node) == null)
			{
				this.root = pivot;
			}
			else if (object.ReferenceEquals(node, TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(node))))
			{
				TreeMap<TKey, TValue>.ParentOf(node).Right = pivot;
			}
			else
			{
				TreeMap<TKey, TValue>.ParentOf(node).Left = pivot;
			}
			pivot.Right = node;
			node.SetParent(pivot);
		}

		/// <summary>
		/// Mirror of RotateRight: node's right child takes its place, node becomes that child's
		/// left child, and the child's former left subtree moves to node's right.
		/// </summary>
		public void RotateLeft(Node node)
		{
			if (node == null)
			{
				return;
			}
			Node pivot = TreeMap<TKey, TValue>.Right(node);
			if (pivot == null)
			{
				return;
			}
			node.Right = TreeMap<TKey, TValue>.Left(pivot);
			if (TreeMap<TKey, TValue>.Left(pivot) != null)
			{
				TreeMap<TKey, TValue>.Left(pivot).SetParent(node);
			}
			pivot.SetParent(TreeMap<TKey, TValue>.ParentOf(node));
			if (TreeMap<TKey, TValue>.ParentOf(node) == null)
			{
				this.root = pivot;
			}
			else if (object.ReferenceEquals(node, TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node))))
			{
				TreeMap<TKey, TValue>.ParentOf(node).Left = pivot;
			}
			else
			{
				TreeMap<TKey, TValue>.ParentOf(node).Right = pivot;
			}
			pivot.Left = node;
			node.SetParent(pivot);
		}

		/// <summary>
		/// When the tree is empty the node becomes root directly and FixAfterInsert is skipped;
		/// otherwise it is linked as a leaf and the coloring is repaired.
		/// </summary>
		private void InsertNode(Node node)
		{
			if (this.root == null)
			{
				this.root = node;
				return;
			}
			this.InsertIntoTree(node);
			this.FixAfterInsert(node);
		}

		/// <summary>
		/// Plain binary search tree descent to a free leaf slot; keys that compare equal go to the
		/// right, although Put already returns early for a key that exists.
		/// </summary>
		private void InsertIntoTree(Node node)
		{
			Node parent = null;
			Node current = this.root;
			while (current != null)
			{
				parent = current;
				if (this.CompareNodes(node, current) < 0)
				{
					current = TreeMap<TKey, TValue>.Left(current);
				}
				else
				{
					current = TreeMap<TKey, TValue>.Right(current);
				}
			}
			node.SetParent(parent);
			if (parent == null)
			{
				this.root = node;
				return;
			}
			// Repeats the final comparison from the loop to choose which of parent's slots
			// receives the node.
			if (this.CompareNodes(node, parent) < 0)
			{
				parent.Left = node;
				return;
			}
			parent.Right = node;
		}

		/// <summary>
		/// With at most one child, the node itself is unlinked. With two children, the in-order
		/// successor's key and value are copied into node and the successor is unlinked instead.
		/// The returned node is the one actually detached, which can differ from the argument.
		/// </summary>
		private Node DeleteNode(Node node)
		{
			Node removed;
			if (TreeMap<TKey, TValue>.Left(node) == null || TreeMap<TKey, TValue>.Right(node) == null)
			{
				removed = node;
			}
			else
			{
				// A node with two children has a right subtree, so its successor is that subtree's
				// minimum and has no left child, which makes the one-child splice below apply to
				// it.
				removed = TreeMap<TKey, TValue>.Successor(node);
				node.SetKey(removed.GetKey());
				node.SetValue(removed.GetValue());
				node = removed;
			}
			Node child;
			if (TreeMap<TKey, TValue>.Left(removed) != null)
			{
				child = TreeMap<TKey, TValue>.Left(removed);
			}
			else
			{
				child = TreeMap<TKey, TValue>.Right(removed);
			}
			// The single child is moved up into removed's place. Only a black removed node changes
			// black heights along that path, so the fix-up runs only then.
			if (child != null)
			{
				child.SetParent(TreeMap<TKey, TValue>.ParentOf(removed));
				if (TreeMap<TKey, TValue>.ParentOf(removed) == null)
				{
					this.root = child;
				}
				else if (object.ReferenceEquals(removed, TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(removed))))
				{
					TreeMap<TKey, TValue>.ParentOf(removed).Left = child;
				}
				else
				{
					TreeMap<TKey, TValue>.ParentOf(removed).Right = child;
				}
				if (TreeMap<TKey, TValue>.IsBlack(removed))
				{
					this.FixAfterDelete(child);
				}
			}
			else if (removed.IsRoot())
			{
				// A childless node with no parent was the only node in the tree.
				this.root = null;
			}
			else
			{
				// For a childless node the fix-up runs while removed is still linked, acting as
				// the missing leaf, because FixAfterDelete needs its parent and sibling; the node
				// is detached only afterwards.
				if (TreeMap<TKey, TValue>.IsBlack(removed))
				{
					this.FixAfterDelete(removed);
				}
				if (TreeMap<TKey, TValue>.ParentOf(removed) != null)
				{
					if (object.ReferenceEquals(TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(removed)), removed))
					{
						TreeMap<TKey, TValue>.ParentOf(removed).Left = null;
					}
					else if (object.ReferenceEquals(TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(removed)), removed))
					{
						TreeMap<TKey, TValue>.ParentOf(removed).Right = null;
					}
					removed.SetParent(null);
				}
			}
			return removed;
		}

		/// <summary>
		/// node carries an extra black after a deletion. The loop moves that deficit upward or
		/// removes it by rotation, and stops once node is red or is the root; the final ColorBlack
		/// absorbs the deficit.
		/// </summary>
		private void FixAfterDelete(Node node)
		{
			while (!object.ReferenceEquals(node, this.root) && TreeMap<TKey, TValue>.IsBlack(node))
			{
				if (object.ReferenceEquals(node, TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node))))
				{
					Node sibling = TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(node));
					// A red sibling is recolored and rotated above the parent, so the loop
					// continues with a black sibling, which the remaining cases require.
					if (TreeMap<TKey, TValue>.IsRed(sibling))
					{
						TreeMap<TKey, TValue>.ColorBlack(sibling);
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(node));
						this.RotateLeft(TreeMap<TKey, TValue>.ParentOf(node));
						sibling = TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(node));
					}
					// IsBlack returns true for a missing node, so a null nephew counts as black
					// here.
					if (TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Left(sibling)) && TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Right(sibling)))
					{
						// With both nephews black, coloring the sibling red balances the two
						// sides, and the deficit moves up to the parent.
						TreeMap<TKey, TValue>.ColorRed(sibling);
						node = TreeMap<TKey, TValue>.ParentOf(node);
					}
					else
					{
						// Near nephew red and far nephew black: rotating at the sibling makes the
						// far nephew red, so the closing rotation applies.
						if (TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Right(sibling)))
						{
							TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.Left(sibling));
							TreeMap<TKey, TValue>.ColorRed(sibling);
							this.RotateRight(sibling);
							sibling = TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(node));
						}
						// The sibling takes the parent's color, the parent and far nephew turn
						// black and a left rotation at the parent restores black heights; setting
						// node to root ends the loop.
						this.SetColor(sibling, TreeMap<TKey, TValue>.IsRed(TreeMap<TKey, TValue>.ParentOf(node)));
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.Right(sibling));
						this.RotateLeft(TreeMap<TKey, TValue>.ParentOf(node));
						node = this.root;
					}
				}
				else
				{
					// Mirror of the branch above, for node as its parent's right child.
					Node sibling2 = TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node));
					if (TreeMap<TKey, TValue>.IsRed(sibling2))
					{
						TreeMap<TKey, TValue>.ColorBlack(sibling2);
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(node));
						this.RotateRight(TreeMap<TKey, TValue>.ParentOf(node));
						sibling2 = TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node));
					}
					if (TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Left(sibling2)) && TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Right(sibling2)))
					{
						TreeMap<TKey, TValue>.ColorRed(sibling2);
						node = TreeMap<TKey, TValue>.ParentOf(node);
					}
					else
					{
						if (TreeMap<TKey, TValue>.IsBlack(TreeMap<TKey, TValue>.Left(sibling2)))
						{
							TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.Right(sibling2));
							TreeMap<TKey, TValue>.ColorRed(sibling2);
							this.RotateLeft(sibling2);
							sibling2 = TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node));
						}
						this.SetColor(sibling2, TreeMap<TKey, TValue>.IsRed(TreeMap<TKey, TValue>.ParentOf(node)));
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.Left(sibling2));
						this.RotateRight(TreeMap<TKey, TValue>.ParentOf(node));
						node = this.root;
					}
				}
			}
			TreeMap<TKey, TValue>.ColorBlack(node);
		}

		/// <summary>
		/// Left, Right and ParentOf accept null so the fix-up code can walk past missing nodes
		/// without checking each step.
		/// </summary>
		internal static Node Left(Node n)
		{
			if (n == null)
			{
				return null;
			}
			return n.Left;
		}

		internal static Node Right(Node n)
		{
			if (n == null)
			{
				return null;
			}
			return n.Right;
		}

		private static Node ParentOf(Node node)
		{
			if (node == null)
			{
				return null;
			}
			return node.GetParent();
		}

		private static bool IsRed(Node node)
		{
			return node != null && node.IsRed();
		}

		/// <summary>
		/// A missing node counts as black, matching the red-black rule that empty leaves are black.
		/// </summary>
		private static bool IsBlack(Node node)
		{
			return node == null || node.IsBlack();
		}

		/// <summary>
		/// Used by FixAfterDelete to copy the parent's color onto the sibling that takes its place.
		/// </summary>
		public void SetColor(Node node, bool red)
		{
			if (red)
			{
				TreeMap<TKey, TValue>.ColorRed(node);
				return;
			}
			TreeMap<TKey, TValue>.ColorBlack(node);
		}

		/// <summary>
		/// With no right subtree, climbs while coming up from a right child; the first ancestor
		/// reached from a left child is the successor. Returns null for the largest key.
		/// </summary>
		private static Node Successor(Node node)
		{
			Node right = node.Right;
			if (right != null)
			{
				return TreeMap<TKey, TValue>.Minimum(right);
			}
			Node parent = node.GetParent();
			while (parent != null && object.ReferenceEquals(node, parent.Right))
			{
				node = parent;
				parent = parent.GetParent();
			}
			return parent;
		}

		private static Node Maximum(Node node)
		{
			while (TreeMap<TKey, TValue>.Right(node) != null)
			{
				node = TreeMap<TKey, TValue>.Right(node);
			}
			return node;
		}

		/// <summary>
		/// Needs a non-null node, unlike Maximum.
		/// </summary>
		private static Node Minimum(Node node)
		{
			while (node.Left != null)
			{
				node = node.Left;
			}
			return node;
		}

		private int CompareNodes(Node first, Node second)
		{
            return this.CompareKeys(first.GetKey(), second.GetKey());
		}

		/// <summary>
		/// The comparer wins when set; otherwise the cast needs first to implement IComparable, and
		/// a null first key makes CompareTo throw NullReferenceException.
		/// </summary>
		private int CompareKeys(TKey first, TKey second)
		{
			if (this.comparer != null)
			{
				return this.comparer.Compare(first, second);
			}
			return ((IComparable)(object)first).CompareTo(second);
		}

		/// <summary>
		/// Repairs a red node under a red parent. Red uncle: parent and uncle turn black,
		/// grandparent red, and checking resumes two levels up. Black uncle: an inner child is
		/// first rotated to the outer position, then parent turns black, grandparent red, and a
		/// rotation at the grandparent ends the run.
		/// </summary>
		private void FixAfterInsert(Node node)
		{
			TreeMap<TKey, TValue>.ColorRed(node);
			while (node != null && !object.ReferenceEquals(node, this.root) && TreeMap<TKey, TValue>.IsRed(TreeMap<TKey, TValue>.ParentOf(node)))
			{
				if (object.ReferenceEquals(TreeMap<TKey, TValue>.ParentOf(node), TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)))))
				{
					Node uncle = TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
					if (TreeMap<TKey, TValue>.IsRed(uncle))
					{
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorBlack(uncle);
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
						node = TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node));
					}
					else
					{
						if (object.ReferenceEquals(node, TreeMap<TKey, TValue>.Right(TreeMap<TKey, TValue>.ParentOf(node))))
						{
							node = TreeMap<TKey, TValue>.ParentOf(node);
							this.RotateLeft(node);
						}
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
						this.RotateRight(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
					}
				}
				else
				{
					Node uncle2 = TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
					if (TreeMap<TKey, TValue>.IsRed(uncle2))
					{
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorBlack(uncle2);
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
						node = TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node));
					}
					else
					{
						if (object.ReferenceEquals(node, TreeMap<TKey, TValue>.Left(TreeMap<TKey, TValue>.ParentOf(node))))
						{
							node = TreeMap<TKey, TValue>.ParentOf(node);
							this.RotateRight(node);
						}
						TreeMap<TKey, TValue>.ColorBlack(TreeMap<TKey, TValue>.ParentOf(node));
						TreeMap<TKey, TValue>.ColorRed(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
						this.RotateLeft(TreeMap<TKey, TValue>.ParentOf(TreeMap<TKey, TValue>.ParentOf(node)));
					}
				}
			}
			// Red recoloring can end at the root, so it is forced black here.
			TreeMap<TKey, TValue>.ColorBlack(this.root);
		}

		private static void ColorBlack(Node node)
		{
			if (node != null)
			{
				node.MakeBlack();
			}
		}

		private static void ColorRed(Node node)
		{
			if (node != null)
			{
				node.MakeRed();
			}
		}

		/// <summary>
		/// Cost grows with the map size, since values are not ordered.
		/// </summary>
		public bool ContainsValue(TValue value)
		{
			return this.FindNodeByValue(value) != null;
		}

		/// <summary>
		/// Visits nodes until one holds the value. The root is checked before its children, so a
		/// value stored under several keys may be found at a key that is not the smallest.
		/// </summary>
		internal Node FindNodeByValue(TValue value)
		{
			Node start = this.root;
			if (start == null)
			{
				return null;
			}
			List<Node> list = new List<TreeMap<TKey, TValue>.Node>(16);
			list.Add(start);
			while (list.Count > 0)
			{
				Node node = CollectionOps.RemoveLast<Node>(list);
				// The reference test handles identical objects; object.Equals also treats a stored
				// null as matching a null value.
				if (object.ReferenceEquals(node.GetValue(), value) || object.Equals(node.GetValue(), value))
				{
					return node;
				}
				Node left = node.Left;
				if (left != null)
				{
					list.Add(left);
				}
				Node right = node.Right;
				if (right != null)
				{
					list.Add(right);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null both for a missing key and for a key stored with null; TryGetValue or
		/// ContainsKey tells them apart.
		/// </summary>
		public TValue Get(TKey key)
		{
			Node node = this.FindNode(key);
			if (node != null)
			{
				return node.GetValue();
			}
			return default(TValue);
		}

		/// <summary>
		/// Descends left for smaller and right for larger. Example: root key 5, searching 7 goes
		/// right, and the loop stops on a comparison of 0. Walking off a leaf leaves node null.
		/// </summary>
		internal Node FindNode(TKey key)
		{
			Node node = this.root;
			while (node != null)
			{
				int num = this.CompareKeys(key, node.GetKey());
				if (num < 0)
				{
					node = TreeMap<TKey, TValue>.Left(node);
				}
				else
				{
					if (num == 0)
					{
						break;
					}
					node = TreeMap<TKey, TValue>.Right(node);
				}
			}
			return node;
		}

		/// <summary>
		/// Null when the map was built without a comparer.
		/// </summary>
		public IComparer<TKey> GetComparer()
		{
			return this.comparer;
		}

		public TKey FirstKey()
		{
			// Minimum dereferences its argument, unlike Maximum, so it is called only when a root
			// is present.
			Node node = (this.root == null) ? null : TreeMap<TKey, TValue>.Minimum(this.root);
			if (node != null)
			{
				return node.GetKey();
			}
			return default(TKey);
		}

		/// <summary>
		/// Maximum tolerates null, so an empty map reaches the default return without a root check.
		/// </summary>
		public TKey LastKey()
		{
			Node node = this.root;
			node = TreeMap<TKey, TValue>.Maximum(node);
			if (node != null)
			{
				return node.GetKey();
			}
			return default(TKey);
		}

		/// <summary>
		/// Returns the replaced value, or null when the key was new; count rises only when a node
		/// is inserted.
		/// </summary>
		public TValue Put(TKey key, TValue value)
		{
			Node node = this.FindNode(key);
			if (node != null)
			{
				TValue result = node.GetValue();
				node.SetValue(value);
				return result;
			}
			this.InsertNode(new TreeMap<TKey, TValue>.Node(key, value, null, null, null, true));
			int num = this.count;
			this.count = num + 1;
			return default(TValue);
		}

		/// <summary>
		/// Returns the removed value, or null if the key was absent, in which case count is
		/// unchanged.
		/// </summary>
		public TValue RemoveKey(TKey key)
		{
			Node node = this.FindNode(key);
			if (node != null)
			{
				TValue removed = node.GetValue();
				this.RemoveNode(node);
				return removed;
			}
			return default(TValue);
		}

		/// <summary>
		/// The node must be linked in this tree; count is decremented without checking, and the
		/// returned node is whichever one DeleteNode detached.
		/// </summary>
		internal Node RemoveNode(Node node)
		{
			Node result = this.DeleteNode(node);
			int num = this.count;
			this.count = num - 1;
			return result;
		}

		/// <summary>
		/// Each call wraps the map in a new view; iteration goes through Enumerator.
		/// </summary>
		public ICollection<KeyValuePair<TKey, TValue>> Entries()
		{
			return new TreeMap<TKey, TValue>.EntryCollection(this);
		}

		/// <summary>
		/// The enumerator records its nodes when created, so removals during the loop do not change
		/// which node objects it yields. Returns true if any entry was removed.
		/// </summary>
		public bool RemoveWhere(Predicate<KeyValuePair<TKey, TValue>> predicate)
		{
			int before = this.count;
			Enumerator enumerator = new TreeMap<TKey, TValue>.Enumerator(this);
			while (enumerator.MoveNext())
			{
				if (predicate.Invoke(enumerator.Current))
				{
					// Removal looks the key up again instead of passing CurrentNode, because
					// DeleteNode can move an entry's key and value into a different node object.
					this.RemoveNode(this.FindNode(enumerator.CurrentNode.GetKey()));
				}
			}
			return before != this.count;
		}

		public bool RemoveKeysWhere(Predicate<TKey> predicate)
		{
			int before = this.count;
			Enumerator enumerator = new TreeMap<TKey, TValue>.Enumerator(this);
			while (enumerator.MoveNext())
			{
				if (predicate.Invoke(enumerator.CurrentNode.GetKey()))
				{
					this.RemoveNode(this.FindNode(enumerator.CurrentNode.GetKey()));
				}
			}
			return before != this.count;
		}

		public bool RemoveValuesWhere(Predicate<TValue> predicate)
		{
			int before = this.count;
			Enumerator enumerator = new TreeMap<TKey, TValue>.Enumerator(this);
			while (enumerator.MoveNext())
			{
				if (predicate.Invoke(enumerator.CurrentNode.GetValue()))
				{
					this.RemoveNode(this.FindNode(enumerator.CurrentNode.GetKey()));
				}
			}
			return before != this.count;
		}

		/// <summary>
		/// Enumerator also implements IForwardIterator, so entry, key and value iteration all share
		/// one traversal.
		/// </summary>
		internal IForwardIterator<KeyValuePair<TKey, TValue>> CreateEntryIterator()
		{
			return new TreeMap<TKey, TValue>.Enumerator(this);
		}

		/// <summary>
		/// Wraps the entry iterator and yields only keys; CreateValueIterator does the same for
		/// values.
		/// </summary>
		internal IForwardIterator<TKey> CreateKeyIterator()
		{
			return new TreeMap<TKey, TValue>.KeyIteratorAdapter(this.CreateEntryIterator());
		}

		internal IForwardIterator<TValue> CreateValueIterator()
		{
			return new TreeMap<TKey, TValue>.ValueIteratorAdapter(this.CreateEntryIterator());
		}

		public bool IsEmpty()
		{
			return this.count == 0;
		}

		/// <summary>
		/// Null means keys are compared through IComparable.
		/// </summary>
		protected readonly IComparer<TKey> comparer;

		/// <summary>
		/// Lazily built views cached by Keys and Values.
		/// </summary>
		private TreeMap<TKey, TValue>.KeyCollection keys;

		/// <summary>
		/// Number of entries; kept in step with the tree by Put, RemoveNode and Clear.
		/// </summary>
		internal int count;

		/// <summary>
		/// Null when the map is empty.
		/// </summary>
		internal TreeMap<TKey, TValue>.Node root;

		private TreeMap<TKey, TValue>.ValueCollection values;

		/// <summary>
		/// Live view of the values in key order. Although IsReadOnly reports true, Clear and Remove
		/// change the map, and Add throws NotSupportedException.
		/// </summary>
		private sealed class ValueCollection : ICollection<TValue>, IEnumerable<TValue>, IEnumerable
		{
			internal ValueCollection(TreeMap<TKey, TValue> dictionary)
			{
				this.dictionary = dictionary;
			}

			public void Add(TValue item)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				this.dictionary.Clear();
			}

			public bool Contains(TValue item)
			{
				return this.dictionary.ContainsValue(item);
			}

			public void CopyTo(TValue[] array, int index)
			{
				IEnumerator<TValue> enumerator = this.GetEnumerator();
				while (enumerator.MoveNext())
				{
					array[index++] = enumerator.Current;
				}
				enumerator.Dispose();
			}

			/// <summary>
			/// Removes only the first node FindNodeByValue reaches, so a value stored under several
			/// keys loses one entry per call.
			/// </summary>
			public bool Remove(TValue item)
			{
				Node node = this.dictionary.FindNodeByValue(item);
				if (node != null)
				{
					this.dictionary.RemoveNode(node);
					return true;
				}
				return false;
			}

			public int Count
			{
				get
				{
					return this.dictionary.count;
				}
			}

			public bool IsReadOnly
			{
				get
				{
					return true;
				}
			}

			public IEnumerator<TValue> GetEnumerator()
			{
				// Enumerates through the map's own enumerator and projects each pair to its value.
				return this.dictionary.Select((KeyValuePair<TKey, TValue> pair) => pair.Value).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			private readonly TreeMap<TKey, TValue> dictionary;
		}

		/// <summary>
		/// One tree entry: key, value, color and links to left child, right child and parent.
		/// Equals and GetHashCode keep reference identity, which the ReferenceEquals checks in the
		/// tree code also rely on.
		/// </summary>
		internal sealed class Node
		{
			/// <summary>
			/// Children passed in are given this node as their parent, so the links agree from both
			/// sides.
			/// </summary>
			public Node(TKey key, TValue value, TreeMap<TKey, TValue>.Node parent, TreeMap<TKey, TValue>.Node left, TreeMap<TKey, TValue>.Node right, bool red)
			{
				this.SetKey(key);
				this.SetValue(value);
				this.SetParent(parent);
				this.left = left;
				this.right = right;
				if (left != null)
				{
					left.SetParent(this);
				}
				if (right != null)
				{
					right.SetParent(this);
				}
				this.SetRed(red);
			}

			public TreeMap<TKey, TValue>.Node GetParent()
			{
				return this.parent;
			}

			public void SetParent(TreeMap<TKey, TValue>.Node parent)
			{
				this.parent = parent;
			}

			/// <summary>
			/// Assigning a child also sets its parent link to this node; the replaced child's
			/// parent link is left as it was.
			/// </summary>
			public TreeMap<TKey, TValue>.Node Left
			{
				get
				{
					return this.left;
				}
				set
				{
					this.left = value;
					if (value != null)
					{
						value.SetParent(this);
					}
				}
			}

			public TreeMap<TKey, TValue>.Node Right
			{
				get
				{
					return this.right;
				}
				set
				{
					this.right = value;
					if (value != null)
					{
						value.SetParent(this);
					}
				}
			}

			public TKey GetKey()
			{
				return this.key;
			}

			public void SetKey(TKey key)
			{
				this.key = key;
			}

			public TValue GetValue()
			{
				return this.value;
			}

			public void SetValue(TValue value)
			{
				this.value = value;
			}

			public bool IsRed()
			{
				return this.red;
			}

			private void SetRed(bool red)
			{
				this.red = red;
			}

			public bool IsBlack()
			{
				return !this.IsRed();
			}

			public bool IsRoot()
			{
				return this.GetParent() == null;
			}

			public bool IsLeaf()
			{
				return this.left == null && this.right == null;
			}

			public void MakeRed()
			{
				this.SetRed(true);
			}

			public void MakeBlack()
			{
				this.SetRed(false);
			}

			public override string ToString()
			{
				return "[ " + ((this.GetKey() != null) ? this.GetKey().ToString() : null) + " -> " + ((this.GetValue() != null) ? this.GetValue().ToString() : null) + " ]";
			}

			public override bool Equals(object obj)
			{
				return base.Equals(obj);
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			private TreeMap<TKey, TValue>.Node left;

			private TreeMap<TKey, TValue>.Node right;

			private TreeMap<TKey, TValue>.Node parent;

			private TKey key;

			private TValue value;

			private bool red;
		}

		/// <summary>
		/// Live view of the entries in key order. Remove goes by key only and Add goes through the
		/// map's Add, so a duplicate key replaces the value.
		/// </summary>
		private sealed class EntryCollection : ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable
		{
			internal EntryCollection(TreeMap<TKey, TValue> dictionary)
			{
				this.dictionary = dictionary;
			}

			public bool Remove(KeyValuePair<TKey, TValue> item)
			{
				int count = this.dictionary.Count;
				this.dictionary.RemoveKey(item.Key);
				return count != this.dictionary.Count;
			}

			public int Count
			{
				get
				{
					return this.dictionary.count;
				}
			}

			public bool IsReadOnly
			{
				get
				{
					return true;
				}
			}

			public void Add(KeyValuePair<TKey, TValue> item)
			{
				this.dictionary.Add(item.Key, item.Value);
			}

			public void Clear()
			{
				this.dictionary.Clear();
			}

			/// <summary>
			/// Both key and value must match; object.Equals makes two nulls equal.
			/// </summary>
			public bool Contains(KeyValuePair<TKey, TValue> item)
			{
				Node node = this.dictionary.FindNode(item.Key);
				return node != null && object.Equals(item.Value, node.GetValue());
			}

			public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index)
			{
				IEnumerator<KeyValuePair<TKey, TValue>> enumerator = this.GetEnumerator();
				while (enumerator.MoveNext())
				{
					array[index++] = enumerator.Current;
				}
				enumerator.Dispose();
			}

			public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
			{
				return new TreeMap<TKey, TValue>.Enumerator(this.dictionary);
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			private readonly TreeMap<TKey, TValue> dictionary;
		}

		/// <summary>
		/// Live view of the keys in key order. Remove and Clear change the map, while Add throws
		/// NotSupportedException.
		/// </summary>
		internal sealed class KeyCollection : ICollection<TKey>, IEnumerable<TKey>, IEnumerable
		{
			internal KeyCollection(TreeMap<TKey, TValue> dictionary)
			{
				this.dictionary = dictionary;
			}

			public bool Remove(TKey item)
			{
				int count = this.dictionary.Count;
				this.dictionary.RemoveKey(item);
				return count != this.dictionary.Count;
			}

			public int Count
			{
				get
				{
					return this.dictionary.count;
				}
			}

			public bool IsReadOnly
			{
				get
				{
					return true;
				}
			}

			public void Add(TKey item)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				this.dictionary.Clear();
			}

			public bool Contains(TKey item)
			{
				return this.dictionary.ContainsKey(item);
			}

			public void CopyTo(TKey[] array, int index)
			{
				IEnumerator<TKey> enumerator = this.GetEnumerator();
				while (enumerator.MoveNext())
				{
					array[index++] = enumerator.Current;
				}
				enumerator.Dispose();
			}

			public IEnumerator<TKey> GetEnumerator()
			{
				return this.dictionary.Select((KeyValuePair<TKey, TValue> pair) => pair.Key).GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			private readonly TreeMap<TKey, TValue> dictionary;
		}

		/// <summary>
		/// Projects a key-value iterator onto keys; HasNext is passed straight through.
		/// </summary>
		private sealed class KeyIteratorAdapter : IForwardIterator<TKey>
		{
			public KeyIteratorAdapter(IForwardIterator<KeyValuePair<TKey, TValue>> iterator)
			{
				this.iterator = iterator;
			}

			public bool HasNext
			{
				get
				{
					return this.iterator.HasNext;
				}
			}

			public TKey Next()
			{
				return this.iterator.Next().Key;
			}

			private readonly IForwardIterator<KeyValuePair<TKey, TValue>> iterator;
		}

		/// <summary>
		/// Projects a key-value iterator onto values; HasNext is passed straight through.
		/// </summary>
		private sealed class ValueIteratorAdapter : IForwardIterator<TValue>
		{
			public ValueIteratorAdapter(IForwardIterator<KeyValuePair<TKey, TValue>> iterator)
			{
				this.iterator = iterator;
			}

			public bool HasNext
			{
				get
				{
					return this.iterator.HasNext;
				}
			}

			public TValue Next()
			{
				return this.iterator.Next().Value;
			}

			private readonly IForwardIterator<KeyValuePair<TKey, TValue>> iterator;
		}

		/// <summary>
		/// Records the tree's nodes once, in the constructor or Reset, and hands them out one per
		/// MoveNext. The peeked and peekedResult fields let HasNext look ahead by advancing early
		/// and remembering the outcome for Next.
		/// </summary>
		private sealed class Enumerator : IEnumerator<KeyValuePair<TKey, TValue>>, IEnumerator, IDisposable, IForwardIterator<KeyValuePair<TKey, TValue>>
		{
			internal Enumerator(TreeMap<TKey, TValue> dictionary)
			{
				this.dictionary = dictionary;
				this.pending = new YList<TreeMap<TKey, TValue>.Node>();
				this.FillPending(this.dictionary.root);
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// Takes the next recorded node into CurrentNode; returns false once the recorded nodes
			/// are used up.
			/// </summary>
			public bool MoveNext()
			{
				if (this.pending.Count > 0)
				{
					this.CurrentNode = CollectionUtil.TakeLast<TreeMap<TKey, TValue>.Node>(this.pending);
					return true;
				}
				return false;
			}

			/// <summary>
			/// Rebuilds the pending nodes from the current root, so entries added or removed since
			/// creation are reflected.
			/// </summary>
			public void Reset()
			{
				this.pending.Clear();
				this.CurrentNode = null;
				this.peeked = false;
				this.FillPending(this.dictionary.root);
			}

			public KeyValuePair<TKey, TValue> Current
			{
				get
				{
					return new KeyValuePair<TKey, TValue>(this.CurrentNode.GetKey(), this.CurrentNode.GetValue());
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return this.Current;
				}
			}

			/// <summary>
			/// In-order walk using list as an explicit stack. Example: root 2 with children 1 and
			/// 3: push 2, push 1, pop 1, pop 2, push 3, pop 3, so AddFirst receives 1, 2, 3 in that
			/// order.
			/// </summary>
			private void FillPending(TreeMap<TKey, TValue>.Node start)
			{
				List<TreeMap<TKey, TValue>.Node> list = new List<TreeMap<TKey, TValue>.Node>();
				Node node = start;
				while (list.Count > 0 || node != null)
				{
					if (node != null)
					{
						list.Add(node);
						node = TreeMap<TKey, TValue>.Left(node);
					}
					else
					{
						node = CollectionOps.RemoveLast<Node>(list);
						this.pending.AddFirst(node);
						node = TreeMap<TKey, TValue>.Right(node);
					}
				}
			}

			/// <summary>
			/// The first call advances with MoveNext and caches the result; later calls return the
			/// cached result until Next consumes it.
			/// </summary>
			bool IForwardIterator<KeyValuePair<TKey, TValue>>.HasNext
			{
				get
				{
					if (!this.peeked)
					{
						this.peeked = true;
						this.peekedResult = this.MoveNext();
					}
					return this.peekedResult;
				}
			}

			/// <summary>
			/// After HasNext, Next returns the entry HasNext already moved to. Without it, Next
			/// advances itself and ignores MoveNext's result, so at the end it returns the previous
			/// entry again, or throws NullReferenceException if nothing was ever read.
			/// </summary>
			KeyValuePair<TKey, TValue> IForwardIterator<KeyValuePair<TKey, TValue>>.Next()
			{
				if (this.peeked)
				{
					this.peeked = false;
					return this.Current;
				}
				this.MoveNext();
				return this.Current;
			}

			private readonly TreeMap<TKey, TValue> dictionary;

			private readonly YList<TreeMap<TKey, TValue>.Node> pending;

			/// <summary>
			/// Internal so the map's RemoveWhere methods can read the current key without building
			/// a KeyValuePair.
			/// </summary>
			internal TreeMap<TKey, TValue>.Node CurrentNode;

			private bool peeked;

			private bool peekedResult;
		}
	}
}

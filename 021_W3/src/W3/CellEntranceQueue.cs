/*
 * Keeps the open set of cell entrances for a path search in a binary min-heap ordered by cost.
 * Costs within 1e-6 of each other count as equal, and among those the entrance added or updated
 * most recently comes out first. CellEntranceQueue wraps IndexedHeap and stores the heap node
 * returned by each insert in the entrance's Entry field. Remove, UpdateCost and GetCost use that
 * handle to reach the node directly, and a null Entry marks an entrance as not queued. IndexedHeap
 * keeps each node's Index equal to its array slot while sifting, so a handle stays valid as its
 * node moves.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Router;

namespace W3 {
    internal sealed class CellEntranceQueue {
        /// <summary>
        /// Tolerance under which two costs are treated as a tie and ordered by insertion counter
        /// instead.
        /// </summary>
        private const double Epsilon = 1e-06;

        internal sealed class Priority {
            internal readonly double Cost;
            internal readonly int Order;

            internal Priority(double cost, int order) {
                Cost = cost;
                Order = order;
            }
        }

        private readonly IndexedHeap<Priority, CellEntrance> heap;
        private int counter;

        public CellEntranceQueue() {
            // The comparer returns 0 only for near-equal costs with equal Order. That happens when
            // a node is compared with itself at the sentinel slot, which stops SiftUp.
            heap = new IndexedHeap<Priority, CellEntrance>(4096, W3.IEnumerableExtensions.CreateComparer<Priority>((p1, p2) => {
                if (Math.Abs(p1.Cost - p2.Cost) < Epsilon) {
                    // Arguments are swapped so the larger Order sorts first, making ties LIFO. For
                    // example, costs 5.0 with Order 3 and 5.0000005 with Order 7 differ by less
                    // than Epsilon, so Order 7 is popped first.
                    return W3.IEnumerableExtensions.Compare(p2.Order, p1.Order);
                }

                return W3.IEnumerableExtensions.Compare(p1.Cost, p2.Cost);
            }));
        }

        public void Add(CellEntrance entrance, double cost) {
            // The returned node is kept on the entrance as its handle. Adding an entrance that is
            // already queued would overwrite that handle while the old node stays in the heap.
            var q = heap.Insert(new Priority(cost, counter++), entrance);
            entrance.Entry = q;
        }

        public bool Empty => heap.Empty;

        /// <summary>
        /// Membership is read from the handle alone, with no heap search. This works because Add
        /// sets Entry and Pop, Remove and Clear null it.
        /// </summary>
        public bool Contains(CellEntrance entrance) => entrance.Entry != null;

        public void Remove(CellEntrance entrance) {
            heap.Remove(entrance.Entry);
            entrance.Entry = null;
        }

        /// <summary>
        /// Call only when Empty is false. Min reads slot 1, and slot 1 holds no node once the heap
        /// is empty.
        /// </summary>
        public CellEntrance Pop() {
            var q = heap.Min();
            heap.Remove(q);
            var c = q.Value;
            c.Entry = null;
            return c;
        }

        public CellEntrance Peek() => heap.Min().Value;

        public void UpdateCost(CellEntrance entrance, double cost) {
            // A new counter value is given on every update, so the updated entrance wins ties like
            // a fresh insert. The entrance must still be queued, because its Entry must not be null.
            heap.ChangeKey(entrance.Entry, new Priority(cost, counter++));
        }

        /// <summary>
        /// Besides emptying the heap, every entrance still queued loses its handle and its settled
        /// flag, so Contains reports false for each of them afterwards.
        /// </summary>
        public void Clear() {
            // Heap slots start at 1, so this loop runs from 1 to Count and skips the sentinel
            // slot. The handles are cleared before the array is wiped.
            for (var i = 1; i <= heap.Count(); i++) {
                var g = heap.Get(i).Value;
                g.Entry = null;
                g.SetSettled(false);
            }

            heap.Clear();
        }

        /// <summary>
        /// Requires the entrance to be queued, since the cost is read through its handle.
        /// </summary>
        public double GetCost(CellEntrance entrance) => entrance.Entry.Key.Cost;

        public void Reset() {
            Clear();
        }

        /// <summary>
        /// Values come back in array order, which is heap order and not sorted by cost.
        /// </summary>
        public ArrayList<CellEntrance> ToList() => heap.ToList();
    }

   /// <summary>
   /// One-based binary heap stored in an array whose slot 0 is a sentinel. Callers keep the
   /// returned HeapNode handles for removal and key changes.
   /// </summary>
   internal sealed class IndexedHeap<TKey, TValue> {
        public sealed class HeapNode {
            internal TValue Value;
            internal TKey Key;
            /// <summary>
            /// Current array slot of the node. Every move in SiftUp and SiftDown updates it, so
            /// Remove and the key-change methods can start from the right slot.
            /// </summary>
            internal int Index;

            internal HeapNode(TKey key, TValue value, int index) {
                Key = key;
                Value = value;
                Index = index;
            }

            public TValue GetValue() {
                return Value;
            }

            public TKey GetKey() => Key;
        }

        private HeapNode[] nodes;
        private int capacity;
        private readonly IComparer<TKey> comparer;
        private int size;

        public IndexedHeap(int initialCapacity, IComparer<TKey> keyComparer) {
            // Two extra slots hold the slot-0 sentinel and slot Count+1, which SiftDown writes
            // even when the heap is full.
            nodes = new HeapNode[initialCapacity + 2];
            SetCount(0);
            capacity = initialCapacity;
            comparer = keyComparer;
        }

        public ArrayList<TValue> ToList() {
            var list = new ArrayList<TValue>(Count());
            for (var i = 1; i <= Count(); i++) {
                // Reads slots 1 to Count of the 1-based array, which skips the sentinel slot
                // at index 0.
                list.Append(nodes[i].Value);
            }

            return list;
        }

        public HeapNode Insert(TKey key, TValue value) {
            // Grows in steps of 1024 once the heap is full. Slot indices do not change, so
            // existing handles remain correct.
            if (Count() == capacity) {
                capacity += 1024;
                var array = new HeapNode[capacity + 2];
                Array.Copy(nodes, 0, array, 0, nodes.Length);
                nodes = array;
            }

            SetCount(Count() + 1);
            var node = new HeapNode(key, value, Count());
            // The new node starts at the new last slot and rises until its parent is not larger.
            SiftUp(Count(), node);
            return node;
        }

        public void Clear() {
            for (var num = nodes.Length - 1;
                num >= 0;
                num--) {
                nodes[num] = null;
            }

            SetCount(0);
        }

        internal void SiftUp(int a, HeapNode b) {
            // Putting the moving node in slot 0 makes the parent comparison fail once i reaches 0,
            // so the loop needs no explicit root check.
            nodes[0] = b;
            var i = a / 2;
            var y = nodes[i];
            while (comparer.Compare(y.Key, b.Key) > 0) {
                nodes[a] = y;
                y.Index = a;
                a = i;
                i /= 2;
                y = nodes[i];
            }

            nodes[a] = b;
            b.Index = a;
        }

        internal void SiftDown(int a, HeapNode b) {
            int num = a << 1;
            // Slot Count+1 always exists because the array has capacity+2 slots and Count never
            // exceeds capacity.
            nodes[Count() + 1] = nodes[Count()];
            for (; num <= Count(); num <<= 1) {
                var node = nodes[num];
                // Moves to the right child when it is strictly smaller, so b is compared with the
                // smaller of the two children.
                if (num < Count() && comparer.Compare(nodes[num + 1].Key, node.Key) < 0) {
                    node = nodes[++num];
                }

                // Stopping on equal keys as well leaves b above children of the same priority and
                // saves moves.
                if (comparer.Compare(b.Key, node.Key) <= 0) {
                    break;
                }

                nodes[a] = node;
                node.Index = a;
                a = num;
            }

            nodes[a] = b;
            b.Index = a;
        }

        public void Remove(HeapNode a) {
            // The last node fills the vacated slot and is then sifted whichever way its key
            // requires. When the removed node was itself last, nothing moves.
            var last = nodes[Count()];
            nodes[Count()] = null;
            SetCount(Count() - 1);
            if (a != last) {
                // A larger key than the removed one can only need to go down, and a smaller or
                // equal key can only need to go up.
                if (comparer.Compare(last.Key, a.Key) > 0) {
                    SiftDown(a.Index, last);
                } else {
                    SiftUp(a.Index, last);
                }
            }
        }

        public void DecreaseKey(HeapNode a, TKey key) {
            a.Key = key;
            SiftUp(a.Index, a);
        }

        /// <summary>
        /// The key is compared before it is stored, so the sift runs in the one direction that can
        /// restore heap order.
        /// </summary>
        public void ChangeKey(HeapNode a, TKey key) {
            if (comparer.Compare(key, a.Key) < 0) {
                DecreaseKey(a, key);
            } else {
                IncreaseKey(a, key);
            }
        }

        public void IncreaseKey(HeapNode a, TKey key) {
            a.Key = key;
            SiftDown(a.Index, a);
        }

        /// <summary>
        /// Returns null when the heap is empty, because removed slots are set to null.
        /// </summary>
        public HeapNode Min() => nodes[1];

        public bool Empty => Count() == 0;

        public int Count() => size;

        private void SetCount(int a) {
            size = a;
        }

        public HeapNode Get(int a) => nodes[a];
    }
}

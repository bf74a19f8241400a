using System;
using zaldaNia.Layout.Graph;
using Math = System.Math;

namespace W3
{
    /**
  * An extended priority queue data structure used as the priority queue
  * for algorithms requiring some priority queue data structure that can be used
  * in place of multiple queues.<br>
  * The priorities of items may be modified easily.
  */
    internal sealed class SortedPriorityQueue
    {
        /// <summary>
        /// cells and stamps are indexed by Node.Index. A node counts as contained only while its
        /// stamp equals the current stamp.
        /// </summary>
        private PriorityHeap<Node> queue;
        private PriorityHeap<Node>.HeapEntry[] cells;
        private int[] stamps;
        private int stamp = 1;

        public SortedPriorityQueue(int capacity = 1)
        {
            queue = new PriorityHeap<Node>(capacity);

            cells = new PriorityHeap<Node>.HeapEntry[capacity];
            stamps = new int[capacity];
        }

        /// <summary>
        /// Reuses the arrays when they are large enough. Otherwise grows to at least double the
        /// size and starts over with stamp 1.
        /// </summary>
        public void Initialize(int size)
        {
            if (cells.Length >= size)
            {
                Clear();
            }
            else
            {
                int newSize = Math.Max((int)(2 * cells.Length), size);
                queue = new PriorityHeap<Node>(newSize);

                cells = new PriorityHeap<Node>.HeapEntry[newSize];
                stamps = new int[newSize];
                stamp = 1;
            }
        }

        /// <summary>
        /// Adding a node that is already present overwrites its cell slot. Behaviour beyond that
        /// depends on PriorityHeap.
        /// </summary>
        public void Add(Node node, double priority)
        {
            PriorityHeap<Node>.HeapEntry cell = queue.Add(priority, node);
            if (node.Index < cells.Length)
            {
                cells[node.Index] = cell;
                stamps[node.Index] = stamp;
            }
            else
            {
                // Grows to at least double, and always far enough to cover node.Index.
                int newSize = Math.Max((int)(2 * cells.Length), node.Index + 1);
                var newCells = new PriorityHeap<Node>.HeapEntry[newSize];

                Array.Copy(cells, 0, newCells, 0, cells.Length);
                cells = newCells;

                var newStamps = new int[newSize];
                Array.Copy(stamps, 0, newStamps, 0, stamps.Length);
                stamps = newStamps;

                cells[node.Index] = cell;
                stamps[node.Index] = stamp;
            }
        }

        /// <summary>
        /// The node must be in the queue. Otherwise the cell is null or out of range and PriorityHeap
        /// receives it as is.
        /// </summary>
        public void DecreasePriority(Node node, double priority)
        {
            PriorityHeap<Node>.HeapEntry cell = cells[node.Index];
            queue.DecreasePriority(cell, priority);
        }

        public void IncreasePriority(Node node, double priority)
        {
            PriorityHeap<Node>.HeapEntry cell = cells[node.Index];
            queue.IncreasePriority(cell, priority);
        }

        public void ChangePriority(Node node, double priority)
        {
            queue.ChangePriority(cells[node.Index], priority);
        }

        public Node RemoveFirst()
        {
            PriorityHeap<Node>.HeapEntry cell = queue.Peek();
            Node node = cell.Item;
            if (cell.Item == null)
            {
                queue.ChangePriority(cell, 1.0);
            }

            queue.Remove(cell);
            // Setting the stamp to stamp - 1 marks the node absent without clearing the arrays.
            cells[node.Index] = null;
            stamps[node.Index] = stamp - 1;

            return node;
        }

        public Node GetFirst() => queue.Peek().Item;

        public double GetFirstPriority() => queue.Peek().Priority;

        /// <summary>
        /// Indexes past the arrays' end mean the node was never added.
        /// </summary>
        public bool Contains(Node node) => node.Index < cells.Length && stamps[node.Index] == stamp;

        /**
    * Returns whether the priority queue is empty.
    * @return <code>true</code> if this set contains no elements; <br/>
    *              <code>false</code> otherwise.
    */
        public bool Empty => queue.Empty;

        /**
     * Returns the number of elements in the queue.
     * @return the number of elements in this queue.
     */
        public int Size() => queue.Size();

        /**
     * Returns the priority of the given node in this queue.
     * @return the priority of the given node.
     * @param node the item the priority to retrieve.
     */
        public double GetPriority(Node node)
        {
            PriorityHeap<Node>.HeapEntry cell = cells[node.Index];
            return cell.Priority;
        }

        /**
    * Removes the given node from the queue.
    * @param node the node to be removed from the queue.
    */
        public void Remove(Node node)
        {
            queue.Remove(cells[node.Index]);
            cells[node.Index] = null;
            stamps[node.Index] = stamp - 1;
        }

        /**
     * Removes all of the items from this queue. The queue will be empty after this method returns.
     */
        public void Clear()
        {
            // Bumping the stamp invalidates every entry in O(1). Old cells stay in the array but
            // no longer count.
            ++stamp;
            queue.Clear();
        }
    }
}

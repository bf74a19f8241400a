/*
 * Provides helpers for lists, for chained context lookups, for graph nodes queued by integer
 * priority, and for arrays. The node priority queue keeps one list per priority value and one list
 * of all queued nodes. Each node is linked into these lists through two cells created up front.
 * The queue caches the current minimum, so removals only scan upward through the buckets.
 * ArrayHelper sorts generic arrays with a stable merge sort, and double or float arrays with a
 * three-way quicksort. The floating-point order comes from Compare, which places -0.0 before 0.0
 * and NaN last; the double binary search and the floating-point ArrayEquals overloads use the same
 * Compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Carries no data and no logic, so its presence on a target is all it conveys.
    /// </summary>
    class MarkerAttribute : Attribute
    {
        public MarkerAttribute()
        {
        }
    }

    /// <summary>
    /// One link in a lookup chain. Lookup passes every request on to the next link, so a subclass
    /// overrides it, answers the requests it handles and calls base.Lookup for the rest. Before
    /// SetNext is called, or when next is null, the default Lookup returns null.
    /// </summary>
    abstract class ContextLookupChainLinkBase : IContextLookupChainLink
    {
        private IContextLookup next;
        public void SetNext(IContextLookup next)
        {
            this.next = next;
        }
        public virtual object Lookup(object subject, Type type)
        {
            return next?.Lookup(subject, type);
        }
        protected ContextLookupChainLinkBase()
        {
        }
    }

    static class ListExtensions
    {
        public static bool IsEmpty<T>(this List<T> list)
        {
            return list.Count == 0;
        }
        /// <summary>
        /// Removes and returns the final element. On an empty list lastIndex is -1, so the List
        /// indexer throws.
        /// </summary>
        public static T RemoveLast<T>(this List<T> list)
        {
            int lastIndex = list.Count - 1;
            T last = list[lastIndex];
            list.RemoveAt(lastIndex);
            return last;
        }
        /// <summary>
        /// Wraps the list in a forward iterator that starts at its first element.
        /// </summary>
        public static IForwardIterator<T> CreateIterator<T>(this List<T> list)
        {
            return new ListIterator<T>(list, 0);
        }
        public static void AddAll<T>(this List<T> list, ICollection<T> items)
        {
            if (!CollectionUtil.K7e(items))
            {
                list.AddRange(items);
            }
        }
        /// <summary>
        /// Removes every element that occurs in collection and reports whether the list got
        /// shorter.
        /// </summary>
        public static bool RemoveAllOf<T>(this List<T> list, [NotNull] ICollection<T> collection)
        {
            var predicate = new ContainsPredicate<T>();
            // Membership tests go through a HashSet copy unless collection is already a set, or a
            // list with fewer than 9 items. For example, a 20-item List is copied, a 5-item List
            // is scanned directly, and any other collection type is always copied. This avoids a
            // linear scan for each element of a large list.
            predicate.collection = (!(collection is ISet<T>) && (!(collection is IList<T>) || collection.Count >= 9) ? new HashSet<T>(collection) : collection);
            int oldCount = list.Count;
            list.RemoveAll(predicate.IsContained);
            return !(oldCount == list.Count);
        }
        /// <summary>
        /// Fills and returns the caller's array when it is non-null and at least list.Count long,
        /// leaving any slots past list.Count unchanged. Otherwise it returns a new array of exactly
        /// list.Count elements.
        /// </summary>
        public static T[] CopyToArray<T>(this List<T> list, T[] array)
        {
            if (array == null || array.Length < list.Count)
            {
                return list.ToArray();
            }
            for (int count = list.Count, index = (0); index < count; index++)
            {
                array[index] = list[index];
            }
            return array;
        }
        sealed class ListIterator<T> : IForwardIterator<T>
        {
            int index;
            readonly int count;
            readonly IList<T> list;
            public ListIterator(IList<T> list, int startIndex)
            {
                this.list = list;
                index = startIndex;
                // The count is fixed here, so HasNext ignores any later change in the list's size.
                count = this.list.Count;
            }
            public bool HasNext
            {
                get
                {
                    return index < count;
                }
            }
            public T Next()
            {
                if (HasNext)
                {
                    T item = list[index];
                    index++;
                    return item;
                }
                // Next throws once the index reaches the captured count, so callers test HasNext
                // first.
                throw new InvalidOperationException("Iterator has no next element");
            }
        }
        /// <summary>
        /// Holds the collection for RemoveAllOf so that the Contains test can be handed to
        /// List.RemoveAll as a method group.
        /// </summary>
        sealed class ContainsPredicate<T>
        {
            public ICollection<T> collection;
            public ContainsPredicate()
            {
            }
            internal bool IsContained(T item)
            {
                return collection.Contains(item);
            }
        }

        /// <summary>Removes the element at the index and returns it.</summary>
        public static T Extract<T>(IList<T> list, int index)
        {
            T item = list[index];
            list.RemoveAt(index);
            return item;
        }
    }

    /// <summary>
    /// Priority queue for graph nodes whose integer priorities lie from 0 up to a maximum set at
    /// construction. buckets[p] lists the nodes with priority p, nodes lists every queued node, and
    /// Min with minPriority caches the smallest entry. Each node's Entry owns the two list cells it
    /// is linked by, so add, remove and priority changes relink cells instead of allocating.
    /// </summary>
    class BucketNodePriorityQueue : INodeIntPriorityQueue
    {
        /// <summary>
        /// Current priority of each node. It also tells which bucket holds the node's cell, so it
        /// must change together with every bucket move.
        /// </summary>
        IMapper<Node, int> priorities = (null);
        /// <summary>
        /// True when the queue created the priorities map itself; only then does Dispose release
        /// it.
        /// </summary>
        readonly bool ownsPriorities;
        /// <summary>
        /// Indexed by priority and filled on demand by GetBucket, so a slot stays null until some
        /// node gets that priority.
        /// </summary>
        YList<Node>[] buckets = (null);
        YList<Node> nodes = (null);
        Entry[] entries = (null);
        /// <summary>
        /// Lower bound from which Remove and IncreasePriority scan the buckets upward; it is
        /// meaningful only while Min is non-null.
        /// </summary>
        int minPriority;
        LayoutGraph graph;
        /// <summary>
        /// Creates an empty queue with its own priority map; every priority passed later must lie
        /// in 0..maxPriority.
        /// </summary>
        public BucketNodePriorityQueue(LayoutGraph layoutGraph, int maxPriority)
        {
            Min = (null);
            IMapper<Node, int> priorityMap = layoutGraph.CreateNodeDataMap<int>();
            Initialize(layoutGraph, priorityMap, maxPriority);
            ownsPriorities = true;
        }
        /// <summary>
        /// Queues every graph node at its initial priority. The bucket count comes from the largest
        /// initial priority, with the search starting at 0; for example, priorities 3, 7 and 2 give
        /// buckets 0..7.
        /// </summary>
        public BucketNodePriorityQueue(LayoutGraph layoutGraph, IMapper<Node, int> initialPriorities)
        {
            Min = (null);
            priorities = layoutGraph.CreateNodeDataMap<int>();
            int maxPriority = (0);
            foreach (Node node in layoutGraph.Nodes)
            {
                maxPriority = System.Math.Max(initialPriorities[node], maxPriority);
            }
            Initialize(layoutGraph, priorities, maxPriority);
            foreach (Node node in graph.Nodes)
            {
                Add(node, initialPriorities[node]);
            }
            ownsPriorities = true;
        }
        /// <summary>
        /// Uses a map the caller owns, so Dispose leaves it alone. Add and the priority changes
        /// still write each node's current priority into it.
        /// </summary>
        public BucketNodePriorityQueue(LayoutGraph layoutGraph, IMapper<Node, int> priorityMap, int maxPriority)
        {
            Min = (null);
            Initialize(layoutGraph, priorityMap, maxPriority);
            ownsPriorities = false;
        }
        private void Initialize(LayoutGraph layoutGraph, IMapper<Node, int> priorityMap, int maxPriority)
        {
            graph = layoutGraph;
            priorities = priorityMap;
            // Has maxPriority + 1 slots so that maxPriority itself is a valid index; a higher or
            // negative priority falls outside the array.
            buckets = new YList<Node>[maxPriority + 1];
            Min = (null);
            nodes = new YList<Node>();
            // entries[i] is built for the i-th node in enumeration order, but every lookup uses
            // node.Index, so the two must agree for the graph's nodes.
            entries = new Entry[graph.Nodes.Count];
            int index = (0);
            // All Entry constructors share one scratch list, used only to produce detached cells.
            YList<Node> scratch = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                entries[index] = new Entry(node, scratch);
                index++;
            }
        }
        /// <summary>
        /// Visits only the queued nodes, so the cost follows the queue size, not the graph size. It
        /// empties their buckets and clears their flags, but leaves the priority map as it is.
        /// </summary>
        public void Clear()
        {
            foreach (Node node in nodes)
            {
                buckets[priorities[node]].Clear();
                entries[node.Index].contained = (false);
            }
            nodes.Clear();
            Min = (null);
        }
        public bool Empty
        {
            get
            {
                return nodes.Count == (0);
            }
        }
        public bool Contains(Node node)
        {
            return entries[node.Index].contained;
        }
        /// <summary>
        /// Links the node's preallocated cells into its bucket and into nodes. Min moves only on a
        /// strictly smaller priority, so among equal priorities the earlier Min stays.
        /// </summary>
        public void Add(Node node, int priority)
        {
            int index = node.Index;
            priorities[node] = priority;
            entries[index].contained = (true);
            GetBucket(priority).AddLastCell(entries[index].bucketCell);
            nodes.AddLastCell(entries[index].nodeCell);
            if (Min == (null) || priority < minPriority)
            {
                Min = node;
                minPriority = priority;
            }
        }
        /// <summary>
        /// After unlinking, scans upward from minPriority to the first non-empty bucket. The scan
        /// never needs to go lower, because a removal cannot introduce a smaller priority. That
        /// bucket's first node becomes Min, and the contained check throws if that node is not
        /// flagged as queued.
        /// </summary>
        public void Remove(Node node)
        {
            int index = node.Index;
            entries[index].contained = (false);
            buckets[priorities[node]].RemoveCell(entries[index].bucketCell);
            nodes.RemoveCell(entries[index].nodeCell);
            if (nodes.Count > (0))
            {
                while (minPriority < buckets.Length)
                {
                    // Null slots count as empty because buckets are created only when first used.
                    if (buckets[minPriority] != (null) && buckets[minPriority].Count > (0))
                    {
                        break;
                    }
                    minPriority++;
                }
                Min = buckets[minPriority].First;
                if (!entries[Min.Index].contained)
                {
                    throw new Exception("Consistency check failed: Tried to make " + Min?.ToString() + " with " + minPriority.ToString() + " to new minimal node which is not part of the actual list !");
                }
            }
            else
            {
                // Once the last node leaves, Min is null, and minPriority has no meaning until the
                // next Add.
                Min = (null);
            }
        }

        public Node Min { get; private set; }

        /// <summary>
        /// Moves the node's bucket cell down to the lower bucket. Min changes only on a strictly
        /// smaller priority, so a tie with minPriority keeps the current Min.
        /// </summary>
        public void DecreasePriority(Node node, int priority)
        {
            YList<Node> oldBucket = buckets[priorities[node]];
            ListCell<Node> cell = entries[node.Index].bucketCell;
            oldBucket.RemoveCell(cell);
            GetBucket(priority).AddLastCell(cell);
            priorities[node] = priority;
            if (priority < minPriority)
            {
                Min = node;
                minPriority = priority;
            }
        }
        /// <summary>
        /// Moves the node's bucket cell up. If the node was Min, a new minimum is searched from the
        /// old priority upward, advancing while the bucket is null or its tRP is zero. The first
        /// node of the bucket where the search stops becomes Min.
        /// </summary>
        public void IncreasePriority(Node node, int priority)
        {
            int current = priorities[node];
            YList<Node> bucket = buckets[current];
            ListCell<Node> cell = entries[node.Index].bucketCell;
            bucket.RemoveCell(cell);
            GetBucket(priority).AddLastCell(cell);
            priorities[node] = priority;
            if (node == Min)
            {
                while (bucket == (null) || bucket.tRP == (0))
                {
                    bucket = buckets[current = current + 1];
                }
                Min = bucket.First;
                minPriority = current;
            }
        }
        /// <summary>
        /// Dispatches on the direction of the change because the two moves update Min differently;
        /// an unchanged priority does nothing.
        /// </summary>
        public void ChangePriority(Node node, int priority)
        {
            int current = GetPriority(node);
            if (priority < current)
            {
                DecreasePriority(node, priority);
                return;
            }
            if (priority > current)
            {
                IncreasePriority(node, priority);
            }
        }
        /// <summary>
        /// Needs a non-empty queue, since Min is null otherwise, so test Empty first.
        /// </summary>
        public Node RemoveMin()
        {
            Node min = Min;
            Remove(min);
            return min;
        }
        public int GetPriority(Node node)
        {
            return priorities[node];
        }
        public void Dispose()
        {
            if (ownsPriorities)
            {
                graph.DisposeDataMap<int>(priorities);
            }
        }
        /// <summary>
        /// Creates a bucket the first time its priority is used.
        /// </summary>
        protected YList<Node> GetBucket(int priority)
        {
            if (buckets[priority] == (null))
            {
                buckets[priority] = new YList<Node>();
            }
            return buckets[priority];
        }
        /// <summary>
        /// Per-node state: the cell linked into a bucket, the cell linked into nodes, and whether
        /// the node is currently queued.
        /// </summary>
        internal sealed class Entry
        {
            internal ListCell<Node> bucketCell = null;
            internal ListCell<Node> nodeCell = null;
            internal bool contained;
            /// <summary>
            /// Adds the node twice to the scratch list to obtain two cells, then unlinks both. Each
            /// Entry thus holds two detached cells carrying its node, which Add and the priority
            /// changes later relink.
            /// </summary>
            internal Entry(Node node, YList<Node> scratch)
            {
                nodeCell = scratch.AddLast(node);
                bucketCell = scratch.AddLast(node);
                scratch.RemoveCell(nodeCell);
                scratch.RemoveCell(bucketCell);
                scratch.Clear();
            }
        }

        /// <summary>
        /// These three members forward to RemoveMin, DecreasePriority and GetPriority.
        /// </summary>
        public Node yNre() => RemoveMin();
        public void gNrR(Node node, int priority) => DecreasePriority(node, priority);
        public int ANrM(Node node) => GetPriority(node);
    }

    /// <summary>
    /// The generic overloads use a stable merge sort driven by a Comparison delegate. The double
    /// and float overloads use a three-way quicksort over the total order defined by Compare.
    /// Ranges are half-open: fromIndex is included and toIndex is not.
    /// </summary>
    static class ArrayHelper
    {
        /// <summary>
        /// TBase lets a comparer for a base type sort an array of a derived type.
        /// </summary>
        public static void Sort<T, TBase>(T[] array, [NotNull] IComparer<TBase> comparer) where T : TBase
        {
            MergeSort<T, TBase>(array, 0, array.Length, comparer.Compare);
        }
        public static void Sort<T>(T[] array, [NotNull] Comparison<T> comparison)
        {
            MergeSort(array, 0, array.Length, comparison);
        }
        public static void Sort<T>(T[] array, int fromIndex, int toIndex, [NotNull] IComparer<T> comparer)
        {
            MergeSort<T, T>(array, fromIndex, toIndex, comparer.Compare);
        }
        /// <summary>
        /// The caller supplies the merge buffer. It must hold toIndex - fromIndex elements for
        /// ranges of 9 or more; shorter ranges are sorted by insertion and never touch it.
        /// </summary>
        internal static void Sort<T>(T[] array, int fromIndex, int toIndex, [NotNull] IComparer<T> comparer, T[] buffer)
        {
            MergeSort<T, T>(array, fromIndex, toIndex, comparer.Compare, buffer);
        }
        /// <summary>
        /// Casts its first argument to IComparable, so the overloads that use it throw
        /// InvalidCastException for elements that do not implement IComparable.
        /// </summary>
        static readonly Comparison<object> ComparableComparison = new Comparison<object>(ComparableComparer.Instance.Compare);
        public static void Sort<T>([NotNull] T[] array)
        {
            MergeSort(array, 0, array.Length, ComparableComparison);
        }
        public static void Sort<T>([NotNull] T[] array, int fromIndex, int toIndex) where T : IComparable
        {
            MergeSort(array, fromIndex, toIndex, ComparableComparison);
        }
        public static void Sort<T>([NotNull] T[] array, int fromIndex, int toIndex, [NotNull] Comparison<T> comparison)
        {
            MergeSort(array, fromIndex, toIndex, comparison);
        }
        internal static void Sort<T>(T[] array, int fromIndex, int toIndex, Comparison<T> comparison, T[] buffer)
        {
            MergeSort(array, fromIndex, toIndex, comparison, buffer);
        }
        public static void SortComparable<T>(T[] array, int fromIndex, int toIndex) where T : class, IComparable
        {
            MergeSort(array, fromIndex, toIndex, ComparableComparison);
        }
        /// <summary>
        /// Throws ArgumentException when toIndex is below fromIndex; a range of 0 or 1 elements is
        /// already sorted.
        /// </summary>
        static void MergeSort<T, TBase>(T[] array, int fromIndex, int toIndex, Comparison<TBase> comparison, T[] buffer) where T : TBase
        {
            int length = toIndex - fromIndex;
            if (toIndex - fromIndex < 0)
            {
                throw new ArgumentException();
            }
            if (length < 2)
            {
                return;
            }
            MergeSortRange(array, buffer, fromIndex, toIndex - 1, -fromIndex, comparison);
        }
        static void MergeSort<T, TBase>(T[] array, int fromIndex, int toIndex, Comparison<TBase> comparison) where T : TBase
        {
            int length = toIndex - fromIndex;
            if (length < 0)
            {
                throw new ArgumentException();
            }
            if (length < 2)
            {
                return;
            }
            // Allocates a buffer only for ranges longer than 7; shorter ranges pass null, which is
            // enough because merging starts only when high - low is at least 8. Passing -fromIndex
            // as the offset maps array index fromIndex to buffer slot 0, so the buffer only needs
            // the range length.
            MergeSortRange(array, length > 7 ? new T[length] : (null), fromIndex, toIndex - 1, -fromIndex, comparison);
        }
        /// <summary>
        /// Sorts the inclusive range low..high. Ranges of up to 8 elements use insertion sort;
        /// larger ones sort both halves recursively and merge them through the buffer.
        /// </summary>
        static void MergeSortRange<T, TBase>(T[] array, T[] buffer, int low, int high, int offset, Comparison<TBase> comparison) where T : TBase
        {
            int end, i;
            T item;
            int j;
            if (high - low < 8)
            {
                for (end = high + 1, i = low + 1; i < end; i++)
                {
                    item = array[i];
                    j = i;
                    // Shifts only while the earlier element is strictly greater, which keeps equal
                    // elements in input order and makes the whole sort stable.
                    for (; j > low && comparison.Invoke(array[j - 1], item) > 0; j--)
                    {
                        array[j] = array[j - 1];
                    }
                    array[j] = item;
                }
                return;
            }
            int middle = (low + high) / 2;
            MergeSortRange(array, buffer, low, middle, offset, comparison);
            MergeSortRange(array, buffer, middle + 1, high, offset, comparison);
            // If the last element of the left half is not greater than the first of the right
            // half, the halves are already in order and the merge is skipped.
            if (comparison.Invoke(array[middle], array[middle + 1]) > 0)
            {
                // Copies the left half in order and the right half in reverse, so the buffer rises
                // and then falls. For example, halves [1,4] and [2,3] give the buffer [1,4,3,2].
                Array.Copy(array, low, buffer, offset + low, middle - low + 1);
                int source = middle;
                int target = offset + high + middle - source;
                while (source < high)
                {
                    buffer[target] = array[source + 1];
                    source++;
                    target--;
                }
                int left = offset + low;
                int right = offset + high;
                int leftEnd = offset + middle;
                // right walks down from the buffer end through the right half's smallest values.
                // When the right half runs out, right points at the left half's largest value,
                // which never compares greater than buffer[left], so no separate end test is
                // needed. Ties take the left element, which keeps the merge stable. For example,
                // [1,4,3,2] yields 1, 2, 3, 4.
                for (int index = low, stop = high + 1; index < stop; index++)
                {
                    array[index] = left > leftEnd || comparison.Invoke(buffer[left], buffer[right]) > 0 ? buffer[right--] : buffer[left++];
                }
            }
        }
        public static void Sort(double[] array)
        {
            Sort(array, 0, array.Length);
        }
        public static void Sort(float[] array)
        {
            Sort(array, 0, array.Length);
        }
        /// <summary>
        /// Three-way quicksort. Ranges under 7 elements use insertion sort. Larger ranges are split
        /// into values less than, equal to and greater than a pivot, and only the less and greater
        /// parts recurse, so runs of equal values stop the recursion early. The order follows
        /// Compare, so -0.0 sorts before 0.0 and NaN after everything.
        /// </summary>
        public static void Sort(double[] array, int fromIndex, int toIndex)
        {
            if (fromIndex > toIndex)
            {
                throw new ArgumentException();
            }
            int length = toIndex - fromIndex;
            if (length < 7)
            {
                for (int i = fromIndex + 1; i < toIndex; i++)
                {
                    double value = array[i];
                    int j = i;
                    for (; j > fromIndex && IsLess(value, array[j - 1]); j--)
                    {
                        array[j] = array[j - 1];
                    }
                    array[j] = value;
                }
                return;
            }
            // Pivot choice: exactly 7 elements take the middle element; up to 40 take the median
            // of the first, middle and last elements; larger ranges take the median of three
            // medians sampled with step length/8.
            int middle = fromIndex + length / 2;
            if (length > 7)
            {
                int lowest = fromIndex;
                int highest = toIndex - 1;
                if (length > 40)
                {
                    int step = length / 8;
                    lowest = MedianOfThree(array, lowest, lowest + step, lowest + 2 * step);
                    middle = MedianOfThree(array, middle - step, middle, middle + step);
                    highest = MedianOfThree(array, highest - 2 * step, highest - step, highest);
                }
                middle = MedianOfThree(array, lowest, middle, highest);
            }
            double pivot = array[middle];
            // Loop invariant: [fromIndex, lessEnd) holds values equal to the pivot, [lessEnd,
            // left) values below it, (right, greaterStart] values above it, and (greaterStart,
            // toIndex) values equal to it.
            int lessEnd = fromIndex;
            int left = fromIndex;
            int right = toIndex - 1;
            int greaterStart = toIndex - 1;
            int comparison;
            while (true)
            {
                // Advances left over values not above the pivot, swapping equal ones into the
                // front block.
                while (left <= right && (comparison = Compare(pivot, array[left])) >= 0)
                {
                    if (comparison == 0)
                    {
                        double swapped = array[lessEnd];
                        array[lessEnd++] = array[left];
                        array[left] = swapped;
                    }
                    left++;
                }
                // Moves right down over values not below the pivot, swapping equal ones into the
                // back block.
                while (right >= left && (comparison = Compare(array[right], pivot)) >= 0)
                {
                    if (comparison == 0)
                    {
                        double swapped = array[right];
                        array[right] = array[greaterStart];
                        array[greaterStart--] = swapped;
                    }
                    right--;
                }
                if (left > right)
                {
                    break;
                }
                // At this point array[left] is above the pivot and array[right] below it, so one
                // swap places both.
                double exchanged = array[left];
                array[left++] = array[right];
                array[right--] = exchanged;
            }
            // Swaps the front equal block with the tail of the less block, using the shorter of
            // the two lengths since only that many elements need to move. The back equal block and
            // the greater block are swapped the same way, leaving less, equal and greater in
            // order.
            int count = Math.Min(lessEnd - fromIndex, left - lessEnd);
            SwapRanges(array, fromIndex, left - count, count);
            count = Math.Min(greaterStart - right, toIndex - greaterStart - 1);
            SwapRanges(array, left, toIndex - count, count);
            // Recurses on the less part, now at the front, and the greater part, now at the end.
            // For example, 3 smaller and 2 larger values lead to sorting [fromIndex, fromIndex +
            // 3) and [toIndex - 2, toIndex).
            if ((count = left - lessEnd) > 1)
            {
                Sort(array, fromIndex, fromIndex + count);
            }
            if ((count = greaterStart - right) > 1)
            {
                Sort(array, toIndex - count, toIndex);
            }
        }
        /// <summary>
        /// Same algorithm as the double overload, using Compare(float, float).
        /// </summary>
        public static void Sort(float[] array, int fromIndex, int toIndex)
        {
            if (fromIndex > toIndex)
            {
                throw new ArgumentException();
            }
            int length = toIndex - fromIndex;
            if (length < 7)
            {
                for (int i = fromIndex + 1; i < toIndex; i++)
                {
                    float value = array[i];
                    int j = i;
                    for (; j > fromIndex && IsLess(value, array[j - 1]); j--)
                    {
                        array[j] = array[j - 1];
                    }
                    array[j] = value;
                }
                return;
            }
            int middle = fromIndex + length / 2;
            if (length > 7)
            {
                int lowest = fromIndex;
                int highest = toIndex - 1;
                if (length > 40)
                {
                    int step = length / 8;
                    lowest = MedianOfThree(array, lowest, lowest + step, lowest + 2 * step);
                    middle = MedianOfThree(array, middle - step, middle, middle + step);
                    highest = MedianOfThree(array, highest - 2 * step, highest - step, highest);
                }
                middle = MedianOfThree(array, lowest, middle, highest);
            }
            float pivot = array[middle];
            int lessEnd = fromIndex;
            int left = fromIndex;
            int right = toIndex - 1;
            int greaterStart = toIndex - 1;
            int comparison;
            while (true)
            {
                while (left <= right && (comparison = Compare(pivot, array[left])) >= 0)
                {
                    if (comparison == 0)
                    {
                        float swapped = array[lessEnd];
                        array[lessEnd++] = array[left];
                        array[left] = swapped;
                    }
                    left++;
                }
                while (right >= left && (comparison = Compare(array[right], pivot)) >= 0)
                {
                    if (comparison == 0)
                    {
                        float swapped = array[right];
                        array[right] = array[greaterStart];
                        array[greaterStart--] = swapped;
                    }
                    right--;
                }
                if (left > right)
                {
                    break;
                }
                float exchanged = array[left];
                array[left++] = array[right];
                array[right--] = exchanged;
            }
            int count = Math.Min(lessEnd - fromIndex, left - lessEnd);
            SwapRanges(array, fromIndex, left - count, count);
            count = Math.Min(greaterStart - right, toIndex - greaterStart - 1);
            SwapRanges(array, left, toIndex - count, count);
            if ((count = left - lessEnd) > 1)
            {
                Sort(array, fromIndex, fromIndex + count);
            }
            if ((count = greaterStart - right) > 1)
            {
                Sort(array, toIndex - count, toIndex);
            }
        }
        /// <summary>
        /// Swaps count elements starting at first with count elements starting at second, one pair
        /// at a time.
        /// </summary>
        static void SwapRanges(float[] array, int first, int second, int count)
        {
            while (count-- > 0)
            {
                float swapped = array[first];
                array[first++] = array[second];
                array[second++] = swapped;
            }
        }
        static void SwapRanges(double[] array, int first, int second, int count)
        {
            while (count-- > 0)
            {
                double swapped = array[first];
                array[first++] = array[second];
                array[second++] = swapped;
            }
        }
        /// <summary>
        /// Returns the index, not the value, of the median of three entries under Compare. For
        /// example, the values 3, 1, 2 return third, the index holding 2.
        /// </summary>
        static int MedianOfThree(float[] array, int first, int second, int third)
        {
            float x = array[first];
            float y = array[second];
            float z = array[third];
            if (!IsLess(x, y))
            {
                if (!IsLess(z, y))
                {
                    if (!IsLess(z, x))
                    {
                        return first;
                    }
                    return third;
                }
                return second;
            }
            if (!IsLess(y, z))
            {
                if (!IsLess(x, z))
                {
                    return first;
                }
                return third;
            }
            return second;
        }
        static int MedianOfThree(double[] array, int first, int second, int third)
        {
            double x = array[first];
            double y = array[second];
            double z = array[third];
            if (!IsLess(x, y))
            {
                if (!IsLess(z, y))
                {
                    if (!IsLess(z, x))
                    {
                        return first;
                    }
                    return third;
                }
                return second;
            }
            if (!IsLess(y, z))
            {
                if (!IsLess(x, z))
                {
                    return first;
                }
                return third;
            }
            return second;
        }
        internal static bool IsLess(float first, float second)
        {
            return Compare(first, second) < 0;
        }
        internal static bool IsLess(double first, double second)
        {
            return Compare(first, second) < 0;
        }
        /// <summary>
        /// Total order for doubles, used for sorting, searching and equality. Ordinary values
        /// compare as usual, -0.0 is below 0.0, NaN is above every other value including positive
        /// infinity, and two NaNs compare equal.
        /// </summary>
        internal static int Compare(double first, double second)
        {
            if (first > second)
            {
                return 1;
            }
            if (second > first)
            {
                return -1;
            }
            if (double.IsNaN(first))
            {
                return !double.IsNaN(second) ? 1 : 0;
            }
            if (double.IsNaN(second))
            {
                return -1;
            }
            // A zero's sign shows only through division, because 1 / -0.0 is negative infinity. So
            // Compare(-0.0, 0.0) is -1, whereas == treats the two as equal.
            bool firstNegativeZero = first == 0d && double.IsNegativeInfinity(1d / first);
            bool secondNegativeZero = second == 0d && double.IsNegativeInfinity(1d / second);
            if (first == 0d && second == 0d)
            {
                if (firstNegativeZero && !secondNegativeZero)
                {
                    return -1;
                }
                if (!firstNegativeZero & secondNegativeZero)
                {
                    return 1;
                }
                return 0;
            }
            // Only equal non-zero values get here, and they return 0.
            if (!(first < second))
            {
                return !(first == second) ? 1 : 0;
            }
            return -1;
        }
        /// <summary>
        /// Gives the same order as the double overload, but tells -0.0 from 0.0 by bit pattern.
        /// Only a pair of zeros reaches the bit test, and the bits of -0.0 read as a negative int,
        /// so it ranks lower.
        /// </summary>
        internal static int Compare(float first, float second)
        {
            if (first > second)
            {
                return 1;
            }
            if (second > first)
            {
                return -1;
            }
            if (float.IsNaN(first))
            {
                return !float.IsNaN(second) ? 1 : 0;
            }
            if (float.IsNaN(second))
            {
                return -1;
            }
            int firstBits = FloatToIntBits(first);
            int secondBits = FloatToIntBits(second);
            if (firstBits != secondBits)
            {
                if (firstBits >= secondBits)
                {
                    return 1;
                }
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Reinterprets the float's IEEE 754 bits as an int through a byte round trip;
        /// DoubleToLongBits does the same for a double.
        /// </summary>
        static int FloatToIntBits(float value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }
        static long DoubleToLongBits(double value)
        {
            return BitConverter.ToInt64(BitConverter.GetBytes(value), 0);
        }
        public static void Fill(int[] array, int value)
        {
            for (int index = (0); index < array.Length; index++)
            {
                array[index] = value;
            }
        }
        public static void Fill(double[] array, double value)
        {
            for (int index = (0); index < array.Length; index++)
            {
                array[index] = value;
            }
        }
        public static void Fill(bool[] array, bool value)
        {
            for (int index = (0); index < array.Length; index++)
            {
                array[index] = value;
            }
        }
        public static void Fill(sbyte[] array, sbyte value)
        {
            for (int index = (0); index < array.Length; index++)
            {
                array[index] = value;
            }
        }
        /// <summary>
        /// Searches a sorted array and returns the index of a match, otherwise -(insertion point +
        /// 1). For example, [1, 3, 5] with key 4 ends with low = 2 and returns -3.
        /// </summary>
        public static int BinarySearch(int[] array, int key)
        {
            return BinarySearch(array, 0, array.Length, key);
        }
        static int BinarySearch(int[] array, int fromIndex, int toIndex, int key)
        {
            int low = fromIndex;
            int high = toIndex - 1;
            while (high >= low)
            {
                // The unsigned shift keeps the midpoint correct even when low + high exceeds
                // int.MaxValue.
                int middle = (int)((uint)(low + high) >> 1);
                int value = array[middle];
                if (value == key)
                {
                    return middle;
                }
                if (value > key)
                {
                    high = middle - 1;
                }
                else
                {
                    low = middle + 1;
                }
            }
            return -(low + 1);
        }
        public static int BinarySearch(double[] array, double key)
        {
            return BinarySearch(array, 0, array.Length, key);
        }
        /// <summary>
        /// Matches by exact bit pattern, so 0.0 does not match -0.0, and a NaN matches a NaN with
        /// the same bits; the ordering comes from Compare. On a miss the result comes from the last
        /// probed index: -middle - 1 if key is below that element, otherwise -middle - 2, which
        /// equals -(insertion point + 1). For example, [1.0, 3.0, 5.0] with 4.0 ends at middle 2
        /// and returns -3, and 6.0 returns -4. An empty range returns -1.
        /// </summary>
        static int BinarySearch(double[] array, int fromIndex, int toIndex, double key)
        {
            int low = fromIndex;
            int high = toIndex - 1;
            int middle = -1;
            long keyBits = DoubleToLongBits(key);
            while (high >= low)
            {
                middle = (int)((uint)(low + high) >> 1);
                if (keyBits == DoubleToLongBits(array[middle]))
                {
                    return middle;
                }
                if (IsLess(array[middle], key))
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            if (middle >= 0)
            {
                return -middle - (IsLess(key, array[middle]) ? 1 : 2);
            }
            return -1;
        }
        /// <summary>
        /// Element-wise equality: the same reference, including two nulls, gives true; a single
        /// null gives false. Elements are compared with Equals, and null matches only null.
        /// </summary>
        public static bool ArrayEquals(Array first, Array second)
        {
            if (first == second)
            {
                return true;
            }
            if (first == (null) || second == (null))
            {
                return false;
            }
            int length = first.Length;
            if (length != second.Length)
            {
                return false;
            }
            for (int index = (0); index < length; index++)
            {
                object firstValue = first.GetValue(index);
                object secondValue = second.GetValue(index);
                if (firstValue == (null) ? secondValue != (null) : !firstValue.Equals(secondValue))
                {
                    return false;
                }
            }
            return true;
        }
        public static bool ArrayEquals(int[] first, int[] second)
        {
            if (first == second)
            {
                return true;
            }
            if (first == (null) || second == (null))
            {
                return false;
            }
            int length = first.Length;
            if (length != second.Length)
            {
                return false;
            }
            for (int index = (0); index < length; index++)
            {
                if (first[index] != second[index])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Uses Compare instead of ==, so NaN equals NaN and 0.0 differs from -0.0.
        /// </summary>
        public static bool ArrayEquals(double[] first, double[] second)
        {
            if (first == second)
            {
                return true;
            }
            if (first == (null) || second == (null))
            {
                return false;
            }
            int length = first.Length;
            if (length != second.Length)
            {
                return false;
            }
            for (int index = (0); index < length; index++)
            {
                if (Compare(first[index], second[index]) != (0))
                {
                    return false;
                }
            }
            return true;
        }
        public static bool ArrayEquals(float[] first, float[] second)
        {
            if (first == second)
            {
                return true;
            }
            if (first == (null) || second == (null))
            {
                return false;
            }
            int length = first.Length;
            if (length != second.Length)
            {
                return false;
            }
            for (int index = (0); index < length; index++)
            {
                if (Compare(first[index], second[index]) != (0))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns a fixed-size view over the array, not a copy, so later changes to the array show
        /// through the list.
        /// </summary>
        public static IList<T> AsList<T>(T[] array)
        {
            if (array == (null))
            {
                throw new ArgumentNullException();
            }
            return new ReadOnlyArrayList<T, T>(array);
        }
        /// <summary>
        /// Each row is a separate array of columns elements, all holding the default value.
        /// </summary>
        public static T[][] CreateJaggedArray<T>(int rows, int columns)
        {
            T[][] result = new T[rows][];
            for (int row = (0); row < rows; row++)
            {
                T[] line = new T[columns];
                result[row] = line;
            }
            return result;
        }
        /// <summary>
        /// Add, Insert, Remove, RemoveAt and Clear throw NotSupportedException. The indexer setter
        /// still writes into the underlying array after casting the value to TElement.
        /// </summary>
        sealed class ReadOnlyArrayList<T, TElement> : IList<T> where TElement : T
        {
            readonly TElement[] elements;
            internal ReadOnlyArrayList(TElement[] elements)
            {
                this.elements = elements;
            }
            public bool Remove(T item)
            {
                throw new NotSupportedException();
            }
            public int Count
            {
                get
                {
                    return elements.Length;
                }
            }
            public bool IsReadOnly
            {
                get
                {
                    return true;
                }
            }
            public int IndexOf(T item)
            {
                for (int index = (0); index < elements.Length; index++)
                {
                    TElement element = elements[index];
                    // Null matches only null; for any other item, item.Equals decides.
                    if (item == (null) ? element == (null) : item.Equals(element))
                    {
                        return index;
                    }
                }
                return -1;
            }
            public void Insert(int index, T item)
            {
                throw new NotSupportedException();
            }
            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }
            public T this[int index]
            {
                get
                {
                    return elements[index];
                }
                set
                {
                    elements[index] = (TElement)value;
                }
            }
            public void Add(T item)
            {
                throw new NotSupportedException();
            }
            public void Clear()
            {
                throw new NotSupportedException();
            }
            public bool Contains(T item)
            {
                return IndexOf(item) > -1;
            }
            /// <summary>
            /// Copies all elements, so array must have at least Count slots from arrayIndex onward.
            /// </summary>
            public void CopyTo(T[] array, int arrayIndex)
            {
                System.Array.Copy(elements, 0, array, arrayIndex, elements.Length);
            }
            public IEnumerator<T> GetEnumerator()
            {
                return elements.Cast<T>().GetEnumerator();
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return elements.GetEnumerator();
            }
        }
        /// <summary>
        /// Adapts IComparable to the Comparison delegate used by the generic sorts. A null first
        /// argument throws NullReferenceException, and one that does not implement IComparable
        /// throws InvalidCastException.
        /// </summary>
        [Serializable]
        sealed class ComparableComparer
        {
            public static readonly ComparableComparer Instance = new ComparableComparer();
            public ComparableComparer()
            {
            }
            internal int Compare(object first, object second)
            {
                return ((IComparable)first).CompareTo(second);
            }
        }
    }
}

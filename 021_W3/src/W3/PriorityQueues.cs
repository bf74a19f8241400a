/*
 * Keeps several min-priority queues plus some empty-collection helpers for graph layout code.
 * TwoKeyHeap and IntKeyHeap are binary heaps stored from index 1 of an array. Each Entry records
 * its own slot, so a caller holding the entry can change its key or remove it without searching.
 * The node queues keep one such handle per node, looked up by node.Index, and MappedPriorityQueue
 * keeps its handles in a caller-supplied mapper. BucketQueue instead files nodes under small
 * integer priorities and hands them out from the highest non-empty bucket, while the empty list,
 * enumerator and lookup are shared instances that hold nothing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	/// <summary>
	/// Min-heap ordered by PrimaryKey first and SecondaryKey second: (1, 5) comes before (2, 0),
	/// and (1, 2) comes before (1, 5). Slot 0 serves as a sentinel for SiftUp and slots 1..size
	/// hold the heap. Slot size+2 can hold one freed Entry for Insert to reuse.
	/// </summary>
	internal sealed class TwoKeyHeap<T>where T : class
	{
		/// <summary>
		/// Handle given to callers. Position must always equal the entry's index in entries, and
		/// every sift step keeps it up to date.
		/// </summary>
		internal sealed class Entry
		{
			internal double PrimaryKey;
			internal double SecondaryKey;
			internal T Value;
			internal int Position;
			internal Entry ( double primaryKey , double secondaryKey , T value , int position )
			{
				PrimaryKey = primaryKey ;
				SecondaryKey = secondaryKey ;
				Value = value ;
				Position = position ;
			}
		}
		private Entry [ ] entries ;
		private int capacity ;
		private int size ;
		/// <summary>
		/// The array is two slots longer than the capacity, so slot 0 and the spare slots past the
		/// last entry exist; initialCapacity 3 gives an array of length 5.
		/// </summary>
		public TwoKeyHeap ( int initialCapacity )
		{
			entries = new Entry [ initialCapacity + 2 ] ;
			SetSize ( 0 ) ;
			capacity = initialCapacity ;
		}
		public Entry Insert ( double primaryKey , double secondaryKey , T value )
		{
			// Grows by a fixed 1024 slots rather than doubling. With capacity 3, the fourth insert
			// makes capacity 1027 and the array 1029 long. Earlier slots are copied over,
			// including any parked freed entry.
			if ( GetSize ( ) == capacity )
			{
				capacity = capacity + 1024 ;
				var grown = new Entry [ capacity + 2 ] ;
				System . Array . Copy ( entries , 0 , grown , 0 , entries . Length ) ;
				entries = grown ;
			}
			Entry entry = null ;
			// Takes back the Entry that Remove parked at slot size+2 and nulls that slot. A handle
			// from an earlier Remove can therefore come back as this new entry, so callers must
			// stop using removed handles before inserting again.
			if ( GetSize ( ) + 2 < entries . Length )
			{
				entry = entries [ GetSize ( ) + 2 ] ;
				entries [ GetSize ( ) + 2 ] = null ;
			}
			var oldSize = GetSize ( ) ;
			SetSize ( oldSize + 1 ) ;
			{
				if ( entry == null )
				{
					entry = new Entry ( primaryKey , secondaryKey , value , GetSize ( ) ) ;
				}
				else
				{
					entry . PrimaryKey = primaryKey ;
					entry . SecondaryKey = secondaryKey ;
					entry . Value = value ;
					entry . Position = GetSize ( ) ;
				}
			}
			// The new entry starts at the first free leaf, slot size, and climbs for as long as
			// its parent compares greater.
			SiftUp ( GetSize ( ) , entry ) ;
			return entry ;
		}
		public void Clear ( )
		{
			// Only heap slots 1..size are nulled; slot 0 and the spare slots past size keep
			// whatever they held.
			for ( var i = 1 ; i <= GetSize ( ) ; ++ i )
			{
				entries [ i ] = null ;
			}
			SetSize ( 0 ) ;
		}
		/// <summary>
		/// Moves entry upward from position, shifting each greater parent down one level. Writing
		/// entry into slot 0 first makes the loop stop at the root: at position 1 the parent index
		/// is 0, which is the entry itself, and it never compares greater than itself. Equal keys
		/// stop the climb, so on a tie the entry already higher stays above.
		/// </summary>
		public void SiftUp ( int position , Entry entry )
		{
			entries [ 0 ] = entry ;
			var parentPosition = position / 2 ;
			var parent = entries [ parentPosition ] ;
			while ( parent . PrimaryKey > entry . PrimaryKey || parent . PrimaryKey == entry . PrimaryKey && parent . SecondaryKey > entry . SecondaryKey )
			{
				entries [ position ] = parent ;
				parent . Position = position ;
				position = parentPosition ;
				parentPosition >>= 1 ;
				parent = entries [ parentPosition ] ;
			}
			entries [ position ] = entry ;
			entry . Position = position ;
		}
		/// <summary>
		/// Moves entry down from position, each step pulling up the smaller of the two children.
		/// childPosition + 1 is read only while it is within count, so a node with a single child
		/// is compared against that child alone. The descent stops once entry is no greater than
		/// the smaller child, ties included.
		/// </summary>
		public void SiftDown ( int position , Entry entry )
		{
			var childPosition = position << 1 ;
			entries [ GetSize ( ) + 1 ] = entries [ GetSize ( ) ] ;
			var count = GetSize ( ) ;
			while ( childPosition <= count )
			{
				var child = entries [ childPosition ] ;
				if ( childPosition < count )
				{
					if ( entries [ childPosition + 1 ] . PrimaryKey < child . PrimaryKey || entries [ childPosition + 1 ] . PrimaryKey == child . PrimaryKey && entries [ childPosition + 1 ] . SecondaryKey < child . SecondaryKey )
					{
						child = entries [ ++ childPosition ] ;
					}
				}
				if ( entry . PrimaryKey < child . PrimaryKey || entry . PrimaryKey == child . PrimaryKey && entry . SecondaryKey <= child . SecondaryKey )
				{
					break ;
				}
				entries [ position ] = child ;
				child . Position = position ;
				position = childPosition ;
				childPosition <<= 1 ;
			}
			entries [ position ] = entry ;
			entry . Position = position ;
		}
		/// <summary>
		/// Takes the last heap entry out, shrinks size, and drops that entry into the removed
		/// entry's slot. It is then sifted in the direction its key needs relative to the key it
		/// replaces: a greater key can only break order with the children, and a smaller or equal
		/// one only with the parent. Example: removing (1, 0) at slot 2 when the last entry is (4,
		/// 0) sifts down from slot 2. If the removed entry was the last one, nothing moves.
		/// </summary>
		public void Remove ( Entry entry )
		{
			var last = entries [ GetSize ( ) ] ;
			entries [ GetSize ( ) ] = null ;
			var oldSize = GetSize ( ) ;
			SetSize ( oldSize - 1 ) ;
			if ( entry != last )
			{
				if ( last . PrimaryKey > entry . PrimaryKey || last . PrimaryKey == entry . PrimaryKey && last . SecondaryKey > entry . SecondaryKey )
				{
					SiftDown ( entry . Position , last ) ;
				}
				else
				{
					SiftUp ( entry . Position , last ) ;
				}
			}
			// Parks the removed Entry at slot size+2 for Insert to reuse, and clears its Value so
			// the heap stops referring to the item.
			if ( GetSize ( ) + 2 < entries . Length )
			{
				entries [ GetSize ( ) + 2 ] = entry ;
				entry . Value = default ( T ) ;
			}
		}
		/// <summary>
		/// The new key pair must not be greater than the old one, because only SiftUp runs; a
		/// larger key would stay in place and break heap order. IncreaseKey is the mirror case: it
		/// needs a key that is not smaller and uses SiftDown.
		/// </summary>
		public void DecreaseKey ( Entry entry , double primaryKey , double secondaryKey )
		{
			entry . PrimaryKey = primaryKey ;
			entry . SecondaryKey = secondaryKey ;
			SiftUp ( entry . Position , entry ) ;
		}
		public void IncreaseKey ( Entry entry , double primaryKey , double secondaryKey )
		{
			entry . PrimaryKey = primaryKey ;
			entry . SecondaryKey = secondaryKey ;
			SiftDown ( entry . Position , entry ) ;
		}
		/// <summary>
		/// Compares the new keys with the current ones before they are overwritten, then picks the
		/// matching direction. Equal keys go to IncreaseKey, where SiftDown leaves the entry in
		/// place.
		/// </summary>
		public void ChangeKey ( Entry entry , double primaryKey , double secondaryKey )
		{
			if ( primaryKey < entry . PrimaryKey || primaryKey == entry . PrimaryKey && secondaryKey < entry . SecondaryKey )
			{
				DecreaseKey ( entry , primaryKey , secondaryKey ) ;
			}
			else
			{
				IncreaseKey ( entry , primaryKey , secondaryKey ) ;
			}
		}
		/// <summary>
		/// Does not check size, so callers test Empty first.
		/// </summary>
		public Entry Min ( )
		{
			return entries [ 1 ] ;
		}
		public bool Empty
		{
			get
			{
				return GetSize ( ) == 0 ;
			}
		}
		public int GetSize ( )
		{
			return size ;
		}
		private void SetSize ( int value )
		{
			size = value ;
		}
		/// <summary>
		/// Checks every non-root slot against its parent at i / 2 and prints the first violation it
		/// finds to the console.
		/// </summary>
		public bool CheckHeap ( )
		{
			for ( var i = 2 ; i <= GetSize ( ) ; i ++ )
			{
				if ( entries [ i ] . PrimaryKey < entries [ i / 2 ] . PrimaryKey || entries [ i ] . PrimaryKey == entries [ i / 2 ] . PrimaryKey && entries [ i ] . SecondaryKey < entries [ i / 2 ] . SecondaryKey )
				{
					Console . WriteLine ( "check failed at " + i ) ;
					Console . WriteLine ( string . Format ( "child = ({0}, {1}) parent = ({2}, {3})" , entries [ i ] . PrimaryKey , entries [ i ] . SecondaryKey , entries [ i / 2 ] . PrimaryKey , entries [ i / 2 ] . SecondaryKey ) ) ;
					return false ;
				}
			}
			return true ;
		}
	}
	/// <summary>
	/// Priority queue of graph nodes with two-part priorities. entries maps node.Index to the
	/// node's heap handle, and null means the node is not queued. The heap starts out sized for
	/// every node of the graph.
	/// </summary>
	internal sealed class NodeTwoKeyQueue
	{
		private readonly TwoKeyHeap < global :: zaldaNia . Layout . Graph . Node > heap ;
		private TwoKeyHeap < global :: zaldaNia . Layout . Graph . Node > . Entry [ ] entries ;
		private readonly LayoutGraph graph ;
		public NodeTwoKeyQueue ( LayoutGraph layoutGraph )
		{
			graph = layoutGraph ;
			heap = new TwoKeyHeap < global :: zaldaNia . Layout . Graph . Node > ( layoutGraph . Nodes . Count ) ;
			entries = new TwoKeyHeap < global :: zaldaNia . Layout . Graph . Node > . Entry [ layoutGraph . Nodes . Count ] ;
		}
		/// <summary>
		/// Each node should be added only once while it is queued: a second Add inserts a second
		/// entry and overwrites the stored handle, leaving the older entry in the heap.
		/// </summary>
		public void Add ( global :: zaldaNia . Layout . Graph . Node node , double primaryKey , double secondaryKey )
		{
			var entry = heap . Insert ( primaryKey , secondaryKey , node ) ;
			if ( node . Index < entries . Length )
			{
				entries [ node . Index ] = entry ;
				return ;
			}
			// An index past the array grows it to the larger of double the length and index + 1.
			// With length 10, index 25 gives 26 and index 12 gives 20.
			var grown = new TwoKeyHeap < global :: zaldaNia . Layout . Graph . Node > . Entry [ Math . Max ( 2 * entries . Length , node . Index + 1 ) ] ;
			System . Array . Copy ( entries , 0 , grown , 0 , entries . Length ) ;
			entries = grown ;
			entries [ node . Index ] = entry ;
		}
		/// <summary>
		/// Decrease, Increase, ChangePriority, GetPriority and Remove all need a queued node; for
		/// an absent node the handle is null or the index is out of range.
		/// </summary>
		public void DecreasePriority ( global :: zaldaNia . Layout . Graph . Node node , double primaryKey , double secondaryKey )
		{
			var entry = entries [ node . Index ] ;
			heap . DecreaseKey ( entry , primaryKey , secondaryKey ) ;
		}
		public void IncreasePriority ( global :: zaldaNia . Layout . Graph . Node node , double primaryKey , double secondaryKey )
		{
			var entry = entries [ node . Index ] ;
			heap . IncreaseKey ( entry , primaryKey , secondaryKey ) ;
		}
		public void ChangePriority ( global :: zaldaNia . Layout . Graph . Node node , double primaryKey , double secondaryKey )
		{
			heap . ChangeKey ( entries [ node . Index ] , primaryKey , secondaryKey ) ;
		}
		/// <summary>
		/// Reads the node before Remove, which clears the entry's Value. It then nulls the node's
		/// handle so that Contains turns false.
		/// </summary>
		public global :: zaldaNia . Layout . Graph . Node RemoveMin ( )
		{
			var entry = heap . Min ( ) ;
			var node = entry . Value ;
			heap . Remove ( entry ) ;
			entries [ node . Index ] = null ;
			return node ;
		}
		public global :: zaldaNia . Layout . Graph . Node GetMin ( )
		{
			return heap . Min ( ) . Value ;
		}
		public void GetMinPriority ( out double primaryKey , out double secondaryKey )
		{
			var entry = heap . Min ( ) ;
			primaryKey = entry . PrimaryKey ;
			secondaryKey = entry . SecondaryKey ;
		}
		/// <summary>
		/// An index beyond the array belongs to a node never added, so it reports false without
		/// growing anything.
		/// </summary>
		public bool Contains ( global :: zaldaNia . Layout . Graph . Node node )
		{
			return node . Index < entries . Length && entries [ node . Index ] != null ;
		}
		public bool Empty
		{
			get
			{
				return heap . Empty ;
			}
		}
		public int Size ( )
		{
			return heap . GetSize ( ) ;
		}
		public void GetPriority ( global :: zaldaNia . Layout . Graph . Node node , out double primaryKey , out double secondaryKey )
		{
			var entry = entries [ node . Index ] ;
			primaryKey = entry . PrimaryKey ;
			secondaryKey = entry . SecondaryKey ;
		}
		public void Remove ( global :: zaldaNia . Layout . Graph . Node node )
		{
			heap . Remove ( entries [ node . Index ] ) ;
			entries [ node . Index ] = null ;
		}
		/// <summary>
		/// Nulls handles only for the nodes the graph currently lists, then empties the heap.
		/// </summary>
		public void Clear ( )
		{
			foreach ( var node in graph . Nodes )
			{
				if ( Contains ( node ) )
				{
					entries [ node . Index ] = null ;
				}
			}
			heap . Clear ( ) ;
		}
		public void Dispose ( ) { }
	}
	/// <summary>
	/// True for ordinary numbers, false for NaN and for both infinities.
	/// </summary>
	internal static class DoubleUtil
	{
		public static bool IsFinite ( double value )
		{
			return ! double . IsNaN ( value ) && ! double . IsInfinity ( value ) ;
		}
	}
	/// <summary>
	/// Uses the same node-indexed handle table as NodeTwoKeyQueue, over a single-priority
	/// PriorityHeap; growth, lookup and removal follow the same rules.
	/// </summary>
	internal sealed class NodePriorityQueue
	{
		private readonly PriorityHeap < global :: zaldaNia . Layout . Graph . Node > heap ;
		private PriorityHeap < global :: zaldaNia . Layout . Graph . Node > . HeapEntry [ ] entries ;
		private readonly LayoutGraph graph ;
		public NodePriorityQueue ( LayoutGraph layoutGraph )
		{
			graph = layoutGraph ;
			heap = new PriorityHeap < global :: zaldaNia . Layout . Graph . Node > ( layoutGraph . Nodes . Count ) ;
			entries = new PriorityHeap < global :: zaldaNia . Layout . Graph . Node > . HeapEntry [ layoutGraph . Nodes . Count ] ;
		}
		public void Add ( global :: zaldaNia . Layout . Graph . Node node , double priority )
		{
			var entry = heap . Add ( priority , node ) ;
			if ( node . Index < entries . Length )
			{
				entries [ node . Index ] = entry ;
				return ;
			}
			var grown = new PriorityHeap < global :: zaldaNia . Layout . Graph . Node > . HeapEntry [ System . Math . Max ( 2 * entries . Length , node . Index + 1 ) ] ;
			System . Array . Copy ( entries , 0 , grown , 0 , entries . Length ) ;
			entries = grown ;
			entries [ node . Index ] = entry ;
		}
		public void DecreasePriority ( global :: zaldaNia . Layout . Graph . Node node , double priority )
		{
			var entry = entries [ node . Index ] ;
			heap . DecreasePriority ( entry , priority ) ;
		}
		public void IncreasePriority ( global :: zaldaNia . Layout . Graph . Node node , double priority )
		{
			var entry = entries [ node . Index ] ;
			heap . IncreasePriority ( entry , priority ) ;
		}
		public void ChangePriority ( global :: zaldaNia . Layout . Graph . Node node , double priority )
		{
			heap . ChangePriority ( entries [ node . Index ] , priority ) ;
		}
		/// <summary>
		/// Takes the item from the peeked entry before removing that entry, then nulls the node's
		/// handle.
		/// </summary>
		public global :: zaldaNia . Layout . Graph . Node RemoveMin ( )
		{
			var entry = heap . Peek ( ) ;
			var node = entry . Item ;
			heap . Remove ( entry ) ;
			entries [ node . Index ] = null ;
			return node ;
		}
		public global :: zaldaNia . Layout . Graph . Node GetMin ( )
		{
			return heap . Peek ( ) . Item ;
		}
		public double GetMinPriority ( )
		{
			return heap . Peek ( ) . Priority ;
		}
		public bool Contains ( global :: zaldaNia . Layout . Graph . Node node )
		{
			return node . Index < entries . Length && entries [ node . Index ] != null ;
		}
		public bool Empty
		{
			get
			{
				return heap . Empty ;
			}
		}
		public int Size ( )
		{
			return heap . Size ( ) ;
		}
		public double GetPriority ( global :: zaldaNia . Layout . Graph . Node node )
		{
			return entries [ node . Index ] . Priority ;
		}
		public void Remove ( global :: zaldaNia . Layout . Graph . Node node )
		{
			heap . Remove ( entries [ node . Index ] ) ;
			entries [ node . Index ] = null ;
		}
		public void Clear ( )
		{
			foreach ( var node in graph . Nodes )
			{
				if ( Contains ( node ) )
				{
					entries [ node . Index ] = null ;
				}
			}
			heap . Clear ( ) ;
		}
		public void Dispose ( ) { }
	}
	/// <summary>
	/// Priority queue over arbitrary items whose heap handles live in a caller-supplied mapper. A
	/// null mapping marks an item as not queued, so Contains relies on the mapper giving null for
	/// items never added.
	/// </summary>
	internal sealed class MappedPriorityQueue < T >where T : class
	{
		private PriorityHeap < T > heap ;
		private IMapper < T , PriorityHeap < T > . HeapEntry > entryMap ;
		public MappedPriorityQueue ( int initialCapacity , IMapper < T , PriorityHeap < T > . HeapEntry > entryMapper )
		{
			entryMap = entryMapper ;
			heap = new PriorityHeap < T > ( initialCapacity ) ;
		}
		public void Add ( T item , double priority )
		{
			// Stores the new handle in the mapper, replacing any earlier handle for the same item.
			entryMap [ item ] = heap . Add ( priority , item ) ;
		}
		public void DecreasePriority ( T item , double priority )
		{
			heap . DecreasePriority ( entryMap [ item ] , priority ) ;
		}
		public void IncreasePriority ( T item , double priority )
		{
			heap . IncreasePriority ( entryMap [ item ] , priority ) ;
		}
		public void ChangePriority ( T item , double priority )
		{
			heap . ChangePriority ( entryMap [ item ] , priority ) ;
		}
		public T RemoveMin ( )
		{
			var entry = heap . Peek ( ) ;
			var item = entry . Item ;
			heap . Remove ( entry ) ;
			entryMap [ item ] = null ;
			return item ;
		}
		public T GetMin ( )
		{
			return heap . Peek ( ) . Item ;
		}
		public double GetMinPriority ( )
		{
			return heap . Peek ( ) . Priority ;
		}
		public bool Contains ( T item )
		{
			return entryMap [ item ] != null ;
		}
		public bool Empty
		{
			get
			{
				return heap . Empty ;
			}
		}
		public int Size ( )
		{
			return heap . Size ( ) ;
		}
		public double GetPriority ( T item )
		{
			return entryMap [ item ] . Priority ;
		}
		public void Remove ( T item )
		{
			heap . Remove ( entryMap [ item ] ) ;
			entryMap [ item ] = null ;
		}
		/// <summary>
		/// Removes items one at a time so that each item's mapping is reset to null before the heap
		/// is cleared. This costs one heap removal per item.
		/// </summary>
		public void Clear ( )
		{
			while ( ! Empty )
			{
				RemoveMin ( ) ;
			}
			heap . Clear ( ) ;
		}
		/// <summary>
		/// Drops both the heap and the mapper, so any later call fails on a null reference.
		/// </summary>
		public void Dispose ( )
		{
			entryMap = null ;
			heap = null ;
		}
	}
	/// <summary>
	/// Enumerator over nothing: MoveNext is always false, and Current throws because no element is
	/// ever current. Each T shares a single Instance.
	/// </summary>
	internal sealed class EmptyEnumerator < T >:IEnumerator < T >
	{
		private EmptyEnumerator ( ) { }
		public T Current
		{
			get
			{
				throw new InvalidOperationException ( ) ;
			}
		}
		public void Dispose ( ) { }
		public bool MoveNext ( )
		{
			return false ;
		}
		public void Reset ( ) { }
		object IEnumerator . Current
		{
			get
			{
				throw new InvalidOperationException ( ) ;
			}
		}
		[global :: zaldaNia . Annotations . NotNull]
		public static readonly IEnumerator < T > Instance = new EmptyEnumerator < T > ( ) ;
	}
	/// <summary>
	/// Read-only list with no elements, shared through Instance. Calls that would add or replace an
	/// element throw NotSupportedException. Clear, Remove and CopyTo finish as no-ops, since an
	/// empty list has nothing to remove or copy.
	/// </summary>
	internal sealed class EmptyList < T >:IList < T > , IReadOnlyList < T >
	{
		private EmptyList ( ) { }
		public void Add ( T item )
		{
			throw new NotSupportedException ( "This is an empty collection." ) ;
		}
		public void Clear ( ) { }
		public bool Contains ( T item )
		{
			return false ;
		}
		public void CopyTo ( T [ ] array , int arrayIndex ) { }
		public bool Remove ( T item )
		{
			return false ;
		}
		public int Count
		{
			get
			{
				return 0 ;
			}
		}
		public bool IsReadOnly
		{
			get
			{
				return true ;
			}
		}
		public IEnumerator < T > GetEnumerator ( )
		{
			return EmptyEnumerator < T > . Instance ;
		}
		IEnumerator IEnumerable . GetEnumerator ( )
		{
			return GetEnumerator ( ) ;
		}
		public int IndexOf ( T item )
		{
			return - 1 ;
		}
		public void Insert ( int index , T item )
		{
			throw new NotSupportedException ( ) ;
		}
		public void RemoveAt ( int index )
		{
			throw new NotSupportedException ( ) ;
		}
		public T this [ int index ]
		{
			get
			{
				throw new ArgumentOutOfRangeException ( "index" , index , "This list is always empty." ) ;
			}
			set
			{
				throw new NotSupportedException ( ) ;
			}
		}
		public static readonly EmptyList < T > Instance = new EmptyList < T > ( ) ;
	}
	/// <summary>
	/// Lookup that answers null for every type, with or without a context item.
	/// </summary>
	internal sealed class EmptyLookup:ILookup , IContextLookup
	{
		public object Lookup ( Type type )
		{
			return null ;
		}
		public object Lookup ( object item , Type type )
		{
			return null ;
		}
	}
	internal static class HashSetExtensions
	{
		public static bool IsEmpty < T >( this HashSet < T > set )
		{
			return set . Count == 0 ;
		}
		/// <summary>
		/// Adds each item to the set, and HashSet.Add ignores duplicates. The TItem : T constraint
		/// lets a sequence of a derived type be added.
		/// </summary>
		public static void AddAll < T , TItem >( this HashSet < T > set , IEnumerable < TItem > items ) where TItem:T
		{
			foreach ( var item in items )
			{
				set . Add ( item ) ;
			}
		}
		public static IForwardIterator < T > AsCollection < T >( this HashSet < T > set )
		{
			return CollectionUtil . CreateIterator ( set ) ;
		}
	}
	/// <summary>
	/// Nodes filed under integer priorities 0..maxPriority, with one list per priority.
	/// highestBucket is an upper bound on the highest non-empty bucket. Insert raises it; INrO and
	/// IsEmpty lower it lazily past buckets whose tRP is zero, down to -1 when none remain.
	/// </summary>
	internal sealed class BucketQueue:IBucketQueue
	{
		private readonly int maxPriority ;
		private int highestBucket ;
		private readonly YList < Node > [ ] buckets ;
		/// <summary>
		/// maximumPriority 5 creates six buckets, 0 through 5; a priority outside that range throws
		/// IndexOutOfRangeException.
		/// </summary>
		public BucketQueue ( int maximumPriority )
		{
			maxPriority = maximumPriority ;
			highestBucket = - 1 ;
			buckets = new YList < Node > [ maximumPriority + 1 ] ;
			for ( var i = 0 ; i < maximumPriority + 1 ; i ++ )
			{
				buckets [ i ] = new YList < Node > ( ) ;
			}
		}
		/// <summary>
		/// Returns a node from the highest non-empty bucket, or null when every bucket is empty.
		/// </summary>
		public Node INrO ( )
		{
			while ( highestBucket >= 0 && buckets [ highestBucket ] . tRP == 0 )
			{
				highestBucket -- ;
			}
			if ( highestBucket >= 0 )
			{
				return buckets [ highestBucket ] . Pop ( ) ;
			}
			return null ;
		}
		public void Insert ( Node node , int priority )
		{
			buckets [ priority ] . Push ( node ) ;
			if ( priority > highestBucket )
			{
				highestBucket = priority ;
			}
		}
		/// <summary>
		/// Uses Add instead of Push and leaves highestBucket unchanged.
		/// </summary>
		public void dNrV ( Node node , int priority )
		{
			buckets [ priority ] . Add ( node ) ;
		}
		public bool IsEmpty ( )
		{
			while ( highestBucket >= 0 && buckets [ highestBucket ] . tRP == 0 )
			{
				highestBucket -- ;
			}
			return highestBucket < 0 ;
		}
		/// <summary>
		/// Empties every bucket and resets the bound to -1.
		/// </summary>
		public void Clear ( )
		{
			for ( var i = 0 ; i <= maxPriority ; i ++ )
			{
				buckets [ i ] . Clear ( ) ;
			}
			highestBucket = - 1 ;
		}
	}
	/// <summary>
	/// Min-heap on a single int key, with the same 1-based layout and position tracking as
	/// TwoKeyHeap. Unlike TwoKeyHeap, every Insert creates a new Entry and no removed entry is kept
	/// for reuse.
	/// </summary>
	internal sealed class IntKeyHeap < T >
	{
		internal sealed class Entry
		{
			internal int Key ;
			internal T Value ;
			internal int Position ;
			internal Entry ( int key , T value , int position )
			{
				Key = key ;
				Value = value ;
				Position = position ;
			}
		}
		private Entry [ ] entries ;
		private int capacity ;
		private int size ;
		public IntKeyHeap ( int initialCapacity )
		{
			entries = new Entry [ initialCapacity + 2 ] ;
			SetSize ( 0 ) ;
			capacity = initialCapacity ;
		}
		public Entry Insert ( int key , T value )
		{
			if ( GetSize ( ) == capacity )
			{
				capacity = capacity + 1024 ;
				var grown = new Entry [ capacity + 2 ] ;
				System . Array . Copy ( entries , 0 , grown , 0 , entries . Length ) ;
				entries = grown ;
			}
			var oldSize = GetSize ( ) ;
			SetSize ( oldSize + 1 ) ;
			var entry = new Entry ( key , value , GetSize ( ) ) ;
			SiftUp ( GetSize ( ) , entry ) ;
			return entry ;
		}
		public void Clear ( )
		{
			for ( var i = 1 ; i <= GetSize ( ) ; ++ i )
			{
				entries [ i ] = null ;
			}
			SetSize ( 0 ) ;
		}
		/// <summary>
		/// Same sentinel climb as in TwoKeyHeap, but slot 0 is cleared afterwards so it keeps no
		/// reference.
		/// </summary>
		public void SiftUp ( int position , Entry entry )
		{
			entries [ 0 ] = entry ;
			var parentPosition = position / 2 ;
			var parent = entries [ parentPosition ] ;
			while ( parent . Key > entry . Key )
			{
				entries [ position ] = parent ;
				parent . Position = position ;
				position = parentPosition ;
				parentPosition >>= 1 ;
				parent = entries [ parentPosition ] ;
			}
			entries [ position ] = entry ;
			entry . Position = position ;
			entries [ 0 ] = null ;
		}
		/// <summary>
		/// A key equal to the smaller child stops the descent, so ties never move.
		/// </summary>
		public void SiftDown ( int position , Entry entry )
		{
			var childPosition = position << 1 ;
			entries [ GetSize ( ) + 1 ] = entries [ GetSize ( ) ] ;
			var count = GetSize ( ) ;
			while ( childPosition <= count )
			{
				var child = entries [ childPosition ] ;
				if ( childPosition < count && entries [ childPosition + 1 ] . Key < child . Key )
				{
					child = entries [ ++ childPosition ] ;
				}
				if ( entry . Key <= child . Key )
				{
					break ;
				}
				entries [ position ] = child ;
				child . Position = position ;
				position = childPosition ;
				childPosition <<= 1 ;
			}
			entries [ position ] = entry ;
			entry . Position = position ;
			entries [ GetSize ( ) + 1 ] = null ;
		}
		/// <summary>
		/// Example: keys 1, 3, 2, 7 sit in slots 1..4. Removing key 3 at slot 2 moves 7 into that
		/// slot, and since 7 &gt; 3 it sifts down; with size now 3, slot 2 has no children, so it
		/// stays.
		/// </summary>
		public void Remove ( Entry entry )
		{
			var last = entries [ GetSize ( ) ] ;
			entries [ GetSize ( ) ] = null ;
			var oldSize = GetSize ( ) ;
			SetSize ( oldSize - 1 ) ;
			if ( entry != last )
			{
				if ( last . Key > entry . Key )
				{
					SiftDown ( entry . Position , last ) ;
				}
				else
				{
					SiftUp ( entry . Position , last ) ;
				}
			}
		}
		public void DecreaseKey ( Entry entry , int key )
		{
			entry . Key = key ;
			SiftUp ( entry . Position , entry ) ;
		}
		public void IncreaseKey ( Entry entry , int key )
		{
			entry . Key = key ;
			SiftDown ( entry . Position , entry ) ;
		}
		/// <summary>
		/// Equal keys go to IncreaseKey, where SiftDown stops at once and the entry stays where it
		/// is.
		/// </summary>
		public void ChangeKey ( Entry entry , int key )
		{
			if ( key < entry . Key )
			{
				DecreaseKey ( entry , key ) ;
			}
			else
			{
				IncreaseKey ( entry , key ) ;
			}
		}
		public Entry Min ( )
		{
			return entries [ 1 ] ;
		}
		public bool Empty
		{
			get
			{
				return GetSize ( ) == 0 ;
			}
		}
		public int GetSize ( )
		{
			return size ;
		}
		private void SetSize ( int value )
		{
			size = value ;
		}
		/// <summary>
		/// Returns false at the first child whose key is smaller than its parent's, printing both
		/// keys.
		/// </summary>
		public bool CheckHeap ( )
		{
			for ( var i = 2 ; i <= GetSize ( ) ; i ++ )
			{
				if ( entries [ i ] . Key < entries [ i / 2 ] . Key )
				{
					Console . WriteLine ( "check failed at " + i ) ;
					Console . WriteLine ( "child = " + entries [ i ] . Key + " parent = " + entries [ i / 2 ] . Key ) ;
					return false ;
				}
			}
			return true ;
		}
	}
}

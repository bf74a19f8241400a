/*
 * Adapts one inner dictionary to both the IDictionary and IMapper interfaces by forwarding each
 * member to it. The public constructors each build a new Dictionary (empty, with a capacity, or a
 * copy of a source), while Wrap shares the caller's map instead of copying it. Reads through the
 * indexer never throw for absent keys.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal sealed class DictionaryMapper < TKey , TValue >:IDictionary < TKey , TValue > , IMapper < TKey , TValue >
	{
		/// <summary>
		/// Owned by this object when made by a public constructor; shared with the caller when made
		/// by Wrap.
		/// </summary>
		private readonly IDictionary < TKey , TValue > dictionary ;
		public DictionaryMapper ( )
		{
			dictionary = new Dictionary < TKey , TValue > ( ) ;
		}
		public DictionaryMapper ( int capacity )
		{
			dictionary = new Dictionary < TKey , TValue > ( capacity ) ;
		}
		public DictionaryMapper ( IDictionary < TKey , TValue > source )
		{
			dictionary = new Dictionary < TKey , TValue > ( source ) ;
		}
		/// <summary>
		/// With wrap true the source reference is kept, so later changes on either side show in
		/// both; with false it is copied.
		/// </summary>
		private DictionaryMapper ( IDictionary < TKey , TValue > source , bool wrap )
		{
			if ( wrap )
			{
				dictionary = source ;
				return ;
			}
			dictionary = new Dictionary < TKey , TValue > ( source ) ;
		}
		/// <summary>
		/// An argument that already is a DictionaryMapper comes back as is, so wrapping twice adds
		/// no second layer.
		/// </summary>
		public static DictionaryMapper < TKey , TValue > Wrap ( IDictionary < TKey , TValue > source )
		{
			var mapper = source as DictionaryMapper < TKey , TValue > ;
			if ( mapper != null )
			{
				return mapper ;
			}
			return new DictionaryMapper < TKey , TValue > ( source , true ) ;
		}
		public TValue this [ TKey key ]
		{
			get
			{
				// An absent key reads as default (null for reference types, 0 for int), so a
				// stored default looks the same as no entry; ContainsKey or TryGetValue tells them
				// apart.
				TValue value ;
				return dictionary . TryGetValue ( key , out value ) ? value : default ;
			}
			set
			{
				dictionary [ key ] = value ;
			}
		}
		public bool IsEmpty ( )
		{
			return dictionary . Count == 0 ;
		}
		public IEnumerator < KeyValuePair < TKey , TValue > > GetEnumerator ( )
		{
			return dictionary . GetEnumerator ( ) ;
		}
		/// <summary>
		/// The pair form goes through ICollection because IDictionary's own Add takes key and value
		/// separately.
		/// </summary>
		public void Add ( KeyValuePair < TKey , TValue > item )
		{
			( ( ICollection < KeyValuePair < TKey , TValue > > ) dictionary ) . Add ( item ) ;
		}
		public void Clear ( )
		{
			dictionary . Clear ( ) ;
		}
		public bool Contains ( KeyValuePair < TKey , TValue > item )
		{
			return dictionary . Contains ( item ) ;
		}
		public void CopyTo ( KeyValuePair < TKey , TValue > [ ] array , int arrayIndex )
		{
			dictionary . CopyTo ( array , arrayIndex ) ;
		}
		public bool Remove ( KeyValuePair < TKey , TValue > item )
		{
			// The entry is removed only when both its key and its value match the pair.
			return ( ( ICollection < KeyValuePair < TKey , TValue > > ) dictionary ) . Remove ( item ) ;
		}
		public int Count
		{
			get
			{
				return dictionary . Count ;
			}
		}
		public bool IsReadOnly
		{
			get
			{
				return dictionary . IsReadOnly ;
			}
		}
		public bool ContainsKey ( TKey key )
		{
			return dictionary . ContainsKey ( key ) ;
		}
		public void Add ( TKey key , TValue value )
		{
			dictionary . Add ( key , value ) ;
		}
		public bool Remove ( TKey key )
		{
			return dictionary . Remove ( key ) ;
		}
		public bool TryGetValue ( TKey key , out TValue value )
		{
			return dictionary . TryGetValue ( key , out value ) ;
		}
		public ICollection < TKey > Keys
		{
			get
			{
				return dictionary . Keys ;
			}
		}
		public ICollection < TValue > Values
		{
			get
			{
				return dictionary . Values ;
			}
		}
		IEnumerator IEnumerable . GetEnumerator ( )
		{
			return GetEnumerator ( ) ;
		}
	}
}

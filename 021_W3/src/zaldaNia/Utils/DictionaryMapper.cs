/*
 * Maps keys to values over a dictionary and answers DefaultValue for any key without an entry.
 * Keys equal to default(K), such as null or 0 for int, never reach the dictionary. They live in
 * the separate nullKeyValue slot, flagged by hasNullKeyValue. The indexer routes reads and writes
 * through GetValue and SetValue, which both make this split. Entries and GetCount merge the slot
 * back in, so it is counted and enumerated like any other entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
  /// <summary>
  /// An <see cref="IMapper{K,V}"/> that is backed by a given <see cref="IDictionary{K,V}"/>.
  /// </summary>
  public sealed class DictionaryMapper<K, V> : IMapper<K, V>
  {
    [NotNull]
    private readonly IDictionary<K, V> dictionary;
    [CanBeNull]
    private V nullKeyValue = default(V);
    /// <summary>
    /// Tells a stored default-key entry apart from an absent one, since the stored value may itself
    /// equal DefaultValue.
    /// </summary>
    private bool hasNullKeyValue;
    private V defaultValue;
    
    [NotNull]
    public IEnumerable<KeyValuePair<K, V>> Entries
    {
      get
      {
        if (hasNullKeyValue)
        {
          // The wrapper takes the slot's current value, so an enumerable obtained earlier does not
          // see a later write to the default key.
          return new NullKeyEntries(dictionary, nullKeyValue);
        }
        // Without a default-key entry, the backing dictionary is returned as is.
        return dictionary;
      }
    }

    [CanBeNull]
    public V DefaultValue
    {
      get
      {
        return defaultValue;
      }
      // Changing it changes the answer for every key without an entry, including a default key
      // that was removed.
      set
      {
        defaultValue = value;
      }
    }
    
    /// <summary>
    /// Creates a new instance that is backed by an <see cref="System.Collections.Generic.Dictionary{K,V}"/> with a
    /// provided default value.
    /// </summary>
    public DictionaryMapper(V defaultValue = default(V)) : this(new Dictionary<K, V>(), defaultValue)
    {
    }

    /// <summary>
    /// Creates a new instance that is backed by the provided <paramref name="dictionary"/> with a
    /// provided default value.
    /// </summary>
    public DictionaryMapper([NotNull] IDictionary<K, V> dictionary, V defaultValue = default(V))
    {
      // A null literal meant as the default value of an object mapper binds to this overload: it
      // then gets a dictionary of its own.
      this.dictionary = dictionary ?? new Dictionary<K, V>();
      DefaultValue = defaultValue;
    }

    public void Clear()
    {
      // Resets the default-key slot the same way RemoveValue does; DefaultValue itself is kept.
      nullKeyValue = DefaultValue;
      hasNullKeyValue = false;
      dictionary.Clear();
    }

    private void SetValue([CanBeNull] K item, [CanBeNull] V value)
    {
      // Example: with K = int, setting key 0 fills the slot, not the dictionary, and GetCount
      // counts it once.
      if (object.Equals(item, default(K)))
      {
        nullKeyValue = value;
        hasNullKeyValue = true;
      }
      else
      {
        // Storing a value equal to DefaultValue still adds the key, so it is counted and
        // enumerated.
        dictionary[item] = value;
      }
    }

    public void RemoveValue([CanBeNull] K key)
    {
      if (object.Equals(key, default(K)))
      {
        nullKeyValue = DefaultValue;
        hasNullKeyValue = false;
      }
      else
      {
        dictionary.Remove(key);
      }
    }
    
    [CanBeNull]
    public V this[[CanBeNull] K key]
    {
      get
      {
        return GetValue(key);
      }
      set
      {
        SetValue(key, value);
      }
    }
    
    [CanBeNull]
    private V GetValue([CanBeNull] K forItem)
    {
      if (object.Equals(forItem, default(K)))
      {
        return hasNullKeyValue ? nullKeyValue : DefaultValue;
      }

      V v;
      // Missing keys give DefaultValue, and nothing is added for them.
      return dictionary.TryGetValue(forItem, out v) ? v : DefaultValue;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal int GetCount()
    {
      // Example: two dictionary keys plus a stored default key give 3.
      return dictionary.Count + (hasNullKeyValue ? 1 : 0);
    }

    private sealed class NullKeyEntries : IEnumerable<KeyValuePair<K, V>>
    {
      private readonly IEnumerable<KeyValuePair<K, V>> entries;
      private readonly V nullKeyValue;

      public NullKeyEntries(IEnumerable<KeyValuePair<K, V>> dictionary, V nullKeyValue)
      {
        entries = dictionary;
        this.nullKeyValue = nullKeyValue;
      }

      public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
      {
        return new NullKeyEntryEnumerator(nullKeyValue, entries.GetEnumerator());
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      private sealed class NullKeyEntryEnumerator : IEnumerator<KeyValuePair<K, V>>
      {
        private readonly V nullKeyValue;
        private readonly IEnumerator<KeyValuePair<K, V>> enumerator;
        private bool atStart = true;
        private KeyValuePair<K, V> current;

        public NullKeyEntryEnumerator(V nullKeyValue, IEnumerator<KeyValuePair<K, V>> enumerator)
        {
          this.nullKeyValue = nullKeyValue;
          this.enumerator = enumerator;
        }

        public void Dispose()
        {
          enumerator.Dispose();
        }

        /// <summary>
        /// The first call always yields the default-key pair; after it, the dictionary's pairs
        /// follow in the dictionary's own order.
        /// </summary>
        public bool MoveNext()
        {
          if (atStart)
          {
            atStart = false;
            Current = new KeyValuePair<K, V>(default(K), nullKeyValue);
            return true;
          }
          else
          {
            bool result = enumerator.MoveNext();
            Current = enumerator.Current;
            return result;
          }
        }

        /// <summary>
        /// Makes the default-key pair come first again on the next MoveNext.
        /// </summary>
        public void Reset()
        {
          atStart = true;
          enumerator.Reset();
        }

        public KeyValuePair<K, V> Current
        {
          get
          {
            return current;
          }
          private set
          {
            current = value;
          }
        }

        object IEnumerator.Current
        {
          get
          {
            return Current;
          }
        }
      }
    }
  }
}

/*
 * Maps class-typed keys to values by reference identity: every key is wrapped in a KeyWrapper
 * whose equality compares references, and each operation builds a wrapper before consulting the
 * inner Dictionary. Null keys are accepted. The nested struct enumerators and views walk the live
 * dictionary and unwrap keys on each step, so iteration allocates no enumerator object, but the
 * map must not change while a walk is in progress.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace W3
{
    /**
   *  Map optimized for fast lookup and modification.
   */
    internal sealed class FastMap<TKey, TValue> where TKey : class
    {
        private readonly Dictionary<KeyWrapper, TValue> entries;

        public FastMap()
        {
            entries = new Dictionary<KeyWrapper, TValue>();
        }

        public FastMap(int capacity)
        {
            entries = new Dictionary<KeyWrapper, TValue>(capacity);
        }

        public FastMap([NotNull] FastMap<TKey, TValue> map)
        {
            // Copies the entries into a new dictionary; the keys and values themselves are shared
            // with the source map.
            entries = new Dictionary<KeyWrapper, TValue>(map.entries);
        }

        public int Size() => entries.Count;

        public void Clear()
        {
            entries.Clear();
        }

        public void Remove([CanBeNull] TKey key)
        {
            entries.Remove(new KeyWrapper(key));
        }

        /// <summary>
        /// A missing key yields default(TValue), so a stored default cannot be told apart from an
        /// absent key without ContainsKey.
        /// </summary>
        [CanBeNull]
        public TValue this[[CanBeNull] TKey key]
        {
            get
            {
                if (!entries.TryGetValue(new KeyWrapper(key), out TValue result))
                {
                    return default;
                }

                return result;
            }
            // Assigning adds the key or overwrites its existing value.
            set => entries[new KeyWrapper(key)] = value;
        }

        public bool ContainsKey([CanBeNull] TKey key) => entries.ContainsKey(new KeyWrapper(key));

        /// <summary>
        /// The views wrap this same dictionary rather than a snapshot, so they reflect later
        /// changes.
        /// </summary>
        public KeyView Keys => new KeyView(entries);

        public ValueView Values => new ValueView(entries);

        public Enumerator GetEnumerator() => new Enumerator(entries.GetEnumerator());

        internal struct KeyWrapper : System.IEquatable<KeyWrapper>
        {
            public readonly TKey Item;

            public KeyWrapper(TKey item)
            {
                Item = item;
            }

            public override bool Equals(object obj)
            {
                if (obj is KeyWrapper)
                {
                    KeyWrapper other = (KeyWrapper)obj;
                    return Equals(other);
                }

                return false;
            }

            /// <summary>
            /// TKey is constrained to class, so == here compares references even when TKey
            /// overrides Equals; two distinct but equal-valued keys stay separate entries.
            /// </summary>
            public bool Equals(KeyWrapper other)
            {
                return other.Item == Item;
            }

            /// <summary>
            /// Null keys get a fixed hash. Other keys use their own GetHashCode, which matches
            /// reference equality as long as a key's hash does not change while it is stored.
            /// </summary>
            public override int GetHashCode()
            {
                if (Item == null)
                {
                    return 249886028;
                }

                return Item.GetHashCode();
            }
        }


        public struct Enumerator
        {
            /// <summary>
            /// Not readonly: MoveNext must advance this stored struct enumerator, and a readonly
            /// field would make each call advance a copy.
            /// </summary>
            private Dictionary<KeyWrapper, TValue>.Enumerator inner;

            internal Enumerator(Dictionary<KeyWrapper, TValue>.Enumerator enumerator)
            {
                inner = enumerator;
            }

            public Entry Current
            {
                get
                {
                    KeyValuePair<KeyWrapper, TValue> pair = inner.Current;
                    // Unwraps the key so callers see the original TKey instead of the wrapper.
                    return new Entry(pair.Key.Item, pair.Value);
                }
            }

            public bool MoveNext() => inner.MoveNext();
        }

        public struct Entry
        {
            private readonly TKey key;
            private readonly TValue value;

            public Entry(TKey key, TValue value)
            {
                this.key = key;
                this.value = value;
            }

            public readonly TKey Key => key;

            public readonly TValue GetValue() => value;
        }

        public readonly struct KeyView
        {
            private readonly Dictionary<KeyWrapper, TValue> dictionary;

            public KeyView(Dictionary<KeyWrapper, TValue> dictionary)
            {
                this.dictionary = dictionary;
            }

            public KeyEnumerator GetEnumerator() => new KeyEnumerator(dictionary.Keys.GetEnumerator());
        }

        public struct KeyEnumerator
        {
            /// <summary>
            /// Left non-readonly for the same reason as the field in Enumerator.
            /// </summary>
            private Dictionary<KeyWrapper, TValue>.KeyCollection.Enumerator inner;

            public KeyEnumerator(Dictionary<KeyWrapper, TValue>.KeyCollection.Enumerator enumerator)
            {
                this = default;

                inner = enumerator;
            }

            public TKey CurrentKey() => inner.Current.Item;

            public bool MoveNext() => inner.MoveNext();
        }


        public readonly struct ValueView
        {
            private readonly Dictionary<KeyWrapper, TValue> dictionary;

            public ValueView(Dictionary<KeyWrapper, TValue> dictionary)
            {
                this.dictionary = dictionary;
            }

            /// <summary>
            /// Hands out the dictionary's own value enumerator directly, since values need no
            /// unwrapping.
            /// </summary>
            public Dictionary<KeyWrapper, TValue>.ValueCollection.Enumerator GetEnumerator() => dictionary.Values.GetEnumerator();
        }
    }
}

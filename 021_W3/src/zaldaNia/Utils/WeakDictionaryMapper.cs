using System;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
	/// <summary>
	/// Standard implementation of <see cref="IMapper{K,V}"/> that uses a <see cref="WeakReference"/> as key for all actual values, i.e.,
	/// all values that do <em>not</em> refer to <see cref="DefaultValue"/>. 
	/// </summary>
	/// <remarks>
	/// Entries whose keys have been garbage collected are purged after a number of operations.
	/// If a purge finds fewer than 5% dead entries, the number of operations until the next purge is doubled;
	/// if it finds more than 50% dead entries, that number is halved.
	/// </remarks>
	/// <typeparam name="K">The type of elements this instance stores data for. May not be value types.
	/// </typeparam>
	/// <typeparam name="V">The data type stored for each element.
	/// </typeparam>
	public class WeakDictionaryMapper<K, V> : IMapper<K, V> where K : class
	{
		/// <summary>
		/// Backing store for all current entries.
		/// </summary>
		[NotNull]
		private readonly IDictionary<WeakKey, V> entries;

		/// <summary>
		/// Holds the value for the null key.
		/// </summary>
		[CanBeNull]
		private V nullKeyValue;
		
		/// <summary>
		/// True iff a value for the null key is stored.
		/// </summary>
		private bool hasNullKeyValue = false;
		
		/// <summary>
		/// Counter to reconsider current performance and memory usage after some number of operations.
		/// </summary>
		private int operationCount = 0;

		/// <summary>
		/// Gets or sets the default for other values
		/// </summary>
		[CanBeNull]
		public V DefaultValue
		{
			get => defaultValue;
			set => defaultValue = value;
		}

		/// <summary>
		/// Maximum operation count before considering removal of dead entries.
		/// </summary>
		private int purgeThreshold = 32;
		
		/// <summary>
		/// The actual default value.
		/// </summary>
		private V defaultValue;

		/// <summary>
		/// Creates an empty weak dictionary, all queries return <see cref="DefaultValue"/>.
		/// </summary>
		public WeakDictionaryMapper()
		{
			entries = new Dictionary<WeakKey, V>();
		}
		
		/// <summary>
		/// Gets whether this mapping instance contains neither values for live keys
		/// nor a value for the null key. Dead entries may be purged as a side effect.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				operationCount++;
				PurgeIfNeeded();
				// The null key is stored outside the dictionary, so it has to be checked on its
				// own.
				return entries.Count == 0 && !hasNullKeyValue;
			}
		}

		public virtual void Clear()
		{
			// The null-key slot is reset to the current default; the purge threshold is kept, only
			// the operation counter restarts.
			nullKeyValue = DefaultValue;
			hasNullKeyValue = false;
			entries.Clear();
			operationCount = 0;
		}

		private void SetValue([CanBeNull] K item, V value)
		{
			// Null cannot be wrapped in a WeakKey, so its value lives in separate fields.
			if (Equals(item, null))
			{
				nullKeyValue = value;
				hasNullKeyValue = true;
				return;
			}

			// Stores through a new wrapper; equality is by target, so this replaces any live entry
			// for an equal key. A set only counts as an operation and never starts a purge.
			entries[new WeakKey(item)] = value;
			operationCount++;
		}

		/// <summary>
		/// Reset a key/value position to <see cref="DefaultValue"/>.
		/// </summary>
		/// <param name="key">The key whose association with a <i>non-default</i> value
		/// should be removed. <tt>Null</tt> denotes the standard key.</param>
		public void RemoveValue([CanBeNull] K key)
		{
			if (Equals(key, null))
			{
				nullKeyValue = DefaultValue;
				hasNullKeyValue = false;
				return;
			}

			entries.Remove(new WeakKey(key));
			operationCount++;
			PurgeIfNeeded();
		}

		/// <summary>
		/// Reconsider current performance and memory consumption
		/// </summary>
		private void PurgeIfNeeded()
		{
			if (operationCount > purgeThreshold)
			{
				int dead = 0;
				// With 16 or fewer entries no scan is made and dead stays zero, which only
				// lengthens the interval.
				if (entries.Count > 16)
				{
					//count value that became unreachable
					List<KeyValuePair<WeakKey, V>> allDead = new List<KeyValuePair<WeakKey, V>>();
					foreach (KeyValuePair<WeakKey, V> pair in entries)
					{
						if (!pair.Key.IsAlive())
						{
							allDead.Add(pair);
						}
					}
					dead = allDead.Count;
					
					// remove the irrelevant key/value pairs
					foreach (KeyValuePair<WeakKey, V> deadPair in allDead)
					{
						((ICollection<KeyValuePair<WeakKey, V>>)entries).Remove(deadPair);
					}
				}

				// Doubling is capped to keep the int cast in range; for example, 32 becomes 64
				// when fewer than 1 in 20 entries were dead.
				if (dead < entries.Count * 0.05)
				{
					//not really much to remove, purge less often
					purgeThreshold = (int)Math.Min(purgeThreshold * 2, 858993458.0);
				}
				else if (dead > entries.Count * 0.5)
				{
					//many were removed, purge more often
					purgeThreshold = Math.Max(purgeThreshold / 2, 32);
				}

				operationCount = 0;
			}
		}

		[CanBeNull]
		private V GetValue([CanBeNull] K forItem)
		{
			if (Equals(forItem, null))
			{
				if (!hasNullKeyValue)
				{
					return DefaultValue;
				}

				return nullKeyValue;
			}

			// A miss returns the default without counting an operation or purging.
			if (!entries.TryGetValue(new WeakKey(forItem), out var value))
			{
				return DefaultValue;
			}
			operationCount++;
			PurgeIfNeeded();
			
			return value;
		}

		[CanBeNull]
		public V this[[CanBeNull] K key]
		{
			get => GetValue(key);
			set => SetValue(key, value);
		}

		/// <summary>
		/// Key wrapper that holds the key by a <see cref="System.WeakReference"/> and caches its hash code.
		/// </summary>
		internal readonly struct WeakKey
		{
			private readonly WeakReference reference;
			private readonly int hashCode;

			public WeakKey(K key)
			{
				reference = new WeakReference(key);
				// The hash is captured while the key is alive, so a dead entry keeps its bucket
				// and can still be enumerated.
				hashCode = key.GetHashCode();
			}

			public K GetTarget()
			{
				return (K)reference.Target;
			}

			public bool IsAlive()
			{
				return reference.IsAlive;
			}

			public bool KeyEquals(WeakKey other)
			{
				// Two dead keys both have a null target and therefore compare as equal.
				return Equals(other.GetTarget(), GetTarget());
			}

			public override bool Equals(object other)
			{
				if (other == null)
				{
					return false;
				}
				if (other.GetType() != typeof(WeakKey))
				{
					return false;
				}
				return KeyEquals((WeakKey)other);
			}

			public override int GetHashCode()
			{
				return hashCode;
			}
		}
	}
}

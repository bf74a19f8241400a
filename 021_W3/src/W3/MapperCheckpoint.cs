using System.Collections.Generic;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// A checkpoint that keeps its own values on top of an underlying mapper and runs a given action
	/// when it is restored.
	/// </summary>
	/// <typeparam name="TKey">The type of keys </typeparam>
	/// <typeparam name="TValue">The type of values.</typeparam>
	internal sealed class MapperCheckpoint<TKey, TValue> : MapperBase<TKey, TValue> where TKey : class
	{
		private readonly IMapper<TKey, TValue> mapper;
		private readonly TValue defaultValue;
		private readonly System.Action restoreAction;
		private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

		internal MapperCheckpoint(IMapper<TKey, TValue> mapper, System.Action restoreAction, TValue defaultValue)
		{
			this.mapper = mapper;
			this.restoreAction = restoreAction;
			this.defaultValue = defaultValue;
		}

		public override void Restore()
		{
			// Restoring does not clear the local values; anything beyond the action is left to the
			// callback.
			restoreAction?.Invoke();
		}

		public override TValue this[TKey key]
		{
			// A local value wins even when it is null or default; otherwise the value falls back
			// to the mapper, and a missing mapper or a null mapper value gives the default.
			get => values.TryGetValue(key, out var value) ? value : mapper == null ? defaultValue : mapper[key] ?? defaultValue;
			// Writes stay in this checkpoint and never reach the underlying mapper.
			set => values[key] = value;
		}

		internal void RemoveValue(TKey key)
		{
			values.Remove(key);
		}

		internal TValue GetLocalValue(TKey key)
		{
			// Ignores the underlying mapper, so a key with no local value gives the default here
			// even if the mapper holds a value.
			return values.TryGetValue(key, out var value) ? value : defaultValue;
		}

		internal bool HasLocalValue(TKey key)
		{
			return values.ContainsKey(key);
		}

		internal TValue GetMapperValue(TKey key)
		{
			return mapper == null ? defaultValue : mapper[key] ?? defaultValue;
		}
	}
}

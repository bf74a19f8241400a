using System;
using zaldaNia.Annotations;
using zaldaNia.Utils;
namespace zaldaNia.Internal {
	/// <summary>
	/// Creates mappers that reach their values through another mapper.
	/// </summary>
	internal static class MapperAdapters {
		/// <summary>
		/// Creates a mapper that converts each item to a target item and reads or writes the value of the target in <paramref name="data"/>.
		/// </summary>
		/// <param name="data">The mapper that holds the values of the target items.</param>
		/// <param name="toTarget">Converts an item to its target item.</param>
		/// <param name="defaultValue">The value returned for items without a target.</param>
		internal static IMapper<TSource, TValue> CreateIndirectMapper<TSource, TTarget, TValue>([NotNull] IMapper<TTarget, TValue> data, Func<TSource, TTarget> toTarget, TValue defaultValue) where TSource : class where TTarget : class {
			// Reads and writes go through the given mapper each time, so later changes to its
			// values are seen and nothing is copied.
			return new IndirectMapper<TSource, TTarget, TValue>(item => data[item], (item, value) => data[item] = value, toTarget, defaultValue);
		}

		private sealed class IndirectMapper<TSource, TTarget, TValue> : IMapper<TSource, TValue> where TSource : class where TTarget : class {
			private readonly DataGetter<TTarget, TValue> getter;
			private readonly DataSetter<TTarget, TValue> setter;
			private readonly Func<TSource, TTarget> toTarget;
			private readonly TValue defaultValue;

			internal IndirectMapper(DataGetter<TTarget, TValue> getter, DataSetter<TTarget, TValue> setter, Func<TSource, TTarget> toTarget, TValue defaultValue) {
				this.getter = getter;
				this.setter = setter;
				this.toTarget = toTarget;
				this.defaultValue = defaultValue;
			}

			public TValue this[TSource item] {
				get {
					// The target is computed anew on every access, so the conversion must give
					// consistent results for the same item.
					var target = toTarget(item);
					if (target != null) {
						return getter(target);
					}
					// An item whose target is null reads as the default value.
					return defaultValue;
				}
				set {
					var target = toTarget(item);
					// Writing to an item with no target is dropped without an error.
					if (target != null) {
						setter(target, value);
					}
				}
			}
		}
	}
}

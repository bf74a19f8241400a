using System;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
	/// <summary>
	/// Provides convenient extension methods for simplified usage of <see cref="T:zaldaNia.Utils.ILookup" /> instances.
	/// </summary>
	public static class LookupExtensions
	{
		/// <summary>
		/// Returns the strongly typed look-up result for a given type.
		/// </summary>
		/// <remarks>
		/// Since no lookup key is specified, this looks for a "context-less" lookup implementation.
		/// </remarks>
		[CanBeNull]
		public static T Lookup<T>([NotNull] this ILookup lookup) where T : class
		{
			// A non-null result of the wrong type is also returned as null.
			return lookup.Lookup(typeof(T)) as T;
		}

		/// <summary>
		/// Returns the non-<see langword="null" /> look-up result for a given type or throws a <see cref="T:System.Collections.Generic.KeyNotFoundException" />.
		/// If <see langword="null" /> is returned, that exception is thrown instead.
		/// </summary>
		/// <remarks>
		/// Since no lookup key is specified, this looks for a "context-less" lookup implementation.
		/// </remarks>
		[NotNull]
		public static T SafeLookup<T>([NotNull] this ILookup lookup) where T : class
		{
			T t = lookup.Lookup<T>();
			if (t == null)
			{
        // A missing entry and a null entry raise the same exception.
        throw new KeyNotFoundException("Lookup did not yield an entry for " + typeof(T));
			}
			return t;
		}

		/// <summary>
		/// Returns the strongly typed look-up result for a given type and item.
		/// </summary>
		[CanBeNull]
		public static T Lookup<T>([NotNull] this IContextLookup lookup, [NotNull] object item) where T : class
		{
			return lookup.Lookup(item, typeof(T)) as T;
		}

    /// <summary>
    /// Adds a <see cref="T:zaldaNia.Utils.ILookup" /> for <code>TLookup</code> that returns <paramref name="result" /> for
    /// all lookups of type <code>TResult</code> to the specified <paramref name="decorator" />.
    /// </summary>
    /// <typeparam name="TLookup">The lookup type for which the <see cref="T:zaldaNia.Utils.ILookup" /> is added- this may be any <see cref="ILookup"/>.</typeparam>		
    /// <param name="decorator">Instance to which a new lookup is to be added.</param>
    /// <param name="result">Result to be returned for look-ups of <code>TLookup</code> that  match <code>TResult</code>.</param>
    [CanBeNull]
    internal static IContextLookupChainLink AddConstantLookup<TLookup, TResult>([CanBeNull] this ILookupDecorator decorator, [CanBeNull] TResult result) where TResult : class
    {
      // A null decorator adds nothing and returns null.
      if (decorator != null)
      {
        ConstantLookup lookup = new ConstantLookup(typeof(TResult), result);
        decorator.AddLookup(typeof(TLookup), lookup);
        return lookup;
      }
      return null;
    }

    /// <summary>
		/// An internal IContextLookup that simply intercepts a lookup of a given type and returns a given result.
		/// </summary>
		private sealed class ConstantLookup : IContextLookupChainLink, IContextLookup
		{
			private readonly Type type;
			private readonly object result;
			private IContextLookup next;

			/// <param name="type">The lookup type.</param>
			/// <param name="result">The lookup result for instances of <code>type</code></param>
			public ConstantLookup(Type type, object result)
			{
                this.type = type;
				this.result = result;
			}

			/// <summary>
			/// An exact type match is required, and the item is ignored on a match; other types are
			/// passed down the chain, giving null at the end of the chain.
			/// </summary>
			public object Lookup(object item, Type type)
			{
				if (this.type == type) return result;
				return next != null ? next.Lookup(item, type) : null;
			}

			public void SetNext(IContextLookup next)
			{
				this.next = next;
			}
		}
	}
}

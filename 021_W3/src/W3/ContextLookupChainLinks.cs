/*
 * Provides three kinds of chain links. One memoizes, per requested type, the answers of the link
 * behind it. One runs a lambda that receives the context as TContext and may be able to forward to
 * its next link. One wraps a plain delegate and never forwards.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Utils;
using TypeCache = W3.DefaultingHashMap<System.Type, object>;

namespace W3
{
  internal sealed class CachingChainLink : IContextLookupChainLink, IContextLookup
  {
    private readonly TypeCache cache = new TypeCache();
    private IContextLookup next = Lookups.EmptyContextLookup;

    public object Lookup(object context, Type type)
    {
      // A null from the cache means the type has not been looked up yet. The cache key is only the
      // type, so the context of the first lookup decides the cached answer for every later
      // context.
      object result = cache[type];
      if (result != null)
      {
        return result != NullMarker ? result : null;
      }
      else
      {
        result = next.Lookup(context, type);
        // A null answer is stored as NullMarker so the next link is not asked again for that type.
        cache[type] = result ?? NullMarker;
        return result;
      }
    }

    public void SetNext(IContextLookup next)
    {
      // The cached answers came from the previous next link, so they are dropped when it changes.
      cache.Clear();
      this.next = next ?? Lookups.EmptyContextLookup;
    }

    public void ClearCache()
    {
      cache.Clear();
    }

    private static readonly object NullMarker = new object();
  }

  internal sealed class GenericChainLink<TContext>: IContextLookupChainLink, IContextLookup where TContext : class
  {
    private readonly Func<TContext, Type, object> linkWithoutNext;
    private readonly Func<TContext, Type, IContextLookup, object> linkWithNext;
    private IContextLookup next = Lookups.EmptyContextLookup;

    public GenericChainLink([NotNull] Func<TContext, Type, object> linkWithoutNext)
    {
      this.linkWithoutNext = linkWithoutNext;
    }

    public GenericChainLink([NotNull] Func<TContext, Type, IContextLookup, object> linkWithNext)
    {
      this.linkWithNext = linkWithNext;
    }

    public object Lookup(object context, Type type)
    {
      // Exactly one of the two delegates is set, depending on the constructor used. The cast
      // throws InvalidCastException when a non-null context is not a TContext.
      return linkWithoutNext == null ? linkWithNext((TContext) context, type, next) : linkWithoutNext((TContext) context, type);
    }

    public void SetNext([CanBeNull] IContextLookup next)
    {
      this.next = next ?? Lookups.EmptyContextLookup;
    }
  }
  
  internal sealed class DelegateChainLink: IContextLookupChainLink, IContextLookup
  {
    private readonly ContextLookupDelegate lookupDelegate;

    public DelegateChainLink(ContextLookupDelegate lookupDelegate)
    {
      this.lookupDelegate = lookupDelegate;
    }

    public object Lookup(object context, Type type)
    {
      return lookupDelegate(context, type);
    }

    /// <summary>
    /// Empty, so this link ends the chain: whatever is set as next is never consulted.
    /// </summary>
    public void SetNext(IContextLookup next)
    {
    }
  }
}

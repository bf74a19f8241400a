/*
 * Builds a chain of lookup links in which each newly added link becomes the entry point and gets
 * the previously last link as its next. A lookup therefore tries the most recently added link
 * first and falls back toward older ones. The first link in the list ends in the empty lookup.
 * Removing a link points its neighbour past it so the chain stays unbroken, and lastLink tracks
 * the list's last element.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class ContextLookupChain : ILookupDecorator, IContextLookup
  {
    /// <summary>
    /// Null while the chain has no links, in which case Lookup returns null.
    /// </summary>
    internal IContextLookupChainLink lastLink;
    private readonly List<IContextLookupChainLink> links = new List<IContextLookupChainLink>();

    public ContextLookupChain(ContextLookupDelegate lookupDelegate = null)
    {
      if (lookupDelegate != null)
      {
        AddLink(new DelegateChainLink(lookupDelegate));
      }
    }

    public void AddLink([NotNull] IContextLookupChainLink lookup)
    {
      if (links.Count > 0)
      {
        IContextLookupChainLink contextLookupChainLink = links[links.Count - 1];
        // Example: after adding A then B, B's next is A and A's next is the empty lookup, so
        // Lookup asks B first.
        lookup.SetNext(contextLookupChainLink);
      }
      else
      {
        lookup.SetNext(Lookups.EmptyContextLookup);
      }

      links.Add(lookup);
      lastLink = lookup;
    }

    public void RemoveLink([NotNull] IContextLookupChainLink link)
    {
      int num = links.IndexOf(link);
      if (num >= 0)
      {
        if (num == 0)
        {
          links.RemoveAt(0);
          if (links.Count > 0)
          {
            links[0].SetNext(Lookups.EmptyContextLookup);
          }
        }
        else
        {
          links.RemoveAt(num);
          // Example: removing B from [A, B, C] shifts C to index 1, and C is then pointed at A,
          // bypassing B.
          if (num < links.Count)
          {
            links[num].SetNext(links[num - 1]);
          }
        }

        // Detaches the removed link so it no longer forwards into this chain.
        link.SetNext(Lookups.EmptyContextLookup);
      }

      lastLink = links.Count > 0 ? links[links.Count - 1] : null;
    }

    /// <summary>
    /// Performs a lookup for the provided <paramref name="context"/> and <paramref name="type"/> specifying the data type.
    /// </summary>
    /// <returns>an object result or null</returns>
    [CanBeNull]
    public object Lookup(object context, Type type)
    {
      return lastLink?.Lookup(context, type);
    }
    
    /// <summary>
    /// The type argument is ignored; the link joins the chain just as with AddLink.
    /// </summary>
    void ILookupDecorator.AddLookup(Type type, IContextLookupChainLink link)
    {
      AddLink(link);
    }
    
    void ILookupDecorator.RemoveLookup(Type type, IContextLookupChainLink link)
    {
      RemoveLink(link);
    }
    
    /// <summary>
    /// This method can be used as convenient lambda syntax for conveniently defining lookup chain links for a certain type of
    /// context. 
    /// </summary>
    public void AddGenericLink<TContext>(Func<TContext, Type, IContextLookup, object> genericLink) where TContext : class
    {
      AddLink(new GenericChainLink<TContext>(genericLink));
    }
  }
}

using System;

namespace zaldaNia.Utils
{
    /// <summary>
    /// Gives the object of the requested type that an instance offers, or null.
    /// </summary>
    public interface ILookup
    {
        object Lookup(Type type);
    }

    /// <summary>
    /// Gives the object of the requested type for an item in this lookup's context, or null.
    /// </summary>
    public interface IContextLookup
    {
        object Lookup(object item, Type type);
    }

    /// <summary>
    /// A link of a lookup chain: it answers what it can and passes the rest to the next lookup.
    /// </summary>
    public interface IContextLookupChainLink : IContextLookup
    {
        void SetNext(IContextLookup next);
    }

    /// <summary>
    /// Takes lookup chain links that decorate the lookups of a type.
    /// </summary>
    public interface ILookupDecorator
    {
        void AddLookup(Type type, IContextLookupChainLink link);

        void RemoveLookup(Type type, IContextLookupChainLink link);
    }

    /// <summary>
    /// Looks up an object of the given type for an item.
    /// </summary>
    public delegate object ContextLookupDelegate(object item, Type type);
}

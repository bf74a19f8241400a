/*
 * Declares only an abstract read-write indexer from keys to values, left to subclasses.
 */
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal abstract class Mapping<TKey, TValue> : RestoreToken, IMapper<TKey, TValue> where TKey : class
    {
        public abstract TValue this[TKey key] { get; set; }
    }
}

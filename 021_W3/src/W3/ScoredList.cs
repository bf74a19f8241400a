/*
 * A list of objects that carries one mutable double score beside its items.
 */
using zaldaNia.Utils;

namespace W3
{
    internal sealed class ScoredList : YList<object>
    {
        internal double Score;
    }
}

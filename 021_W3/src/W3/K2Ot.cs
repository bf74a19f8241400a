/*
 * Two short values, 0 and 1; t2Oq is the default value.
 */
namespace W3
{
    internal enum K2Ot : short
    {
        t2Oq = 0,
        n2Ok = 1
    }
}

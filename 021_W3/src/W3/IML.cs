/*
 * Three signed-byte values numbered 0, 1 and 2 implicitly.
 */
namespace W3
{
    internal enum IML : sbyte
    {
        xMm, lMA, sME
    }
}

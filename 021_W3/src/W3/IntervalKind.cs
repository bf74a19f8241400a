/*
 * Four signed-byte values numbered 0 to 3 implicitly.
 */
namespace W3
{
    internal enum IntervalKind : sbyte
    {
        XW0q,
        pW0k,
        PW0h,
        GW0V
    }
}

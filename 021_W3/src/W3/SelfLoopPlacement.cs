/*
 * Signed-byte values 0, 1 and 3; value 2 has no name.
 */
namespace W3
{
    internal enum SelfLoopPlacement : sbyte
    {
        t7Zr = 0,
        x7Zo = 1,
        R7ZG = 3
    }
}

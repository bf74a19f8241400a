/*
 * Flags: K7t1, o7tl and F7tu are single bits, C7tY combines the first two into 3, and D7tR means
 * no bits.
 */
namespace W3
{
    using System;

    [Flags]
    internal enum TransposeResult : sbyte
    {
        C7tY = K7t1 | o7tl,
        K7t1 = 0x01,
        o7tl = 0x02,
        F7tu = 0x04,
        D7tR = 0x00
    }
}

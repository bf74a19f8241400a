/*
 * Flags enum: tg0S is zero, meaning no bits, and the other five are single bits from 0x1 to 0x10
 * that can be combined.
 */
namespace W3
{
    using System;

    [Flags]
    internal enum Kg0i
    {
        tg0S = 0x0, qg0D = 0x1, Sg0j = 0x2, Og0J = 0x4, tg0T = 0x8, Ug0v = 0x10
    }
}

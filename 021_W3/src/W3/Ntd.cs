/*
 * Four signed-byte values 0 to 3, declared out of numeric order; Wt5 is zero and so is the
 * default.
 */
namespace W3
{
    internal enum Ntd : sbyte
    {
        YtW = 1, qt2 = 3, Vtg = 2, Wt5 = 0
    }
}

/*
 * Three byte values 1 to 3; default(DgYS) is 0, which has no name.
 */
namespace W3
{
    internal enum DgYS : byte
    {
        FgYD = 1,
        GgYj = 2,
        DgYw = 3
    }
}

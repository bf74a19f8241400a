/*
 * Five signed-byte values 0 to 4; fWL9 is the default value.
 */
namespace W3
{
    internal enum MWLa : sbyte
    {
        fWL9 = 0,
        JWLc = 1,
        yWLt = 2,
        aWLq = 3,
        pWLk = 4
    }
}

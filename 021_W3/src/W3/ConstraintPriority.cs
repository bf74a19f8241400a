/*
 * Six signed-byte values numbered 0 to 5 in order; the explicit 5 matches the implicit count.
 */
namespace W3
{
    internal enum ConstraintPriority : sbyte
    {
        nPy, PPN, uPL, gPm, JPA, OPE = 5
    }
}

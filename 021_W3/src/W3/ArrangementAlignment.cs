/*
 * Declares four named integer values numbered 1 to 4, with no zero member.
 */
namespace W3
{
    internal enum ArrangementAlignment
    {
        NXqG = 1,
        RXqQ = 2,
        qXqi = 3,
        aXqS = 4
    }
}

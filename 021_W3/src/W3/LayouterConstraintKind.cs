/*
 * Fourteen signed-byte names cover the values 0 to 12; cPY and kPu both equal 1 and cannot be told
 * apart at run time.
 */
namespace W3
{
    internal enum LayouterConstraintKind : sbyte
    {
        cPY = 1,

        SP1 = 0,

        EPl = 2,

        kPu = 1,

        IPR = 3,

        gPe = 4,

        APM = 5,

        OPx = 6,

        SP8 = 7,

        dPP = 8,

        cPO = 9,

        WPr = 10,

        gPo = 11,

        vPG = 12
    }
}

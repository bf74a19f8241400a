/*
 * Eight signed-byte values 0 to 7; VGk, which is 5, is declared before dGh, which is 4.
 */
namespace W3
{
    internal enum PlacementItemKind : sbyte
    {
        HG9,
        mGc,
        kGt,
        UGq,
        VGk = 5,
        dGh = 4,
        CGV = 6,
        fGp = 7
    }
}

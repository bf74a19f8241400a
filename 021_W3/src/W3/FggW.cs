/*
 * Three integer values 0 to 2; Tgg2 is the default value.
 */
namespace W3
{
    internal enum FggW
    {
        Tgg2 = 0,
        vggg = 1,
        Ygg7 = 2
    }
}

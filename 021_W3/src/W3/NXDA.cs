/*
 * Three values, 0, 1 and 2, written in hexadecimal; the enum has no Flags attribute.
 */
namespace W3
{
    internal enum NXDA
    {
        vXDE = 0x00,
        uXD3 = 0x01,
        dXDY = 0x02
    }
}

/*
 * Seven signed-byte values 0 to 6; mgZU is the default value.
 */
namespace W3
{
    internal enum OverlapFeatureKind : sbyte
    {
        mgZU = 0, 
        PgZn = 1, 
        rgZH = 2, 
        qgZK = 3, 
        TgZb = 4, 
        igZa = 5, 
        DgZ9 = 6
    }
}

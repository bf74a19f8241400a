/*
 * Five integer values 0 to 4; O9r is the default value.
 */
namespace W3
{
    internal enum GraphTransformOperation
    {
        O9r = 0,
        g9o = 1,
        X9G = 2,
        M9Q = 3,
        m9i = 4
    }
}

/*
 * Four signed-byte values 0 to 3; declaration order differs from numeric order, with g7QY equal to
 * 2.
 */
namespace W3
{
    internal enum G7QE : sbyte
    {
        M7Q3 = 0, 
        g7QY = 2,
        z7Q1 = 1,
        W7Ql = 3
    }
}

/*
 * Three signed-byte values 0 to 2; gWGK is the default value.
 */
namespace W3
{
    internal enum SemaphoreStatus : sbyte
    {
        gWGK = 0,
        eWGb = 1,
        XWGa = 2
    }
}

/*
 * Four integer values 0 to 3; BXKz is the default value.
 */
namespace W3
{
    internal enum EdgeClusteringMode
    {
        BXKz = 0,
        eXbd = 1,
        wXbW = 2,
        QXb2 = 3
    }
}

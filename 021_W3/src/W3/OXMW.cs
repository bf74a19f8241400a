/*
 * Holds qXeW items through Add and Remove; RNwt returns a single qXeW.
 */
namespace W3
{
    internal interface OXMW
    {
        void Add(qXeW value);
        void Remove(qXeW obj);
        qXeW RNwt();
    }
}

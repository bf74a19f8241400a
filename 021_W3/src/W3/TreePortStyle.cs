/*
 * Four integer values numbered 0 to 3 implicitly; RFx is the default value.
 */
namespace W3
{
    internal enum TreePortStyle
    {
        RFx,
        dF8,
        zFP,
        fFO
    }
}

/*
 * Five integer values numbered 0 to 4 implicitly; Tom is the default value.
 */
namespace W3
{
    internal enum LabelAlignment
    {
        Tom,
        YoA,

        uoE, 

        Do3,
        
        EoY
    }
}

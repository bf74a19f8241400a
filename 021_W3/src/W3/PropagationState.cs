/*
 * Three integer values numbered 0 to 2 implicitly; X7wm is the default value.
 */
namespace W3
{
    internal enum PropagationState
    {
        X7wm,
        U7wA,
        m7wE
    }
}

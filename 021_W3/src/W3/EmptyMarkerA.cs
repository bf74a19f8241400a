/*
 * Empty internal sealed class with no members or behavior of its own.
 */
#nullable enable

namespace W3
{
    internal sealed class EmptyMarkerA
    {
    }
}

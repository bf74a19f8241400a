/*
 * Mutable search settings: size, offsets, count, index and two flag arrays; Flags starts empty,
 * Visited null.
 */
using System;

internal static class SearchStructures
{
    internal sealed class SearchConfig
    {
        internal double Width;
        internal double Height;
        internal double OffsetX;
        internal double OffsetY;
        internal int Count;
        internal int Index;
        internal bool[] Visited;
        internal bool[] Flags = Array.Empty<bool>();
    }
}

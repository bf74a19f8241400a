namespace W3
{
    internal enum CXn6 : sbyte
    {
        /// <summary>
        /// There is no zero member, so default(CXn6) names no declared value.
        /// </summary>
        oXnB = 1, tXnC = 2, hXn4 = 3, dXnz = 4,

        /// <summary>The other version's names of the same kinds, as the substructure collapser tags them.</summary>
        sXnB = oXnB, rXnk = hXn4, uXna = dXnz
    }
}

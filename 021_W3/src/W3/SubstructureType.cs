namespace W3
{
    internal enum SubstructureType : sbyte
    {
        /// <summary>
        /// There is no zero member, so default(SubstructureType) names no declared value.
        /// </summary>
        oXnB = 1, tXnC = 2, hXn4 = 3, dXnz = 4,

        /// <summary>The other version's names of the same kinds, as the substructure collapser tags them.</summary>
        sXnB = oXnB, rXnk = hXn4, uXna = dXnz
    }
}

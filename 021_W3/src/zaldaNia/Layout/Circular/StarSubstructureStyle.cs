namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Describes styles for arranging a set of nodes on a circle.
    /// </summary>
    public enum StarSubstructureStyle : sbyte
    {
        /// <summary>No treatment for star substructures is done.</summary>
        None,
        /// <summary>Star substructures are handled using an embedded radial layout instance.</summary>
        Radial,
        /// <summary>Separated star substructures are handled using an embedded radial layout instance.</summary>
        SeparatedRadial,
    }
}

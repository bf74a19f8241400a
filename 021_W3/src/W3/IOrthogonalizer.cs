namespace W3
{
    internal interface IOrthogonalizer
    {
        /// <summary>
        /// The setter takes a OrthogonalRepresentation value, and the getter returns an int.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        void eNiT(OrthogonalRepresentation value);
        void PNic();
        [System.Runtime.CompilerServices.SpecialName]
        int dNi9();
    }
}

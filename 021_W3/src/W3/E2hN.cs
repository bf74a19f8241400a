namespace W3
{
    /// <summary>
    /// The two setters take a OrthogonalRepresentation value and an int value.
    /// </summary>
    internal interface E2hN
    {
        void vNiU();
        [System.Runtime.CompilerServices.SpecialName]
        void eNiT(OrthogonalRepresentation value);
        [System.Runtime.CompilerServices.SpecialName]
        void ENiv(int value);
    }
}

namespace W3
{
    /// <summary>
    /// The two setters take a t2fd value and an int value.
    /// </summary>
    internal interface E2hN
    {
        void vNiU();
        [System.Runtime.CompilerServices.SpecialName]
        void eNiT(t2fd value);
        [System.Runtime.CompilerServices.SpecialName]
        void ENiv(int value);
    }
}

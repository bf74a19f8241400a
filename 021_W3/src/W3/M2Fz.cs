namespace W3
{
    internal interface M2Fz
    {
        /// <summary>
        /// The setter takes a t2fd value, and the getter returns an int.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        void eNiT(t2fd value);
        void PNic();
        [System.Runtime.CompilerServices.SpecialName]
        int dNi9();
    }
}

namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal interface O2hm
    {
        /// <summary>
        /// Setters for a PlanarizationInfo, a BusComponentAssigner and an int; dNiK returns a PlanarizationInfo.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        void eNin(PlanarizationInfo value);

        [System.Runtime.CompilerServices.SpecialName]
        void jNiH(BusComponentAssigner value);

        [System.Runtime.CompilerServices.SpecialName]
        void ENiv(int value);

        void fNib();

        [System.Runtime.CompilerServices.SpecialName]
        PlanarizationInfo dNiK();

        void Merge();
    }
}

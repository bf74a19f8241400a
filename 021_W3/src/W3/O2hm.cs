namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal interface O2hm
    {
        /// <summary>
        /// Setters for a P28S, a y2pb and an int; dNiK returns a P28S.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        void eNin(P28S value);

        [System.Runtime.CompilerServices.SpecialName]
        void jNiH(y2pb value);

        [System.Runtime.CompilerServices.SpecialName]
        void ENiv(int value);

        void fNib();

        [System.Runtime.CompilerServices.SpecialName]
        P28S dNiK();

        void Merge();
    }
}

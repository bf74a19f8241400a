/*
 * Declares a setter taking an OrthogonalRepresentation, getters for a flag, a double and an int,
 * and boolean and integer queries answered per Node.
 */
namespace W3
{
    using zaldaNia.Layout.Graph;

    internal interface G2HK
    {
        [System.Runtime.CompilerServices.SpecialName]
        void eNiT(OrthogonalRepresentation value);
        [System.Runtime.CompilerServices.SpecialName]
        bool yNSt();
        [System.Runtime.CompilerServices.SpecialName]
        double dNSp();
        [System.Runtime.CompilerServices.SpecialName]
        int NNSF();

        bool ANSf();
        /// <summary>
        /// Declared here rather than inherited from IDisposable, so a G2HK reference cannot go in a
        /// using statement.
        /// </summary>
        void Dispose();
        bool xNSq(Node node);
        bool YNSV(Node node);
        int bNSk(Node node);
        int zNSh(Node node);
        int qNS0(Node node);
        int oNSI(Node node);
    }
}

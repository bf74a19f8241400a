/*
 * Holds a set of scalar fields, a vector and a five-sample ring buffer. The buffer stores three
 * values per sample and keeps a running sum of one of them over the samples it currently holds.
 */
using zaldaNia.Layout;

namespace W3
{
    internal sealed class AgLu
    {
        internal double @zgLO;
        internal int @lgLo;
        internal double ngL8;
        internal OrganicLayoutCore.Vector3D ggLP;
        public AgLu()
        {
            LgLR = new SpanRingBuffer(5);
            ggLP = new OrganicLayoutCore.Vector3D();
        }
        internal SpanRingBuffer LgLR;

        internal sealed class SpanRingBuffer
        {
            internal SpanRingBuffer(int @span)
            {
                HyWb = span;
                VyWU = new double[@span];
                dyWH = new double[@span];
                EyWK = new double[@span];
            }

            internal double[] @VyWU;
            internal double[] @dyWH;
            internal double[] @EyWK;
            /// <summary>
            /// Index of the most recently written slot. It starts at -1 so that the first sample
            /// lands in slot 0.
            /// </summary>
            internal int ayW9 = -1;
            internal int @TyWa;
            internal double @VyWc;
            internal readonly int @HyWb;

            internal bool iyWT()
            {
                return TyWa == HyWb;
            }

            internal void LyWv(OrganicLayoutCore.OrganicNodeInfo samplePoint)
            {
                VyWc += samplePoint.@Hyde;
                ayW9 = (ayW9 + 1) % (HyWb);
                // Once every slot is filled, the slot about to be overwritten holds the oldest
                // sample, so that sample's value leaves the sum. With span 5, the sixth sample
                // evicts slot 0.
                if (iyWT()) VyWc -= EyWK[ayW9];

                VyWU[ayW9] = samplePoint.@AydM;
                dyWH[ayW9] = samplePoint.@bydx;
                EyWK[ayW9] = samplePoint.@Hyde;
                if (TyWa < VyWU.Length) ++TyWa;
            }
        }

        internal bool dgLx;
        internal int FgLe = -1;
        internal int zgLM = -1;
        internal ValueHistory mgLr;
    }
}

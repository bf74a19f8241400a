/*
 * Holds a node's box in the coordinate frame of a PlacerMatrix. Size and position are transformed
 * once in the constructor and stored as x, y, width and height with non-negative size. mpA and the
 * other accessors derive borders and the centre from these stored values.
 */
using static W3.FramedSubtreePlacerBase;

namespace W3
{
    internal sealed class gpy
    {
        private readonly PlacerMatrix provider;

        private readonly zaldaNia.Layout.Graph.NodeLayout layout;

        private readonly double height;

        private readonly double width;

        private readonly double x;

        private readonly double y;

        internal gpy(PlacerMatrix provider, zaldaNia.Layout.Graph.NodeLayout layout)
        {
            this.provider = provider;
            this.layout = layout;
            RowVector size = RowVector.i5uM(layout.Width, layout.Height).Transform(provider);
            width = size.I5uE(0);
            height = size.I5uE(1);
            RowVector position = RowVector.i5uM(layout.X, layout.Y).Transform(provider);
            x = position.I5uE(0);
            y = position.I5uE(1);
            // A mirroring matrix gives a negative width, so x moves to the other edge and the
            // width turns positive. Example: x 100 with width -30 becomes x 70 with width 30.
            if (this.Width < 0) {
                x = this.BpY() + this.Width;
                width = -this.Width;
            }

            // Height is normalised the same way along y.
            if (this.Height < 0) {
                y = this.Rpu() + this.Height;
                height = -this.Height;
            }
        }

        internal PlacerMatrix rpN()
        {
            return provider;
        }

        internal zaldaNia.Layout.Graph.NodeLayout QpL()
        {
            return layout;
        }

        /// <summary>
        /// Returns the border facing direction d: the top, bottom, left or right edge. Any other
        /// vector throws.
        /// </summary>
        public double mpA(RowVector d)
        {
            if (d.Equals(RowVector.Up)) {
                return this.Rpu();
            } else if (d.Equals(RowVector.Down)) {
                return this.Rpu() + this.Height;
            } else if (d.Equals(RowVector.Left)) {
                return this.BpY();
            } else if (d.Equals(RowVector.Right)) {
                return this.BpY() + this.Width;
            } else {
                throw new System.ArgumentException("Invalid direction " + d);
            }
        }

        public double Height => height;

        public double Width => width;

        public double BpY() => x;

        public double Rpu() => y;

        public double Xpe() => this.BpY();

        public double tpO() => this.Rpu();

        /// <summary>
        /// Right edge; epQ is the bottom edge and npS the horizontal centre.
        /// </summary>
        public double Vpo() => this.BpY() + this.Width;

        public double epQ() => this.Rpu() + this.Height;

        public double npS() => this.BpY() + (this.Width / 2);
    }
}

/*
 * Holds one reservation line built by CreateClosure: its Y position and a kind flag, 0 for a line
 * from an upper button node and 1 for a line from a lower one.
 */
namespace W3 {
internal sealed class PortReservationLineInfo
    {
        private sbyte locX;
        private double posY;

        internal PortReservationLineInfo(double posY, sbyte locX)
        {
            LocX = locX;
            PosY = posY;
        }

        public sbyte LocX
        {
            set { locX = value; }
            get { return locX; }
        }

        public double PosY
        {
            set { posY = value; }
            get { return posY; }
        }
    }
}

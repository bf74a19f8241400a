/*
 * A plain data holder with an integer Address, a Name and a settable Points list.
 */
using System.Collections.Generic;

namespace zalrora.PanelUI
{
    public class PowerSupply
    {
        public int Address { get; set; }
        public string Name { get; set; }
        public List<Point> Points { get; set; }
    }
}

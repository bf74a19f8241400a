/*
 * Plain data classes for a panel's wiring: a panel holds nullable Slc, PowerSupply and Idc lists,
 * each Idc holds points, and each point can nest further points.
 */
using System.Collections.Generic;

namespace zalrora.PanelUI
{
    /// <summary>
    /// Panel model for panel wiring.
    /// </summary>
    public class Panel
    {
        public string? PanelModel { get; set; }
        public string? PanelName { get; set; }
        public List<Slc>? Slc { get; set; }
        public List<PowerSupply>? PowerSupply { get; set; }
        public List<Idc>? Idc { get; set; }
    }

    public class Idc
    {
        public int Address { get; set; }
        public string? Name { get; set; }
        public List<Point>? Points { get; set; }
    }

    public class Point
    {
        public string? Name { get; set; }
        /// <summary>
        /// Unlike Idc.Address, this is a decimal, so point addresses can hold fractional values.
        /// </summary>
        public decimal Address { get; set; }
        public int Type { get; set; }
        public int Function { get; set; }
        public List<Point>? Points { get; set; }
    }
}

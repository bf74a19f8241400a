/*
 * Serializable tag naming the router "CircuitLine", with a version defaulting to 1.
 */
using System;

namespace CircuitTools.Graphing
{
    [Serializable]
    public class CircuitLinesAutoTag
    {
        public int Version { get; set; } = 1;
        public string Router { get; set; } = "CircuitLine";
    }
}

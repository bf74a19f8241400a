/*
 * Records one label-generation method's name, total time, label count, produced labels and success
 * or error.
 */
using System.Collections.Generic;

namespace CircuitTools.Data
{
    public class TestMethodResult
    {
        public string Method { get; set; }
        public double TotalMilliseconds { get; set; }
        public int LabelsGenerated { get; set; }
        /// <summary>
        /// Returns 0 when no labels were generated; for example, 50 ms over 25 labels gives 2 ms.
        /// </summary>
        public double AvgTimePerLabel => LabelsGenerated > 0 ? TotalMilliseconds / LabelsGenerated : 0;
        public bool Success { get; set; }
        public string Error { get; set; }
        public List<string> LabelsList { get; set; } = new();
    }
}

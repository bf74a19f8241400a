/*
 * Plain data holder for one cache test run: a success flag, error text, the label count, and
 * elapsed milliseconds for wire fill calculation, label generation and the total.
 */
namespace CircuitTools.Data
{
    public class CacheTestResult
    {
        public bool   Success            { get; set; }
        public string Error              { get; set; }
        public int    LabelsGenerated    { get; set; }
        public double WireFillCalcMs     { get; set; }
        public double LabelGenerationMs  { get; set; }
        public double TotalMs            { get; set; }
    }
}

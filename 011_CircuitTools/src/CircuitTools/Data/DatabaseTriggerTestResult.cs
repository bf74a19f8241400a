/*
 * Plain settable properties, so a test run can record success or an error, the label count and
 * three timings in milliseconds.
 */
namespace CircuitTools.Data
{
    /// <summary>
    /// Result of database trigger test
    /// </summary>
    public class DatabaseTriggerTestResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int LabelsGenerated { get; set; }
        public double TriggerExecutionMs { get; set; }
        public double LabelQueryMs { get; set; }
        public double TotalMs { get; set; }
    }
}

/*
 * Mutable holder for three decimal totals, standby current, required current and watts, all
 * starting at zero.
 */
namespace CircuitTools.Reports
{
    public class CardSummaryData
    {
        public CardSummaryData()
        {
        }
        public decimal TotalStandbyCurrent { get; set; }
        public decimal TotalRequiredCurrent { get; set; }
        public decimal TotalWatts { get; set; }
    }
}

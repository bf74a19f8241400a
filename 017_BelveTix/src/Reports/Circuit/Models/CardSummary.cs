/*
 * Holds a card's totals for standby current, required current and watts.
 */
namespace BelveTix.Reports.Circuit.Models
{
    public class CardSummary
    {
        public double TotalCardStandbyCurrent { get; set; }

        public double TotalCardRequiredCurrent { get; set; }

        public double TotalCardWatts { get; set; }
    }
}

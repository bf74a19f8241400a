/*
 * Holds a cable's id, its friendly name, an optional ResistanceMft value and an optional AWG
 * gauge.
 */
namespace BelveTix.Reports.Circuit.Models
{
    public class CableInfo
    {
        public Guid CableId { get; set; }
        public string CableFriendlyName { get; set; } = string.Empty;
        public decimal? ResistanceMft { get; set; }
        public int? AWG { get; set; }
    }
}

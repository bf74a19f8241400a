/*
 * Names one cable by id and friendly name, with optional resistance and wire gauge.
 */
namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumCable
{
    public Guid CableId { get; set; }

    public string CableFriendlyName { get; set; } = string.Empty;

    public decimal? ResistanceMft { get; set; }

    public int? AWG { get; set; }
}

using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

// Rule: for each sub-section, count the number of active end-users per connection
// type (the "roles" — ConnData, etc.) and compare against that sub-section's Channel
// Caps declaration. An unknown role passes (assumed legal).
//
// The end-user count is the union of ports assigned across ALL sub-sections.

namespace BelveTix.DesignAssistant.Rules.Precheck;

public sealed class ChannelCapsRule : FqqTopologyRuleBase
{
    public ChannelCapsRule(IChannelTopologyRepository? repository = null) : base(repository) { }

    public override string RuleId => "CH-002";

    public override string RuleName => "Channel caps by connection type";

    public override string Description => "For each sub-section, the active end-user count per connection type (the roles declared in its Channel Caps property, e.g. ConnData:1) must not exceed the cap; a role not named in the cap passes.";

    protected override int Check(IReadOnlyDictionary<Guid, ChannelTopology> channels, List<ValidationResult> findings)
    {
        // The union of every sub-section's ports = the circuit's end users.
        var users = channels.Values.SelectMany(c => c.Nodes.Keys).ToHashSet();
        int checkedSections = 0;

        foreach (var ch in channels.Values.Where(c => c.CircuitId != Guid.Empty).OrderBy(c => c.Display))
        {
            // A section whose CircuitId appears among the ports and is also some section's circuit
            // is skipped and not counted as checked.
            if (users.Contains(ch.CircuitId) && channels.Values.Any(c => c.CircuitId == ch.CircuitId))
                continue;

            checkedSections++;
            // Counts come from every section, not only this one, so ports assigned elsewhere still
            // weigh against this section's caps.
            var counts = ChannelTopology.CountRolesAcrossSections(ch, channels);
            // Only roles named in the caps are compared; roles with users but no declared cap
            // never raise a finding.
            foreach (var (role, cap) in ChannelTopology.ParseCaps(ch.ChannelCaps))
            {
                // A role absent from the counts reads as zero, so a declared cap with no matching
                // users always passes.
                var actual = counts.GetValueOrDefault(role);
                if (actual <= cap) continue;

                findings.Add(ValidationResult.Fail(
                    $"{RuleId}::{ch.Display}::{role}",
                    ValidationSeverity.Medium,
                    $"{ch.Display} has {actual} end-user(s) of type {role.ToLowerInvariant()}, " +
                    $"exceeding its cap of {cap}.")
                    .WithDetail("subsection", ch.Display)
                    .WithDetail("role", role)
                    .WithDetail("actual", actual.ToString())
                    .WithDetail("limit", cap.ToString()));
            }
        }

        // Returns sections actually evaluated, excluding skipped ones and those with an empty
        // CircuitId.
        return checkedSections;
    }
}

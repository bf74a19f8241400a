/*
 * Reports each sub-section whose communication run goes farther than its voltage-drop cap.
 * Channels are visited in Display order, so findings come out in the same order every run. A
 * channel with no comms result is skipped, and the rest are counted and checked. Check returns
 * that count to the FqqTopologyRuleBase caller.
 */
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck;

public sealed class CommsVoltageDropRule : FqqTopologyRuleBase
{
    public CommsVoltageDropRule(IChannelTopologyRepository? repository = null) : base(repository) { }

    public override string RuleId => "CH-005";
    public override string RuleName => "Comms bus voltage drop";
    public override string Description => "A communication bus must either terminate, or reach a terminating fragment, within a connection class's cable voltage-drop reach, so the SAG analog detector cannot raise a false open-circuit during commissioning.";

    protected override int Check(IReadOnlyDictionary<Guid, ChannelTopology> channels, List<ValidationResult> findings)
    {
        int checkedChains = 0;

        foreach (var ch in channels.Values.OrderBy(c => c.Display))
        {
            // Gives a tuple of distance, node key, window and cap.
            var drop = ch.CommsVoltageDrop();
            // no comms device => no bus to police
            if (drop is null) continue;

            // The count goes up before the comparison, so passing chains also count as checked.
            checkedChains++;
            var (dist, cell, window, cap) = drop.Value;
            // The test is strictly greater, so a distance equal to the cap passes. For example,
            // 100.04 against a cap of 100 fails, yet both values print as 100 under the 0.#
            // format.
            if (dist > cap)
            {
                findings.Add(ValidationResult.Fail(
                    RuleId + "::" + ch.Display,
                    ValidationSeverity.Medium,
                    $"{ch.Display}: the run covers {dist:0.#} m before it exits the first selectable device cell at {ch.Nodes[cell].Label}, " +
                    $"which exceeds the drawing's {cap:0.#} m voltage-drop cap (window {window}) with no " +
                    $"terminator or dropped bus fragment inside it — the SAG analog detector may raise a false " +
                    $"open-circuit during network commissioning.")
                    .WithDetail("subsection", ch.Display)
                    .WithDetail("distance", dist.ToString("0.#"))
                    .WithDetail("cap", cap.ToString("0.#"))
                    .WithDetail("window", window.ToString())
                    .WithDetail("property", "Comms_Line_Resistance"));
            }
        }

        return checkedChains;
    }
}

/*
 * Flags channels whose chain of repeaters is longer than the channel's configured limit. Check
 * maps each node's entity key to a channel, then has the topology count repeaters in series for
 * each limited channel, adding a High-severity finding per repeater node when over the limit.
 */
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Models;
using RepeaterChannelTopology = BelveTix.DesignAssistant.Topology.ChannelTopology;

namespace BelveTix.DesignAssistant.Rules.Precheck;

/// <summary>
/// Checks that the number of ретранслятори in series on a channel does not exceed
/// its MAX_REPITERS_ON_SYSTEM limit.
/// </summary>
public sealed class RepeatersInSeriesRule : FqqTopologyRuleBase
{
    public RepeatersInSeriesRule(IChannelTopologyRepository? repository = null) : base(repository) { }

    public override string RuleId   => DesignAssistantRuleIds.РегСерия;
    public override string RuleName => "Ретранслятори в серия";
    public override string Description =>
        "Броят на ретранслиторите последователно в канала не трябва да превишава MAX_REPITERS_ON_SYSTEM.";

    protected override int Check(
        IReadOnlyDictionary<System.Guid, RepeaterChannelTopology> channels,
        List<ValidationResult> findings)
    {
        // EntityKey → channel
        var entityChMap = new Dictionary<string, RepeaterChannelTopology>();
        // TryAdd keeps the first channel seen, so an entity in several channels maps to whichever
        // one is enumerated first.
        foreach (var ch in channels.Values)
            foreach (var n in ch.Nodes)
                entityChMap.TryAdd(n.EntityKey, ch);

        int checked_ = 0;
        // Channels without a limit are neither checked nor counted.
        foreach (var ch in channels.Values
                     .Where(c => c.MaxRepeatersInSeries.HasValue)
                     .OrderBy(c => c.Display))
        {
            checked_++;
            foreach (var rep in ch.Nodes.Where(n => n.Kind == NodeKind.Repeater))
            {
                // The count ignores rep, so with limit 2, count 3 and three repeaters, three
                // findings report 3.
                var count = RepeaterChannelTopology.RepeatersInSeries(ch, entityChMap);
                if (count > ch.MaxRepeatersInSeries)
                {
                    findings.Add(ValidationResult.Fail(
                        $"{RuleId}:{ch.Display}:{rep.Label}",
                        ValidationSeverity.High,
                        $"{ch.Display}, ретранслатор {rep.Label}: {count} ретранслатора в серия, максимум {ch.MaxRepeatersInSeries}.")
                        .WithDetail("Канал", ch.Display)
                        .WithDetail("Ретранслатор", rep.Label)
                        .WithDetail("Брой", count.ToString())
                        .WithDetail("Автокорекция", "manual"));
                }
            }
        }
        // Returns how many channels were examined, not how many failed.
        return checked_;
    }
}

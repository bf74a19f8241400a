/*
 * Checks each FQQ channel against two optional limits: the device count of the longest run without
 * an isolator, and the branch length to the farthest device. Channels are visited in Display
 * order, so findings come out in a stable sequence. Each limit is tested only when it is set above
 * zero and the topology yields a measurement. A channel counts as checked if either test ran, and
 * that count goes back to the base class for its pass message.
 */
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Models;
using System.Collections.Generic;
using System.Linq;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// DCS 1.7.6 + 1.7.7 — Isolator placement and branch-length limits (FQQ topology).
    ///   1.7.6: count devices between isolators; flag if > MaxDevicesBetweenIsolators.
    ///   1.7.7: take the farthest device's branch length; flag if > MaxBranchLengthFeet.
    ///
    /// A check runs only when its limit is > 0.
    /// </summary>
    public sealed class IsolatorSpacingAndBranchLengthRule : FqqTopologyRuleBase
    {
        /// <summary>
        /// A null repository is passed through, so the base constructor's locator and default
        /// fallbacks apply.
        /// </summary>
        public IsolatorSpacingAndBranchLengthRule(IChannelTopologyRepository repository = null)
            : base(repository) { }

        public override string RuleId   => "DA-P7-013";
        public override string RuleName => "FQQ 隔离器间距与支路长度 (1.7.6 + 1.7.7)";
        public override string Description => "检查隔离器之间及支路长度是否符合 DCS 规范";

        protected override int Check(
            IReadOnlyDictionary<System.Guid, ChannelTopology> channels,
            System.Collections.Generic.List<ValidationResult> findings)
        {
            int checkedCount = 0;

            // Sorting by Display makes the finding order independent of dictionary order.
            foreach (var ch in channels.Values.OrderBy(c => c.Display))
            {
                // Set by either check. A channel whose limits are both unset, or whose topology
                // gives no measurements, is not counted.
                bool channelChecked = false;

                // 1.7.6 isolator spacing
                if (ch.MaxDevicesBetweenIsolators is int isoLimit && isoLimit > 0
                    && ch.LongestRunBetweenIsolators() is { } run)
                {
                    channelChecked = true;
                    var (nodeIdx, count) = run;
                    // The comparison is strict. With a limit of 32, a run of 32 devices passes and
                    // a run of 33 fails. nodeIdx points at the run's starting node, which is named
                    // in the message.
                    if (count > isoLimit)
                    {
                        // The ID is RuleId plus the channel name. The length check below uses an
                        // extra ":Len:" segment, so both findings can exist for the same channel
                        // without sharing an ID.
                        findings.Add(ValidationResult.Fail(
                            RuleId + ":" + ch.Display,
                            ValidationSeverity.High,
                            $"{ch.Display}: {count} 个设备之间无隔离器 (> {isoLimit})，起始节点 {ch.Nodes[nodeIdx].Label} 处",
                            details: null)
                            .WithDetail("回路",     ch.Display)
                            .WithDetail("实测间距",  count.ToString())
                            .WithDetail("限值",     isoLimit.ToString())
                            .WithDetail("条款",     "4.8.1.7.6"));
                    }
                }

                // 1.7.7 branch length
                if (ch.MaxBranchLengthFeet is double lenLimit && lenLimit > 0
                    && ch.FarthestDevice() is { } farthest)
                {
                    channelChecked = true;
                    var (nodeIdx, totalLen) = farthest;
                    // This is also strict. With a 1000.0 ft limit, a length of 1000.04 fails yet
                    // is shown rounded to "1000.0" in the message by the F1 format.
                    if (totalLen > lenLimit)
                    {
                        findings.Add(ValidationResult.Fail(
                            RuleId + ":Len:" + ch.Display,
                            ValidationSeverity.High,
                            $"{ch.Display}: {totalLen:F1} ft 支路长度（最远设备 {ch.Nodes[nodeIdx].Label}）超过限值 {lenLimit:F1} ft",
                            details: null)
                            .WithDetail("回路",     ch.Display)
                            .WithDetail("实测长度",  totalLen.ToString("F1"))
                            .WithDetail("限值 ft",   lenLimit.ToString("F1"))
                            .WithDetail("条款",     "4.8.1.7.7"));
                    }
                }

                // A channel counts once even when both checks ran.
                if (channelChecked) checkedCount++;
            }

            // The base class reports this number only when no finding was added.
            return checkedCount;
        }
    }
}

/*
 * This test checks IsolatorSpacingAndBranchLengthRule on one circuit channel supplied by a stub
 * repository. Four devices 100 ft apart form a single run, with a limit of two devices between
 * isolators and a 500 ft branch limit. The test compares a run with no isolator against one where
 * H3 is an isolator.
 */
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Rules.Precheck;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Models;
using jalnenex.workingdb;
using Xunit;

namespace Program.Tests.BelveTix;

public class IsolatorSpacingRuleTests
{
    /// <summary>
    /// The stub ignores the database and always returns the single channel, keyed by its circuit
    /// id.
    /// </summary>
    private sealed class Channels(ChannelTopology channel) : IChannelTopologyRepository
    {
        public IReadOnlyDictionary<Guid, ChannelTopology> GetChannels(WorkingDbModel db, CancellationToken cancellationToken = default) =>
            new Dictionary<Guid, ChannelTopology> { [channel.CircuitId] = channel };
    }

    // Four devices 100 ft apart on one run; the handles named in isolators are isolators.
    private static Task<ValidationRuleResult> Check(params string[] isolators)
    {
        var drawing = Guid.NewGuid();
        var devices = Enumerable.Range(1, 4)
            .Select(i => new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = "H" + i, Sequence = i })
            .ToList();
        // Each device becomes a node with a length of 100.0 and an isolator flag set when its
        // handle is listed. Its key joins the drawing, handle and device id.
        var nodes = ChannelTopologyRepository.BuildNodes(devices,
            cd => (100.0, 1, "P" + cd.Sequence, isolators.Contains(cd.EntityHandle), $"{cd.DrawingId}:{cd.EntityHandle}:{cd.CircuitDeviceId}"));
        // The whole run is 400 ft, under the 500 ft limit, so only the isolator spacing can fail.
        var channel = new ChannelTopology
        {
            CircuitId = Guid.NewGuid(), CircuitName = "SLC1", PanelName = "FACP",
            Nodes = nodes, MaxDevicesBetweenIsolators = 2, MaxBranchLengthFeet = 500
        };
        // The rule reads its channels from the repository, so the context's null arguments are not
        // used.
        return new IsolatorSpacingAndBranchLengthRule(new Channels(channel)).ValidateAsync(new ValidationContext(null!, null!, null!));
    }

    [Fact]
    public async Task A_long_run_without_isolator_fails_and_an_isolated_one_passes()
    {
        // With no isolator, four devices exceed the limit of two. With H3 as an isolator, H1 and
        // H2 sit on one side and H4 on the other, which stays within it.
        var failed = await Check();
        var passed = await Check("H3");

        Assert.False(failed.IsSuccess);
        // The one failure is identified by the rule code followed by the panel and circuit names.
        Assert.Equal("DA-P7-013:FACP/SLC1", Assert.Single(failed.Results).Id);
        Assert.True(passed.IsSuccess);
    }
}

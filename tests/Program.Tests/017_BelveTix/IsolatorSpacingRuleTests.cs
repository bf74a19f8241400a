/*
 * Tests the isolator-spacing and branch-length precheck, and the repository that builds channel
 * topologies from the working database. Check builds a four-device channel and hands it to a stub
 * repository, so the rule runs without a database; its validation context is made of nulls. The
 * last test builds a cut-down in-memory SQLite working database and checks which limit type a
 * circuit's channel takes its isolator spacing from.
 */
using BelveTix.Data.Repositories;
using BelveTix.DesignAssistant.Rules.Precheck;
using BelveTix.DesignAssistant.Topology;
using BelveTix.DesignAssistant.Validation.Models;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Program.Tests.CircuitToolsTests;
using Xunit;

namespace Program.Tests.BelveTix;

public class IsolatorSpacingRuleTests
{
    /// <summary>
    /// The stub ignores the database and returns only this channel, keyed by its CircuitId.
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
        // The selector gives each node its values in tuple order. Only the fourth one, true when
        // the handle is listed in isolators, differs between calls. The last one joins the
        // drawing, handle and device id into a key.
        var nodes = ChannelTopologyRepository.BuildNodes(devices,
            cd => (100.0, 1, "P" + cd.Sequence, isolators.Contains(cd.EntityHandle), $"{cd.DrawingId}:{cd.EntityHandle}:{cd.CircuitDeviceId}"));
        // The limit is 2 devices between isolators. With no isolator, all four devices sit in one
        // run and the test expects a failure. With H3 as an isolator, the test expects a pass.
        var channel = new ChannelTopology
        {
            CircuitId = Guid.NewGuid(), CircuitName = "SLC1", PanelName = "FACP",
            Nodes = nodes, MaxDevicesBetweenIsolators = 2, MaxBranchLengthFeet = 500
        };
        return new IsolatorSpacingAndBranchLengthRule(new Channels(channel)).ValidateAsync(new ValidationContext(null!, null!, null!));
    }

    [Fact]
    public async Task A_long_run_without_isolator_fails_and_an_isolated_one_passes()
    {
        var failed = await Check();
        var passed = await Check("H3");

        Assert.False(failed.IsSuccess);
        // The single failure's Id joins a rule code with the panel name and the circuit name.
        Assert.Equal("DA-P7-013:FACP/SLC1", Assert.Single(failed.Results).Id);
        Assert.True(passed.IsSuccess);
    }

    /// <summary>
    /// A circuit's channel takes its limits from the limit types its circuit limits name: here a
    /// plain type and one with isolator spacing.
    /// </summary>
    [Fact]
    public void A_circuit_takes_the_isolator_spacing_of_its_own_limit_type()
    {
        Guid circuit = Guid.NewGuid(), plain = Guid.NewGuid(), spaced = Guid.NewGuid();
        using var connection = WorkingModelParts.Open(o => new TopologyModel(o), out var db);
        // Both limit types are linked to the same circuit, but only one sets
        // MaxDevicesBetweenIsolators. The channel must take 32 from that one and not the unset
        // value from the plain type.
        db.LimitTypes.AddRange(new LimitType { TypeId = plain, TypeName = "Smoke" }, new LimitType { TypeId = spaced, TypeName = "Loop", MaxDevicesBetweenIsolators = 32 });
        db.Circuits.Add(new Circuit { CircuitId = circuit, CircuitName = "SLC1" });
        db.CircuitLimits.AddRange(new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = circuit, TypeId = plain },
            new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = circuit, TypeId = spaced });
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = Guid.NewGuid(), EntityHandle = "2A", Sequence = 1, InPowerLoop = true });
        db.SaveChanges();

        var channels = new ChannelTopologyRepository().GetChannels(db);

        // The channels are keyed by circuit id.
        Assert.Equal(32, channels[circuit].MaxDevicesBetweenIsolators);
    }

    /// <summary>The working database with the tables the channel topology reads.</summary>
    private sealed class TopologyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// KeepStandalone keeps only these tables, drops the navigations between them, and sets the
        /// keys that EF's naming rule can't find.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(LimitType), typeof(CircuitTemplate), typeof(Circuit), typeof(CircuitDevice),
                typeof(CircuitLimit), typeof(DeviceTable), typeof(Cable), typeof(DeviceType), typeof(Option));
    }
}

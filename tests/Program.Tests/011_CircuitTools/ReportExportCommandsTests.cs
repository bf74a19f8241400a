/*
 * Builds the conduit fill schedule's payload straight from a project cache filled by hand, with no
 * database behind it. One segment lies in a conduit and carries one circuit's cable twice. The
 * other segment has no conduit. The test checks the single row's cable count, conductor count and
 * fill percentage. A second call, restricted to the open segment's handle, must produce no rows.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class ReportExportCommandsTests
{
    /// <summary>
    /// atreport/atexport_conduit_fill_schedule behind the check: one row per conduit segment of the
    /// drawing, a column per cable that runs through it, and the conduit's fill.
    /// </summary>
    [Fact]
    public void Conduit_fill_schedule_lists_the_cables_of_each_conduit_segment()
    {
        // The cache is used without InitializeAsync; every entry the payload reads is added
        // directly below.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration()));
        var drawing = Guid.NewGuid();
        var conduit = new ConduitTable { ConduitId = Guid.NewGuid(), Name = "EMT 3/4", Size = "3/4", DynTotalArea = 0.5 };
        var cable = new Cable { CableId = Guid.NewGuid(), Model = "FPLR-2", NominalOD = 0.2m, Conductors = 2 };
        var circuit = new Circuit { CircuitId = Guid.NewGuid(), CableId = cable.CableId };
        cache.Conduits.Add(conduit.ConduitId, conduit);
        cache.Cables.Add(cable.CableId, cable);
        cache.Circuits.Add(circuit.CircuitId, circuit);
        var inConduit = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = "A1", ConduitId = conduit.ConduitId };
        cache.Segments.Add(inConduit.SegmentId, inConduit);
        // This segment has no ConduitId, so it can never produce a row.
        var open = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = "A2" };
        cache.Segments.Add(open.SegmentId, open);
        // Two previous-segment records put the circuit's cable through the conduit twice. That
        // gives a quantity of "2" and 2 × 2 conductors = "4".
        foreach (var _ in Enumerable.Range(0, 2))
        {
            var previous = new PreviousSegmentsTable { Id = Guid.NewGuid(), SegmentId = inConduit.SegmentId, CircuitId = circuit.CircuitId };
            cache.PreviousSegments.Add(previous.Id, previous);
        }

        // A null handle list means no restriction, so every segment of the drawing is considered.
        var payload = CableFillQueries.BuildPayload(cache, null, drawing);

        Assert.Equal("FPLR-2", Assert.Single(payload.Cables).Model);
        var row = Assert.Single(payload.Rows);
        Assert.Equal("EMT 3/4", row.ConduitLabel);
        Assert.Equal(new[] { "2" }, row.CableQuantities);
        Assert.Equal("4", row.ConductorQuantity);
        // The 25.13% is worked out from the conduit's DynTotalArea of 0.5 and the cable's
        // NominalOD of 0.2.
        Assert.Equal("25.13%", row.FillPercentage);
        // Only A2 is selected, and it has no conduit, so no rows remain.
        Assert.Empty(CableFillQueries.BuildPayload(cache, new List<string> { "A2" }, drawing).Rows);
    }
}

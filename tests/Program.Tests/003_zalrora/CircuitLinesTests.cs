/*
 * Checks helpers used when routing circuit lines: the padded routing window around leg endpoints,
 * the cache of device boxes used to pick changed devices near that window, and the parsing of
 * preferred directions.
 */
using zalrora.Helpers.CircuitLines;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class CircuitLinesTests
{
    [Fact]
    public void The_routing_window_pads_the_endpoints_and_covers_wires_inside_it()
    {
        var window = RoutingWindow.For(new[] { (0.0, 0.0), (40.0, 10.0) }, clearance: 1, floor: 0);
        Assert.NotNull(window);
        // 40×10 legs with clearance 1: margin is half the larger side, 20.
        Assert.Equal(-20, window!.Value.MinX);
        Assert.Equal(30, window.Value.MaxY);
        // The window runs from -20 to 60 in x. A wire at x 5 to 30 fits, one reaching 70 does not,
        // and no endpoints gives no window.
        Assert.True(RoutingWindow.Covers(window.Value, new[] { (5.0, 5.0), (30.0, 5.0) }, 1));
        Assert.False(RoutingWindow.Covers(window.Value, new[] { (5.0, 5.0), (70.0, 5.0) }, 1));
        Assert.Null(RoutingWindow.For(Array.Empty<(double, double)>(), 1, 0));
    }

    [Fact]
    public void Changed_devices_are_found_by_cached_box_or_by_position()
    {
        var cache = new DeviceBoxCache();
        var pose = new DeviceBoxPose(0, 0, 0, 1, 1, 1, 7);
        cache.Put("A", pose, new BoxD(0, 0, 4, 4));
        cache.Put("B", pose, new BoxD(100, 100, 104, 104));
        var window = new BoxD(2, 2, 10, 10);

        var found = cache.Candidates(new (string, double?, double?)[] { ("A", null, null), ("B", 200, 200), ("C", 9, 9), ("D", null, null) }, window, 0);

        // A's cached box meets the window. B's box and position are both outside. C has no box but
        // sits inside at 9,9. D has neither, so it stays a candidate.
        Assert.Equal(new[] { "A", "C", "D" }, found);
        Assert.True(cache.TryGet("A", pose, out var box));
        Assert.Equal(4, box!.Value.Width);
    }

    [Fact]
    public void Preferred_directions_parse_from_degrees()
    {
        // "abc" is skipped, and semicolons and commas both separate the values.
        var radians = DirectionSet.ParseDegrees("0; 90, abc").ToList();
        Assert.Equal(2, radians.Count);
        Assert.Equal(Math.PI / 2, radians[1], 6);
        Assert.True(DirectionSet.Orthogonal.IsOrthogonal);
    }
}

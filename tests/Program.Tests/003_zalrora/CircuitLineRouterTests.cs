/*
 * Checks the circuit line router on two scenes: a leg that must bend around one keep-out box, and
 * a leg whose start is walled in.
 */
using zalrora.Helpers.CircuitLines;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class CircuitLineRouterTests
{
    [Fact]
    public void An_orthogonal_leg_goes_around_a_keep_out_box_in_straight_runs()
    {
        var scene = new RoutingScene();
        // The box spans x 4 to 6 and y -3 to 3, so a straight run along y = 0 would cross it.
        scene.KeepOut.Add(Polygon.Rect(4, -3, 6, 3));
        var router = new CircuitLineRouter(scene, new RouterOptions());

        var result = router.Route(new LegRequest { Start = new P(0, 0), End = new P(10, 0) });

        Assert.True(result.Ok, result.Failure);
        Assert.Equal(new P(0, 0), result.Points[0]);
        Assert.Equal(new P(10, 0), result.Points[^1]);
        for (int i = 1; i < result.Points.Count; i++)
        {
            P a = result.Points[i - 1], b = result.Points[i];
            // Every run is horizontal or vertical, and none passes through the box.
            Assert.True(Math.Abs(a.X - b.X) < 1e-6 || Math.Abs(a.Y - b.Y) < 1e-6);
            // Only each run's midpoint is tested against the box, with a 1e-6 tolerance.
            Assert.False(scene.KeepOut[0].ContainsStrict((a + b) * 0.5, 1e-6));
        }
        // More than two points shows the route bent rather than running straight.
        Assert.True(result.Points.Count > 2);
    }

    [Fact]
    public void A_leg_closed_in_by_keep_out_fails_with_no_corridor()
    {
        var scene = new RoutingScene();
        // A ring of four boxes around the start leaves no way out.
        scene.KeepOut.Add(Polygon.Rect(-5, 3, 5, 5));
        scene.KeepOut.Add(Polygon.Rect(-5, -5, 5, -3));
        scene.KeepOut.Add(Polygon.Rect(-5, -5, -3, 5));
        scene.KeepOut.Add(Polygon.Rect(3, -5, 5, 5));
        // MaxExpansions bounds the search, so the walled-in case stops after at most 2000
        // expansions.
        var router = new CircuitLineRouter(scene, new RouterOptions { MaxExpansions = 2000 });

        var result = router.Route(new LegRequest { Start = new P(0, 0), End = new P(20, 0) });

        Assert.False(result.Ok);
        Assert.Equal("no corridor", result.Failure);
    }
}

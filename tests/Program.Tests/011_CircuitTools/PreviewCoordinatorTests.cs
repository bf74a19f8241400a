using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zalrora.UI;

namespace Program.Tests.CircuitToolsTests;

public class PreviewCoordinatorTests
{
    private static CallbackHooks Hooks(string activePath) => new(
        () => Task.FromResult((activePath, System.IO.Path.GetFileName(activePath))),
        path => new System.IO.MemoryStream(),
        ex => ex is InvalidOperationException,
        () => null,
        label => Task.CompletedTask,
        () => DateTime.UtcNow,
        (warning, template, values) => { },
        (ex, message) => { });

    /// <summary>
    /// A preview applies only in its own drawing: elsewhere the session is kept for a retry; in
    /// its drawing the dry run must give the fingerprint again, and the apply then consumes it.
    /// </summary>
    [Fact]
    public async Task A_preview_waits_for_its_drawing_and_applies_once()
    {
        var scripts = new List<string>();
        var store = new KeyedCache();
        store.Add("p1", new PreviewSession((script, _) =>
        {
            scripts.Add(script);
            return Task.FromResult(script.StartsWith(ResourceStrings.DryRunLine) ? "OK\nrows=3" : "APPLIED\n3 rows");
        }, "/tmp/plan.dwg", "move", "rows=3", "move devices", "plan"));

        var elsewhere = await PreviewCoordinator.RenderPreviewAsync(store, "p1", Hooks("/tmp/other.dwg"), CancellationToken.None);
        Assert.Equal(PreviewOutcomeKind.WrongDrawing, elsewhere.Kind);
        Assert.Empty(scripts);

        var applied = await PreviewCoordinator.RenderPreviewAsync(store, "p1", Hooks("/tmp/plan.dwg"), CancellationToken.None);
        Assert.Equal(PreviewOutcomeKind.Applied, applied.Kind);
        Assert.Equal("3 rows", applied.Text);
        Assert.Equal(new[] { ResourceStrings.DryRunLine + "\nmove", "move" }, scripts);

        var again = await PreviewCoordinator.RenderPreviewAsync(store, "p1", Hooks("/tmp/plan.dwg"), CancellationToken.None);
        Assert.Equal(PreviewOutcomeKind.Gone, again.Kind);
    }

    [Fact]
    public async Task A_drawing_changed_since_the_preview_is_not_written()
    {
        var applies = 0;
        var store = new KeyedCache();
        store.Add("p2", new PreviewSession((script, _) =>
        {
            if (!script.StartsWith(ResourceStrings.DryRunLine)) applies++;
            return Task.FromResult("OK\nrows=4");
        }, "/tmp/plan.dwg", "move", "rows=3", "move devices", "plan"));

        var outcome = await PreviewCoordinator.RenderPreviewAsync(store, "p2", Hooks("/tmp/plan.dwg"), CancellationToken.None);

        Assert.Equal(PreviewOutcomeKind.DrawingChanged, outcome.Kind);
        Assert.Equal(0, applies);
    }
}

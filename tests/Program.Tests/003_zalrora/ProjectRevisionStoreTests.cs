/*
 * Checks which revision rows are kept when a revision history is saved.
 */
using zalrora.Helpers;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class ProjectRevisionStoreTests
{
    [Fact]
    public void Saving_a_revision_history_keeps_rows_with_any_value_and_drops_blank_ones()
    {
        var rows = new List<ProjectRevisionRow>
        {
            new() { RevisionNumber = "REV 1" },
            new() { RevisionNumber = "  ", Description = "", IssuedBy = null },
            new() { RevisionDate = new DateTime(2026, 1, 5) },
            new(),
        };

        var kept = ProjectRevisionStore.Kept(rows).ToList();

        // A whitespace-only number counts as blank, a date alone keeps a row, and a null list
        // gives nothing.
        Assert.Equal(new[] { rows[0], rows[2] }, kept);
        Assert.Empty(ProjectRevisionStore.Kept(null!));
    }
}

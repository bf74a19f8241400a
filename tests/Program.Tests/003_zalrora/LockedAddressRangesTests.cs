/*
 * Checks parsing, planning and describing of locked address ranges.
 */
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class LockedAddressRangesTests
{
    [Fact]
    public void A_range_splits_into_free_and_already_locked_addresses_and_is_described_compactly()
    {
        Assert.Null(LockedAddressRanges.Parse(" 3 ", "8", out int from, out int to));
        // The range 3 to 8 with 4, 5 and 20 already locked adds 3, 6, 7 and 8 and reports 4 and 5.
        // The 20 lies outside the range.
        var (toAdd, existing) = LockedAddressRanges.Plan(from, to, new[] { 4, 5, 20 });
        Assert.Equal(new[] { 3, 6, 7, 8 }, toAdd);
        Assert.Equal(new[] { 4, 5 }, existing);
        // Consecutive addresses collapse into a dash range.
        Assert.Equal("3,6-8", LockedAddressRanges.Describe(toAdd));
    }

    [Fact]
    public void Bad_ranges_are_refused()
    {
        Assert.NotNull(LockedAddressRanges.Parse("0", "", out _, out _));
        Assert.NotNull(LockedAddressRanges.Parse("5", "4", out _, out _));
        Assert.NotNull(LockedAddressRanges.Parse("1", "1001", out _, out _));
        // An empty upper bound means the single address 1.
        Assert.Null(LockedAddressRanges.Parse("1", "", out int f, out int t));
        Assert.Equal((1, 1), (f, t));
        var type = Guid.NewGuid();
        Assert.Equal((2, type), LockedAddressRanges.FirstDuplicate(new (int, Guid?)[] { (1, type), (2, type), (2, null), (2, type) }));
    }
}

/*
 * Checks how flat circuit-device rows are built into a tree under the origin device, flattened
 * back, and given branch numbers. Build links each row to its BranchCircuitDeviceId parent, and
 * BranchNumbering then works over the built roots, so the tree must exist before numbering or
 * pinning.
 */
using jalnenex.workingdb;
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class CircuitDeviceTreeTests
{
    private static CircuitDevice Row(Guid id, Guid? parent = null, bool origin = false, bool isSwitch = false) =>
        new CircuitDevice { CircuitDeviceId = id, BranchCircuitDeviceId = parent, IsOrigin = origin, IsSwitch = isSwitch };

    [Fact]
    public void Rows_become_a_tree_under_the_origin_and_orphans_and_self_parents_hang_from_it()
    {
        Guid o = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), orphan = Guid.NewGuid(), self = Guid.NewGuid();
        // The orphan points at an id that is not among the rows and self names itself as parent,
        // yet both end up as children of the origin.
        var roots = CircuitDeviceTreeBuilder.Build(new[] { Row(o, origin: true), Row(a, o), Row(b, a), Row(orphan, Guid.NewGuid()), Row(self, self) });

        var root = Assert.Single(roots);
        Assert.Equal(o, root.CircuitDeviceId);
        Assert.Equal(new[] { a, orphan, self }.OrderBy(g => g), root.Children.Select(c => c.CircuitDeviceId).OrderBy(g => g));
        Assert.Equal(b, Assert.Single(root.Children.Single(c => c.CircuitDeviceId == a).Children).CircuitDeviceId);
        // Flatten returns all five rows, including the grandchild b.
        Assert.Equal(5, CircuitDeviceTreeBuilder.Flatten(roots).Count());
    }

    [Fact]
    public void A_branch_of_switches_cannot_be_locked_but_a_device_branch_can()
    {
        Guid o = Guid.NewGuid(), p = Guid.NewGuid(), q = Guid.NewGuid(), s = Guid.NewGuid(), d = Guid.NewGuid();
        var roots = CircuitDeviceTreeBuilder.Build(new[] { Row(o, origin: true), Row(p, o), Row(q, o), Row(s, p, isSwitch: true), Row(d, q) });
        // Numbering runs on the built tree before any pin is tried.
        BranchNumbering.ApplyToDevices(roots);
        var all = CircuitDeviceTreeBuilder.Flatten(roots).ToList();
        var sw = all.Single(c => c.CircuitDeviceId == s);
        var dev = all.Single(c => c.CircuitDeviceId == d);

        // Pinning the switch fails and gives a refusal message, while pinning the plain device
        // sets its lock flag and number.
        Assert.False(BranchNumbering.TryPinBranch(sw, 7, out var refusal));
        Assert.NotNull(refusal);
        Assert.True(BranchNumbering.TryPinBranch(dev, 7, out _));
        Assert.True(dev.IsBranchNoLocked);
        Assert.Equal(7, dev.LockedBranchNo);
    }

    [Fact]
    public void Branches_under_different_parents_keep_the_same_stored_number()
    {
        Guid o = Guid.NewGuid(), p = Guid.NewGuid(), q = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid();
        var roots = CircuitDeviceTreeBuilder.Build(new[]
        {
            Row(o, origin: true), Row(p, o), Row(q, o),
            new CircuitDevice { CircuitDeviceId = a, BranchCircuitDeviceId = p, BranchNo = 1 },
            new CircuitDevice { CircuitDeviceId = b, BranchCircuitDeviceId = q, BranchNo = 1 },
        });

        var assigned = BranchNumbering.Assign(roots);

        // a under p and b under q both keep their stored 1, so the same number is allowed under
        // different parents.
        Assert.Equal(1, assigned[a]);
        Assert.Equal(1, assigned[b]);
    }
}

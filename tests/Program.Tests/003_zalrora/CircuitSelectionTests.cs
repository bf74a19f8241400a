/*
 * Checks that a parent circuit selection pushes its checked state down to every child.
 */
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class CircuitSelectionTests
{
    [Fact]
    public void Checking_a_parent_again_after_unchecking_one_child_checks_every_child()
    {
        var first = new CircuitSelectionClass();
        var second = new CircuitSelectionClass();
        var parent = new CircuitSelectionClass();
        parent.ChildCircuits.Add(first);
        parent.ChildCircuits.Add(second);

        parent.IsChecked = true;
        second.IsChecked = false;
        // Setting the parent to true again must reach the child that was unchecked in between.
        parent.IsChecked = true;

        Assert.True(second.IsChecked);
        Assert.True(parent.IsChecked);
    }
}

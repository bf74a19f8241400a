using System.Reflection;
using AlriMex.EntityCache.CircuitCalculations;
using jalnenex.workingdb;
using Xunit;

namespace Program.Tests.EntityCache;

/// <summary>
/// The rows whose load a circuit device carries (summed into its watts and current at the device,
/// and so into the voltage drops): origin, trunk rows 1 to 3, a branch off row 1 and one off row 2.
/// </summary>
public class DownstreamLoadTests
{
    [Fact]
    public void A_trunk_device_carries_the_trunk_rows_after_it_and_the_branch_off_it_only()
    {
        var circuitId = Guid.NewGuid();
        CircuitDevice Row(int masterSequence, Guid? branchOff = null) => new()
        {
            CircuitDeviceId = Guid.NewGuid(), CircuitId = circuitId, Sequence = masterSequence, MasterSequence = masterSequence,
            BranchCircuitDeviceId = branchOff, IsOrigin = masterSequence == 0
        };
        var origin = Row(0);
        var first = Row(1);
        var branchOffFirst = Row(2, first.CircuitDeviceId);
        var second = Row(3);
        var branchOffSecond = Row(4, second.CircuitDeviceId);
        var third = Row(5);
        var collect = typeof(CircuitDeviceDataProvider).GetMethod("CollectDownstreamDevices", BindingFlags.NonPublic | BindingFlags.Static)!;

        var carried = (List<CircuitDevice>)collect.Invoke(null, new object[] { second, new List<CircuitDevice> { origin, first, branchOffFirst, second, branchOffSecond, third } })!;

        Assert.Equal(new[] { branchOffSecond, third }.Select(d => d.CircuitDeviceId).Order(), carried.Select(d => d.CircuitDeviceId).Order());
    }
}

using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.CircuitCalculations;

namespace BelveTix.Data.Repositories
{
    public static class ReportDeviceVisibility
    {
        /// <summary>Returns true if a device entry should be excluded from report output.</summary>
        public static bool IsExcluded(CircuitDeviceData device)
        {
            return device.ExcludeFromReport || device.IsMissing || device.IsErased;
        }

        /// <summary>Returns true if a circuit device row is listed in the circuit: hidden rows are not.</summary>
        public static bool ShowInCircuitAlways(bool? isHidden)
        {
            return isHidden != true;
        }

        /// <summary>
        /// Processes the ordered devices and returns only those that are not excluded.
        /// For excluded devices, sums their length, resistance, and voltage drop into a branch accumulator.
        /// For the next actual device found in the same branch, attaches the accumulated values to a copy of it.
        /// The accumulator of that branch is then cleared.
        /// </summary>
        public static List<CircuitDeviceData> FoldExcluded(IEnumerable<CircuitDeviceData> orderedDevices)
        {
            var resultList = new List<CircuitDeviceData>();
            var foldAccumulators = new Dictionary<int, (decimal Length, decimal Resistance, decimal VDrop)>();

            // Order matters: totals fold forward onto the next shown device, so trailing excluded
            // devices on a branch are dropped with nothing to carry them.
            foreach (var dev in orderedDevices)
            {
                // A null branch number is treated as branch 0, so devices with no branch share one
                // accumulator.
                int branchNo = dev.BranchNo ?? 0;

                if (IsExcluded(dev))
                {
                    // When the branch has no entry yet, acc is the default tuple of zeros, so the
                    // first excluded device starts the sum.
                    foldAccumulators.TryGetValue(branchNo, out var acc);
                    foldAccumulators[branchNo] = (
                        acc.Length + dev.LengthFromPrevious,
                        acc.Resistance + dev.ResistanceFromPrevious,
                        acc.VDrop + dev.VoltageDropFromPrevious
                    );
                }
                else
                {
                    // Only the first shown device after an excluded run on this branch carries the
                    // folded totals; the entry is removed, so later devices keep their own values.
                    if (foldAccumulators.TryGetValue(branchNo, out var acc))
                    {
                        // The copy keeps the input device unchanged while the report row gets the
                        // folded totals.
                        var adjusted = dev.ShallowClone();
                        adjusted.LengthFromPrevious += acc.Length;
                        adjusted.ResistanceFromPrevious += acc.Resistance;
                        adjusted.VoltageDropFromPrevious += acc.VDrop;
                        resultList.Add(adjusted);
                        foldAccumulators.Remove(branchNo);
                    }
                    else
                    {
                        resultList.Add(dev);
                    }
                }
            }
            return resultList;
        }
    }
}

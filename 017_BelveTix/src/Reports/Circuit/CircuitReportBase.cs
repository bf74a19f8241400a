/*
 * Shared helpers for circuit reports. They estimate remaining time by extrapolating linearly from
 * the average time per finished item, forward progress updates to an optional reporter, and join
 * name parts into one circuit label.
 */
using BelveTix.Reports.Models;
namespace BelveTix.Reports.Circuit;
public abstract class CircuitReportBase
{
    protected CircuitReportBase()
    {
    }

    protected TimeSpan? CalculateETA(TimeSpan elapsed, int completed, int total)
    {
        // With nothing completed there is no rate to extrapolate from, so no estimate is given;
        // this also avoids dividing by zero.
        if (completed == 0)
        {
            return null;
        }

        // Worked example: 30 s elapsed with 3 of 10 done gives 10 s per item times 7 remaining, so
        // 70 s.
        double secondsPerItem = elapsed.TotalSeconds / completed;
        int remainingItems = total - completed;
        return TimeSpan.FromSeconds(secondsPerItem * remainingItems);
    }

    protected void ReportProgress(IProgress<ReportProgress> progress, double percentComplete, string operation, int? currentItem = null, int? totalItems = null, TimeSpan? estimatedTimeRemaining = null)
    {
        if (progress != null)
        {
            // Null item counts are sent as 0, while a null time estimate stays null.
            progress.Report(new ReportProgress
            {
                PercentComplete = percentComplete,
                CurrentOperation = operation,
                CurrentItem = currentItem.GetValueOrDefault(),
                TotalItems = totalItems.GetValueOrDefault(),
                EstimatedTimeRemaining = estimatedTimeRemaining
            });
        }
    }

    protected string BuildCircuitName(string panelName, string nodeName, string circuitName, string delimiter)
    {
        // Null or empty parts are skipped so the delimiter never doubles. For example, "P1", "",
        // "C3" with "-" gives "P1-C3", and all-empty input gives an empty string.
        List<string> list = new List<string>();
        if (!string.IsNullOrEmpty(panelName))
        {
            list.Add(panelName);
        }

        if (!string.IsNullOrEmpty(nodeName))
        {
            list.Add(nodeName);
        }

        if (!string.IsNullOrEmpty(circuitName))
        {
            list.Add(circuitName);
        }

        string result = string.Join(delimiter, list);
        return result;
    }
}

/*
 * Reports rendering progress: current step text, percentage, item counter, an optional time
 * estimate and an indeterminate flag.
 */
using System;

namespace BelveTix.Reports.Models;

public class ReportProgress
{
    public string CurrentOperation { get; set; } = string.Empty;
    public double PercentComplete { get; set; }
    public int CurrentItem { get; set; }
    public int TotalItems { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }
    public bool IsIndeterminate { get; set; }
}

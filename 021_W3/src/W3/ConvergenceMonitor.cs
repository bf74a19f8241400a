/*
 * Decides when the organic layout stops and reports how far it has come. xNju signals a stop when
 * the graph has fewer than two nodes, when elapsed time exceeds the maximum duration, when the
 * iteration limit is reached, or when both state measures EgUu and Mgv4 are below their
 * thresholds. XNjl returns 1.0 once stopped. Otherwise it takes the largest of a quality estimate,
 * the iteration fraction and, in some contexts, the time fraction, and blends that into
 * smoothedProgress. smoothedProgress persists between calls and is reset when the iteration count
 * is below 1.
 */
using System;
using System.Runtime.CompilerServices;
using OBNOTO;

namespace W3;

internal sealed class ConvergenceMonitor : IConvergenceMonitor
{
    private double firstThreshold;

    private double secondThreshold;

    private double smoothedProgress;

    /// <summary>
    /// int.MaxValue stands for no iteration limit, and SetMaximumIterations(0) selects it.
    /// </summary>
    private int maximumIterations = int.MaxValue;

    private TimeSpan maximumDuration = TimeSpan.FromSeconds(30.0);

    public ConvergenceMonitor()
        : this(0.03, 0.02)
    {
        maximumDuration = TimeSpan.FromSeconds(30.0);
    }

    public ConvergenceMonitor(double firstThreshold, double secondThreshold)
    {
        SetFirstThreshold(firstThreshold);
        SetSecondThreshold(secondThreshold);
    }

    [SpecialName]
    public double GetFirstThreshold()
    {
        return firstThreshold;
    }

    [SpecialName]
    public void SetFirstThreshold(double value)
    {
        firstThreshold = value;
    }

    [SpecialName]
    public double GetSecondThreshold()
    {
        return secondThreshold;
    }

    [SpecialName]
    public void SetSecondThreshold(double value)
    {
        secondThreshold = value;
    }

    [SpecialName]
    public int GetMaximumIterations()
    {
        return maximumIterations;
    }

    [SpecialName]
    public void SetMaximumIterations(int value)
    {
        if (value == 0)
        {
            maximumIterations = int.MaxValue;
        }
        else
        {
            maximumIterations = value;
        }
    }

    [SpecialName]
    public TimeSpan GetMaximumDuration()
    {
        return maximumDuration;
    }

    [SpecialName]
    public void SetMaximumDuration(TimeSpan value)
    {
        // A zero duration means no time limit.
        if (value == TimeSpan.Zero)
        {
            maximumDuration = TimeSpan.MaxValue;
        }
        else
        {
            maximumDuration = value;
        }
    }

    public double XNjl(OrganicLayoutContext context)
    {
        if (xNju(context))
        {
            return 1.0;
        }
        if (context.RNDz() < 1)
        {
            smoothedProgress = 0.0;
        }
        double firstRange = 1.0 - GetFirstThreshold();
        OrganicLayoutState state = context.aNDC();
        // Each ratio reaches 1 when its measure equals its threshold. With thresholds 0.03 and
        // 0.02 and measures 0.03 and 0.02, the ratios are 0.97 / 0.97, 0.95 / 0.95 and 0.98 /
        // 0.98, so weighted is 0.4 + 0.5 + 0.1 = 1.
        double firstRatio = (1.0 - state.EgUu()) / firstRange;
        double combinedRange = 1.0 - (GetFirstThreshold() + GetSecondThreshold());
        double combinedRatio = (1.0 - (state.EgUu() + state.Mgv4())) / combinedRange;
        double secondRange = 1.0 - GetSecondThreshold();
        double secondRatio = (1.0 - state.Mgv4()) / secondRange;
        double weighted = firstRatio * 0.4 + combinedRatio * 0.5 + secondRatio * 0.1;
        double qualityProgress = weighted * weighted;
        double iterationProgress = 0.0;
        // Only a finite limit contributes, so the default int.MaxValue leaves iteration progress
        // at 0.
        if (maximumIterations > 0 && maximumIterations < int.MaxValue)
        {
            double iterations = context.RNDz();
            iterationProgress = iterations / (double)maximumIterations;
        }
        double progress = Math.Max(qualityProgress, iterationProgress);
        // Elapsed time counts only when context.XNiS().igvm() is false.
        if (!context.XNiS().igvm())
        {
            double timeProgress = 0.0;
            if (maximumDuration > TimeSpan.Zero && maximumDuration < TimeSpan.MaxValue)
            {
                long ticks = context.XNj2().Ticks;
                timeProgress = (double)ticks / (double)maximumDuration.Ticks;
            }
            progress = Math.Max(progress, timeProgress);
        }
        // Exponential smoothing: a previous value of 0.5 and a raw value of 1.0 give 0.7, so
        // reported progress rises gradually.
        smoothedProgress = smoothedProgress * 0.6 + progress * 0.4;
        progress = smoothedProgress;
        if (progress < 0.0)
        {
            progress = 0.0;
        }
        if (progress > 1.0)
        {
            // Capped just under 1, so exactly 1.0 is returned only by the stop branch.
            progress = 0.9999999;
        }
        return progress;
    }

    public bool xNju(OrganicLayoutContext context)
    {
        // The layout continues only while every condition holds; the last clause fails only when
        // both measures are below their thresholds.
        if (context.aNDC().GetLayoutGraph().Nodes.Count >= 2 && context.XNj2() <= maximumDuration && context.RNDz() < maximumIterations && (!(context.aNDC().EgUu() < GetFirstThreshold()) || (!(context.aNDC().Mgv4() < GetSecondThreshold()))))
        {
            return false;
        }
        return true;
    }
}

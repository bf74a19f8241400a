namespace zalrora.UI;

/// <summary>The Design Assistant panel's gating decisions: which windows belong to the CAD
/// process and when the poll timer runs.</summary>
public static class AssistantForegroundLogic
{
    /// <summary>Whether the shown window belongs to this CAD process, either by its own process id
    /// or by <paramref name="ghostedProcessId"/>.</summary>
    public static bool IsCadWindow(uint windowProcessId, uint? ghostedProcessId, uint cadProcessId) =>
        windowProcessId == cadProcessId || ghostedProcessId == cadProcessId;

    /// <summary>The poll timer's gate: only while enabled and the depth is above zero.</summary>
    public static bool TimerShouldRun(int depth, bool enabled) => enabled && depth > 0;
}

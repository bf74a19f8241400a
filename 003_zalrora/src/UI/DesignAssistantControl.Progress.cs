using BelveTix.DesignAssistant.Validation.Models;

namespace zalrora.UI
{
    public partial class DesignAssistantControl
    {
        /// <summary>Shows one progress report of a running validation: the counts, the rule being
        /// checked, and the section's running summary.</summary>
        private void ApplyValidationProgress(ValidationProgress progress)
        {
            if (progress == null)
            {
                return;
            }
            ViewModel.ChecksPassedCount = progress.ChecksPassed;
            ViewModel.IssuesCount = progress.ChecksWithIssues;
            ViewModel.ChecksRemainingCount = progress.ChecksRemaining;
            ViewModel.CurrentRuleName = progress.CurrentRuleName;
            PrecheckSummary running = AssistantPrecheckSectionLogic.RunningProgress(
                _precheckSummary, progress.ChecksPassed, progress.ChecksWithIssues, progress.ChecksRemaining);
            if (running != null)
            {
                SetSummary(running);
            }
        }
    }
}

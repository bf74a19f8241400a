using System.Threading.Tasks;
using BelveTix.DesignAssistant.Validation.Models;

namespace zalrora.UI
{
    public partial class DesignAssistantControl
    {
        /// <summary>The review command's entry: runs the validation (see <see cref="RefreshValidationAsync"/>).</summary>
        public Task StartReviewAsync() => RefreshValidationAsync();

        /// <summary>Shows why the pre-checks could not be loaded, in place of a result.</summary>
        public void ShowPrecheckLoadUnavailable(string error) => ShowNotRun(error);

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

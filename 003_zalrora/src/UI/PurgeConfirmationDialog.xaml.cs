using SytaRa.Purge;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using zalrora.Helpers;

namespace zalrora.UI
{
    /// <summary>
    /// The purge confirmation surface. OK commits the current checkbox state;
    /// Cancel means the user changed their mind and the whole purge aborts
    /// before any deletion runs.
    /// </summary>
    public partial class PurgeConfirmationDialog : Window
    {
        /// <summary>
        /// The same list the caller passed in. Checkbox edits change these objects directly, and
        /// Confirm reads them after the window closes.
        /// </summary>
        private readonly List<PurgeCandidateGroup> _groups;
        /// <summary>
        /// Set only by the Purge button. Any other way of closing leaves it false, so Confirm
        /// returns null.
        /// </summary>
        private bool _committed;

        private PurgeConfirmationDialog(List<PurgeCandidateGroup> groups)
        {
            InitializeComponent();
            _groups = groups;

            // Attach the dialog to the host window when one is available.
            IntPtr ownerHwnd = WindowHelper.GetOwnerHwnd();
            if (ownerHwnd != IntPtr.Zero)
            {
                // Without a host window the dialog has no owner, so CenterOwner has nothing to
                // centre on.
                new WindowInteropHelper(this).Owner = ownerHwnd;
            }

            // The window handle exists only after SourceInitialized, so minimize can't be disabled
            // in the constructor.
            SourceInitialized += (s, e) => WindowHelper.DisableMinimize(this);

            int totalDeleted = groups.Sum(g => g.Count);

            // The two lists split on IsJalnenexGroup and together cover every group exactly once.
            List<PurgeCandidateGroup> nonStandards = groups.Where(g => !g.IsJalnenexGroup).ToList();
            List<PurgeCandidateGroup> recados = groups.Where(g => g.IsJalnenexGroup).ToList();
            int recadoCount = recados.Sum(g => g.Count);

            HeaderText.Text = totalDeleted == 0
                ? "Nothing will be deleted."
                : $"{totalDeleted} entities will be deleted.";

            List<string> parts = new List<string>();
            if (nonStandards.Count > 0)
            {
                parts.Add(nonStandards.Count == 1
                    ? nonStandards[0].DisplayName ?? string.Empty
                    : $"{nonStandards.Count} non-standard blocks");
            }
            if (recadoCount > 0)
            {
                parts.Add(recadoCount == 1
                    ? "1 leftover message block"
                    : $"{recadoCount} leftover message blocks");
            }

            if (parts.Count > 0)
            {
                NotAndTrashSummary.Text = "Listed changes: " + string.Join(" and ", parts) + ".";
                NotAndTrashSummary.Visibility = Visibility.Visible;
            }

            // Depends on there being such groups, not on a count, so it still shows when their
            // Count totals zero.
            if (recados.Count > 0)
            {
                int keptCount = recados.Sum(g => g.KeptProtectedCount);
                ProtectedSummary.Text = recados.Count != 1
                    ? $"{recados.Count} message block groups carry protection; {keptCount} protected blocks will be skipped."
                        + " Only unprotected message blocks are purged."
                    : $"{recados[0].DisplayName} carries protection: {keptCount} message block{(keptCount == 1 ? "" : "s")} will be skipped."
                        + " Only unprotected message blocks of this group are purged.";
                ProtectedSummary.Visibility = Visibility.Visible;
            }

            // Checkboxes bind two-way to Purge on each group.
            BlocksList.ItemsSource = groups;

            // Flipping one group's Purge must immediately re-render the
            // primary button, so each group subscribes once here.
            foreach (PurgeCandidateGroup group in groups)
            {
                // Never unsubscribed; the handlers stay attached to the caller's groups after the
                // dialog closes.
                group.PropertyChanged += OnGroupPropertyChanged;
            }

            // Sets the initial label from the groups' starting Purge values.
            UpdatePurgeButtonText();
        }

        /// <summary>
        /// Shows the dialog and returns the resulting decision, or null if the
        /// user cancelled. Callers must treat a null return as an abort: no
        /// deletion should execute, no transaction should commit, and no
        /// follow-up popups should appear.
        /// <para>
        /// When <see cref="WindowHelper.SuppressForAutomation"/> is true, no UI
        /// is shown: the automation message sink is notified and null is
        /// returned.
        /// </para>
        /// </summary>
        public static PurgeDecision Confirm(List<PurgeCandidateGroup> groups)
        {
            // Nothing to confirm: returns an empty decision, not null, so callers carry on without
            // an abort.
            if (groups == null || groups.Count == 0)
            {
                return new PurgeDecision(Array.Empty<(Guid, string)>(), Array.Empty<(Guid, string)>());
            }

            // Checked before any window is built, so unattended runs never block on a modal
            // dialog.
            if (WindowHelper.SuppressForAutomation)
            {
                WindowHelper.AutomationMessageSink?.Invoke($"PurgeConfirmationDialog — suppression de {groups.Sum(g => g.Count)} entités sans confirmation");
                return null;
            }

            PurgeConfirmationDialog dialog = new PurgeConfirmationDialog(groups);
            dialog.ShowDialog();

            // Cancel, the close button and Escape all end up here with null.
            if (!dialog._committed)
            {
                return null;
            }

            // The restorable entities of groups set to Restore; everything else in a checked group
            // is deleted.
            List<(Guid Id, string FileName)> toRestore = groups
                .Where(g => g.Restore)
                .SelectMany(g => g.RestorableEntities)
                .ToList();

            // Every entity of a group left to Keep. For example, groups A (checked, 3 entities) and
            // B (kept, 4 entities) give 4 to protect; A's 3 are deleted.
            List<(Guid Id, string FileName)> protectedByZalroraA = groups
                .Where(g => g.Action == PurgeAction.Keep)
                .SelectMany(g => g.Entities)
                .ToList();

            return new PurgeDecision(protectedByZalroraA, toRestore);
        }

        private void OnGroupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PurgeCandidateGroup.Purge))
            {
                UpdatePurgeButtonText();
            }
        }

        private void UpdatePurgeButtonText()
        {
            // With no groups both flags are false. Confirm never opens the dialog in that case.
            bool anyDeleted = _groups.Any(g => g.Purge);
            bool anyProtected = _groups.Any(g => !g.Purge);

            string label = anyDeleted && anyProtected
                ? "Purge & Protect"
                : anyProtected
                    ? "Protect"
                    : anyDeleted
                        ? "Purge"
                        : "Purge";

            PurgeButton.Content = label;
        }

        private void Titlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (PurgeCandidateGroup group in _groups)
            {
                group.Action = PurgeAction.Delete;
            }
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (PurgeCandidateGroup group in _groups)
            {
                group.Action = PurgeAction.Protect;
            }
        }

        private void CommitSelection_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the flag is already in place when ShowDialog returns.
            _committed = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _committed = false;
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _committed = false;
            DialogResult = false;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Marked handled so the Escape key press goes no further once the dialog is closing.
            e.Handled = true;
            Close_Click(sender, new RoutedEventArgs());
        }
    }
}

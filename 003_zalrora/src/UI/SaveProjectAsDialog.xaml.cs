using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using zalrora.Helpers;

namespace zalrora.UI;

/// <summary>
/// "Save as" dialog — save the current project under another name, and optionally record the save as a revision.
///
/// The dialog does not write the project itself; it reports what the user chose as a
/// <see cref="SaveProjectAsRequest"/> and the caller places and saves the copy.
/// </summary>
public partial class SaveProjectAsDialog : Window
{
    // The name the project is currently saved under.
    private readonly string _currentName;
    // Where the project lives now.
    private readonly string _currentFolder;
    // One level up: the folder that holds this project and every other one beside it.
    private readonly string _parentFolder;

    // Whether the name field has been typed into. Once it has, the suggested name is no longer replaced.
    private bool _nameTouched;
    // Whether the folder has been typed into or picked. Once it has, the folder no longer follows the name.
    private bool _folderTouched;
    // True while the window writes its own edits, so they are not mistaken for the user's.
    private bool _writing;

    private SaveProjectAsRequest? _request;

    /// <summary>
    /// Asks for a name, a folder, and — by ticking "revision" — the fields a drawing revision stamp needs.
    /// </summary>
    /// <returns>
    /// The reply when the user confirms; <c>null</c> when they cancel — and always when dialogs are suppressed for
    /// automation.
    /// </returns>
    /// <param name="currentName">The project being saved — the base for the suggested name.</param>
    /// <param name="currentFolder">Where the project lives.</param>
    /// <param name="revisionNumbers">
    /// The revisions already recorded for this project, so the next number can be offered. (<c>null</c> is the same as
    /// none.)
    /// </param>
    public static SaveProjectAsRequest? Prompt(string currentName, string currentFolder,
        IReadOnlyList<string> revisionNumbers)
    {
        // Under automation no window is shown and the result is the same as a cancel.
        if (WindowHelper.SuppressForAutomation)
        {
            return null;
        }

        // A null list is replaced by an empty one so the constructor never has to check it.
        var dialog = new SaveProjectAsDialog(currentName, currentFolder, revisionNumbers ?? []);
        dialog.ShowDialog();
        return dialog._request;
    }

    private SaveProjectAsDialog(string currentName, string currentFolder, IReadOnlyList<string> revisionNumbers)
    {
        InitializeComponent();

        // A zero handle means there is no native main window to own the dialog, so it is left
        // unowned.
        var mcadMainWindow = WindowHelper.MainWindowHandle();
        if (mcadMainWindow != IntPtr.Zero)
        {
            // Stay modal over the MCAD native UI but not in the Windows taskbar.
            new System.Windows.Interop.WindowInteropHelper(this).Owner = mcadMainWindow;
        }

        SourceInitialized += OnSourceInitialized;

        _currentName = currentName;
        _currentFolder = Path.GetFullPath(currentFolder);
        // The trailing separator is trimmed first, since GetDirectoryName of "C:\a\p\" would
        // return "C:\a\p" itself rather than "C:\a". At a drive root there is no parent, so the
        // current folder stands in.
        _parentFolder = Path.GetDirectoryName(_currentFolder.TrimEnd(Path.DirectorySeparatorChar)) ?? _currentFolder;

        // The latest recorded revision is named on screen as background for the one being filled in.
        var from = revisionNumbers.LastOrDefault(x => !string.IsNullOrWhiteSpace(x));
        CurrentProjectText.Text = LanguageTexts.Language.Dialog_SaveProjectAs_currentProject + currentName +
            (from == null ? string.Empty : LanguageTexts.Language.Dialog_SaveProjectAs_revisionFrom + from + LanguageTexts.Language.Dialog_SaveProjectAs_revisionFromClose) +
            LanguageTexts.Language.Dialog_SaveProjectAs_currentFolder + _currentFolder;

        // The next number is derived from the existing list; with none recorded, NextNumber
        // decides the first value.
        RevisionNumberBox.Text = ProjectRevisionLog.NextNumber(revisionNumbers);
        // Today's date is the usual revision date; still editable.
        DateBox.SelectedDate = DateTime.Today;
        // Pre-filled with the signed-in user; editable.
        IssuedByBox.Text = Environment.UserName;

        // This runs after the revision fields are set, so a later toggle to revision can build its
        // name from the number already in place.
        UseSuggestedName(_currentName + ProjectRevisionLog.ProjectSuffix);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void OnSourceInitialized(object? sender, EventArgs e) => WindowHelper.DisableMinimize(this);

    private void RevisionToggle_Changed(object sender, RoutedEventArgs e)
    {
        var asRevision = RevisionToggle.IsChecked == true;
        // Shown only for a revision, so "save as new" keeps its short form.
        RevisionPanel.Visibility = asRevision ? Visibility.Visible : Visibility.Collapsed;

        // Until the user has typed a name, the suggested one follows the choice between revision and "save as new".
        if (!_nameTouched)
        {
            UseSuggestedName(asRevision
                ? ProjectRevisionLog.RevisionName(_currentName, RevisionNumberBox.Text)
                : _currentName + ProjectRevisionLog.ProjectSuffix);
        }
    }

    private void RevisionNumberBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The suggested revision name follows the revision number until the user types a name of their own.
        if (RevisionToggle.IsChecked == true && !_nameTouched && IsLoaded)
        {
            UseSuggestedName(ProjectRevisionLog.RevisionName(_currentName, RevisionNumberBox.Text));
        }
    }

    private void NameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Edits made by UseSuggestedName and those raised before the window has loaded are not
        // counted as the user's typing.
        if (_writing || !IsLoaded) return;

        _nameTouched = true;

        // Until the user has chosen a folder, it follows the name.
        if (!_folderTouched)
        {
            // The flag stops the FolderBox change below from marking the folder as touched by the
            // user.
            _writing = true;
            var name = NameBox.Text.Trim();
            // A blank or invalid name would make a bad path, so the folder falls back to the
            // parent until the name becomes usable again.
            FolderBox.Text = name.Length == 0 || ProjectRevisionLog.ProjectNameProblem(name) != null
                ? _parentFolder
                : Path.Combine(_parentFolder, name);
            _writing = false;
        }
    }

    private void FolderBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_writing && IsLoaded) _folderTouched = true;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var folderPicker = new OpenFolderDialog
        {
            Title = LanguageTexts.Language.Message_SaveProjectAsDialog_ChoosesFolderTitle,
            Multiselect = false
        };

        // Starting where the project lives keeps new folders next to the original project folder.
        if (PathValidation.IsUsableDirectory(_parentFolder, false))
        {
            folderPicker.InitialDirectory = _parentFolder;
        }

        // An empty folder name is ignored even on OK, leaving the previous folder in place.
        if (folderPicker.ShowDialog(this) == true && !string.IsNullOrEmpty(folderPicker.FolderName))
        {
            FolderBox.Text = folderPicker.FolderName;
            // Set after the text because the text change handler already marks it only when not
            // writing; setting it here also covers an unchanged path.
            _folderTouched = true;
        }
    }

    private void UseSuggestedName(string name)
    {
        // Both boxes are written under the flag so neither change handler records them as user
        // edits; the flag must be cleared afterwards or later typing would be ignored.
        _writing = true;
        NameBox.Text = name;
        if (!_folderTouched)
        {
            FolderBox.Text = Path.Combine(_parentFolder, name);
        }
        _writing = false;
    }

    private string? Notice(string name, string parent)
    {
        var problem = ProjectRevisionLog.ProjectNameProblem(name);
        if (problem != null)
        {
            return problem;
        }

        if (string.IsNullOrWhiteSpace(parent))
        {
            return LanguageTexts.Language.Message_SaveProjectAsDialog_NoFolderSet;
        }

        string parentFull;
        // GetFullPath throws on malformed input such as illegal characters; any such failure
        // becomes a notice instead of an exception in the click handler.
        try
        {
            parentFull = Path.GetFullPath(parent);
        }
        catch (Exception)
        {
            return LanguageTexts.Language.Message_SaveProjectAsDialog_NotUsableFolderPath;
        }

        // The copy cannot go into the project's own folder.
        if (string.Equals(parentFull.TrimEnd(Path.DirectorySeparatorChar), _currentFolder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            return LanguageTexts.Language.Message_SaveProjectAsDialog_SameFolder;
        }

        // The separator is appended before the prefix test so a sibling such as "Project2" beside
        // "Project" is not taken for a subfolder of it.
        if (parentFull.StartsWith(_currentFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return LanguageTexts.Language.Message_SaveProjectAsDialog_InsideCurrentFolder;
        }

        // Any existing folder that is not empty blocks the save.
        if (Directory.Exists(parentFull) && Directory.EnumerateFileSystemEntries(parentFull).Any())
        {
            return LanguageTexts.Language.Message_SaveProjectAsDialog_ToAnotherFolder;
        }

        // A revision needs both its number and its date.
        if (RevisionToggle.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(RevisionNumberBox.Text))
            {
                return LanguageTexts.Language.Message_SaveProjectAsDialog_MissingRevision;
            }
            if (DateBox.SelectedDate == null)
            {
                return LanguageTexts.Language.Message_SaveProjectAsDialog_MissingDate;
            }
        }

        return null;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var parent = FolderBox.Text.Trim();

        // Notice returns the first problem found, checked in this order: name, folder, target
        // path, then revision fields; null means the request may be built.
        var notice = Notice(name, parent);

        NoticeText.Text = notice ?? string.Empty;
        NoticeText.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        if (notice != null)
        {
            return;
        }

        var asRevision = RevisionToggle.IsChecked == true;
        // The revision-only fields stay null for a plain save, but the date is always filled and
        // falls back to today.
        _request = new SaveProjectAsRequest
        {
            ProjectName = name.Trim(),
            Folder = Path.GetFullPath(parent),
            IsRevision = asRevision,
            RevisionNumber = asRevision ? RevisionNumberBox.Text.Trim() : null,
            RevisionDate = DateBox.SelectedDate ?? DateTime.Today,
            Description = asRevision ? DescriptionBox.Text.Trim() : null,
            IssuedBy = asRevision ? IssuedByBox.Text.Trim() : null
        };
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the request here makes Prompt return null on cancel, Escape and the title-bar
        // close button alike.
        _request = null;
        DialogResult = false;
        Close();
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;

        // Marking the key handled keeps Escape from reaching the focused control as well.
        e.Handled = true;
        CancelButton_Click(sender, new RoutedEventArgs());
    }
}

/// <summary>"Save as" dialog's reply — where the project copy should go and, optionally, the revision to record.</summary>
public class SaveProjectAsRequest
{
    /// <summary>
    /// What the copy is called.
    /// </summary>
    public string ProjectName { init; get; } = null!;

    /// <summary>The folder the copy is written to.</summary>
    public string Folder { init; get; } = null!;

    /// <summary>
    /// True when the copy is recorded as a revision; false for an ordinary "save as new".
    /// </summary>
    public bool IsRevision { init; get; }

    /// <summary>The revision's number for the record (<c>null</c> unless <see cref="IsRevision"/>).</summary>
    public string? RevisionNumber { init; get; }

    /// <summary>
    /// The revision's date; today when no date was chosen.
    /// </summary>
    public System.DateTime RevisionDate { init; get; }

    /// <summary>
    /// What changed in the revision (<c>null</c> unless <see cref="IsRevision"/>).
    /// </summary>
    public string? Description { init; get; }

    /// <summary>Who issued the revision (<c>null</c> unless <see cref="IsRevision"/>).</summary>
    public string? IssuedBy { init; get; }
}

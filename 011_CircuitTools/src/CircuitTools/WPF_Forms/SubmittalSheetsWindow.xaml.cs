using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using zalrora.Helpers;
using zalrora.Settings;
using BelveTix.Reports.Submittal;

namespace CircuitTools.WPF_Forms
{
    /// <summary>
    /// The window for <b>Submittal Sheets</b>. It lists the project's parts with their
    /// attached submittal files and lets the user include, omit, reorder and attach the
    /// parts and reports that make up the submittal.
    /// </summary>
    public partial class SubmittalSheetsWindow : Window
    {
        private readonly ObservableCollection<SheetRow> _rows;
        private readonly List<ReportOption> _reportOptions;
        private readonly SubmittalSettings _settings;
        private readonly List<SheetRow> _availableParts;
        private readonly bool _csfmConfigured;
        private readonly string _csfmIndexUrl;

        /// <param name="rows">The parts shown in the grid; some may have no attachment.</param>
        /// <param name="availableParts">Project parts offered in "Add parts…".</param>
        /// <param name="settings">The persisted settings for this project; edited in place.</param>
        /// <param name="csfmConfigured">Whether a CSFM source is configured; enables the CSFM option.</param>
        /// <param name="csfmIndexUrl">The CSFM index page used by the per-part <b>Find sheet…</b> button.</param>
        /// <param name="basisOfDesignUnavailable">
        /// Why the Basis-of-Design section cannot be generated for this project, or <c>null</c> when it
        /// can. When set, the section is switched off and disabled.
        /// </param>
        public SubmittalSheetsWindow(List<SheetRow> rows, List<SheetRow> availableParts, SubmittalSettings settings, bool csfmConfigured, string csfmIndexUrl = "", string? basisOfDesignUnavailable = null)
        {
            InitializeComponent();

            // The window handle exists only after SourceInitialized, so minimize can be disabled
            // no earlier.
            SourceInitialized += (_, _) => WindowHelper.DisableMinimize(this);

            _settings = settings;
            _csfmConfigured = csfmConfigured;
            _csfmIndexUrl = csfmIndexUrl ?? string.Empty;
            // The option controls bind to the settings.
            SettingsGroup.DataContext = Settings;
            _rows = new ObservableCollection<SheetRow>(rows);
            foreach (var sheetRow in Rows)
            {
                // Every row calls back on Include, Source or CsfmListing changes, keeping the
                // summary and the OK button current.
                sheetRow.IncludeChanged = SyncSelection;
            }
            _availableParts = availableParts;
            // The button starts disabled when there are no parts to offer.
            AddPartsButton.IsEnabled = _availableParts.Count > 0;
            PartsGrid.ItemsSource = Rows;

            // An empty or null stored list means no choice has been saved, so every report starts
            // included. For example, with stored keys {"A"}, only report A is checked; with none
            // stored, every report is checked. Keys are matched case-insensitively.
            var included = new HashSet<string>(Settings.IncludedReports ?? [], StringComparer.OrdinalIgnoreCase);
            _reportOptions = SubmittalReportCatalog.All
                .Select(option => new ReportOption { Key = option.Key, Title = option.Title, Hint = option.Hint, IsIncluded = included.Count == 0 || included.Contains(option.Key) })
                .ToList();
            ReportList.ItemsSource = _reportOptions;

            UpdateOrderButtons();

            if (!_csfmConfigured)
            {
                // Say why the CSFM option is unavailable.
                CsfmCheckBox.IsEnabled = false;
                CsfmCheckBox.ToolTip = "CSFM homepage sheets (cover sheet 00001 and back cover 11001) are unavailable: " +
                              "Tools ▸ Secure Settings has no (or a wrong) CSFM API token.";
            }

            if (basisOfDesignUnavailable is not null)
            {
                // Switched off, not merely hidden.
                BindingOperations.ClearBinding(BasisOfDesignCheckBox, CheckBox.IsCheckedProperty);
                BasisOfDesignCheckBox.IsChecked = false;
                BasisOfDesignCheckBox.IsEnabled = false;
                BasisOfDesignCheckBox.ToolTip = basisOfDesignUnavailable;
                // Without this, a disabled check box shows no tool tip, and the reason would be
                // hidden.
                ToolTipService.SetShowOnDisabled(BasisOfDesignCheckBox, true);
                BasisOfDesignNotice.Text = "Basis of Design sheets can not be generated for this project: " + basisOfDesignUnavailable;
                BasisOfDesignNotice.Visibility = Visibility.Visible;
            }

            // Brings the column and the summary in line with the initial settings; the checked
            // handlers skip work until the window is loaded.
            SyncCsfmColumn();
            SyncSelection();
        }

        public ObservableCollection<SheetRow> Rows => _rows;
        public SubmittalSettings Settings => _settings;

        /// <summary>
        /// True when a CSFM source is configured and the CSFM sheets are switched on;
        /// row-local state lives on <see cref="SheetRow.CanFindCsfm"/>.
        /// </summary>
        private bool CurCanFindCsfm => _csfmConfigured && Settings.IncludeCsfmSheets;

        /// <summary>
        /// Shows the CSFM column only when <see cref="CurCanFindCsfm"/> holds.
        /// </summary>
        private void SyncCsfmColumn()
        {
            CsfmColumn.Visibility = CurCanFindCsfm ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChangedHero_CsfmProjectsChecked(object sender, RoutedEventArgs e)
        {
            // The binding fires this while the window is still loading.
            if (!IsLoaded) return;
            SyncCsfmColumn();
            SyncSelection();
        }

        /// <summary>True when the part has something to report — a file or a CSFM listing.</summary>
        private bool HasSource(SheetRow row)
        {
            // A CSFM listing counts as a source only while CSFM is configured and switched on.
            // Otherwise only a non-blank file path or link counts.
            return !string.IsNullOrWhiteSpace(row.Source) || (CurCanFindCsfm && row.HasCsfm);
        }

        /// <summary>Enables / disables the OK button and refreshes the summary.</summary>
        private void SyncSelection()
        {
            var selected = Rows.Where(r => r.Include).ToList();
            int noSource = selected.Count(r => string.IsNullOrWhiteSpace(r.Source));
            // Counts only parts that have a path which is neither a web link nor an existing file;
            // parts without a path are counted separately above.
            int unresolvable = selected.Count(r => !string.IsNullOrWhiteSpace(r.Source) && !r.IsResolvable);

            // For example, 7 rows with 5 included appends " - 2 part(s) omitted."
            string omitted = Rows.Count != selected.Count
                ? $" - {Rows.Count - selected.Count} part(s) omitted."
                : string.Empty;

            // For example, 5 included parts with 2 lacking a path give "3 of 5 included parts have
            // a submittal file, 2 without". With zero included parts the text reads "All 0
            // included parts have a submittal file".
            string summary = noSource != 0
                ? $"{selected.Count - noSource} of {selected.Count} included parts have a submittal file, {noSource} without"
                : $"All {selected.Count} included parts have a submittal file";

            if (unresolvable > 0)
                summary += $" - {unresolvable} file(s) not found";

            if (CurCanFindCsfm)
            {
                int withCsfm = selected.Count(r => r.HasCsfm);
                summary += withCsfm != 0
                    ? $" - {withCsfm} covered by CSFM"
                    : " - none covered by CSFM";
            }

            // Yields zero when the report list is not set.
            int selectedReports = _reportOptions?.Count(r => r.IsIncluded) ?? 0;
            if (selectedReports > 0)
                summary += $" + {selectedReports} report(s)";

            SummaryText.Text = summary + omitted;
            // OK needs at least one included part with a source, or at least one selected report.
            // Included parts with no source alone do not enable it.
            OkButton.IsEnabled = selected.Any(HasSource) || selectedReports > 0;
        }

        private void ChangedHero_ItemCheckBox_Checked(object? sender, RoutedEventArgs e)
        {
            // The report check boxes fire Checked while the window loads.
            if (!IsLoaded) return;
            SyncSelection();
        }

        private void ReportSelectAll_Click(object sender, RoutedEventArgs e) => SetAllReports(true);
        private void ReportClearAll_Click(object sender, RoutedEventArgs e) => SetAllReports(false);

        private void SetAllReports(bool include)
        {
            foreach (var option in _reportOptions)
            {
                option.IsIncluded = include;
            }
            // ReportOption raises no change notifications, so the list is rebound to make the
            // check boxes show the new flags.
            ReportList.ItemsSource = null;
            ReportList.ItemsSource = _reportOptions;
            SyncSelection();
        }

        private void PartsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateOrderButtons();
        }

        /// <summary>Enables the move buttons according to the selected row's position.</summary>
        private void UpdateOrderButtons()
        {
            // With no selection the index is -1, which disables both move buttons.
            int index = PartsGrid.SelectedItem is SheetRow selected ? Rows.IndexOf(selected) : -1;
            MoveUpButton.IsEnabled = index > 0;
            MoveDownButton.IsEnabled = index >= 0 && index < Rows.Count - 1;
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(+1);

        private void MoveSelected(int offset)
        {
            if (PartsGrid.SelectedItem is not SheetRow selected) return;
            // A pending cell edit is committed before the move, so the edited value stays with its
            // row.
            PartsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            int from = Rows.IndexOf(selected);
            int to = from + offset;
            // Moving past either end is ignored.
            if (from < 0 || to < 0 || to >= Rows.Count) return;

            Rows.Move(from, to);
            // Reselects the moved row so repeated clicks keep moving the same part.
            PartsGrid.SelectedItem = selected;
            PartsGrid.ScrollIntoView(selected);
            UpdateOrderButtons();
        }

        private void AutoSort_Click(object sender, RoutedEventArgs e)
        {
            // Commits any open edit before rows are moved, as in MoveSelected.
            PartsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            var sorted = SubmittalPartOrder.Apply(Rows, r => r.DeviceId, r => r.Manufacturer, r => r.PartNo, Array.Empty<string>());
            // Each pass moves the row that belongs at position i into place. Positions before i
            // are already final, so after sorted.Count passes the grid matches the sorted order.
            // For example, rows [C, A, B] sorted to [A, B, C] take two effective moves.
            for (int i = 0; i < sorted.Count; i++)
            {
                Rows.Move(Rows.IndexOf(sorted[i]), i);
            }

            UpdateOrderButtons();
        }

        /// <summary>True when the rows are still in their default order.</summary>
        private bool IsDefaultOrder()
        {
            return SubmittalPartOrder.IsDefault(Rows, r => r.Manufacturer, r => r.PartNo);
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SheetRow row)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Select the submittal attachment for " + row.PartNo,
                Filter = "Supported files (*.pdf;*.docx;*.doc;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.pdf;*.docx;*.doc;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                row.AssignSource(dialog.FileName);
                SyncSelection();
            }
        }

        /// <summary>
        /// Opens the CSFM lookup for the row's part and adds or replaces the part's listing
        /// with the one the user picked.
        /// </summary>
        private void FindCsfm_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SheetRow row)
            {
                return;
            }

            // No CSFM index page configured.
            if (string.IsNullOrWhiteSpace(_csfmIndexUrl))
            {
                return;
            }

            // The current listing is passed only when it is non-blank.
            var window = new CsfmFindWindow(row.PartNo, row.Manufacturer, row.HasCsfmListing ? row.CsfmListing : null, _csfmIndexUrl) { Owner = this };

            if (window.ShowDialog() != true || window.SelectedListing is null)
            {
                return;
            }

            // Add combines the picked listing with the existing one; any other mode replaces it.
            string? result = window.Mode == CsfmFindWindow.ApplyMode.Add
                ? CsfmListingCell.Add(row.CsfmListing, window.SelectedListing)
                : CsfmListingCell.Replace(row.CsfmListing, window.SelectedListing);

            // A null result from the cell helpers becomes an empty listing, which disables Clear
            // and drops the part's CSFM coverage.
            row.CsfmListing = result ?? string.Empty;
            SyncSelection();
        }

        /// <summary>
        /// Empties the part's CSFM listing after confirmation. When the part has no listing
        /// there is nothing to remove, so the button does nothing.
        /// </summary>
        private void ClearCsfmListing_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SheetRow row)
            {
                return;
            }

            // The Clear button is also bound to HasCsfmListing; this check covers a click made
            // while the state is changing.
            if (!row.HasCsfmListing)
            {
                return;
            }

            string message = $"Do you want to clear the CSFM entry for part {row.PartNo}?\n\n" +
                             $"Current CSFM Sheet listing: {row.CsfmListing}\n\n" +
                             "If you choose Yes, this listing is removed for this part.\n" +
                             "No part book file will be deleted.";
            // No is the default, so pressing Enter does not clear the listing.
            var answer = WindowHelper.ShowMessageBox(
                message,
                "Submittal Sheets",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            // Only the listing text is emptied; no file is touched.
            row.CsfmListing = string.Empty;
            SyncSelection();
        }

        private void BrowseCover_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select a custom cover sheet",
                Filter = "Supported files (*.pdf;*.docx;*.doc;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.pdf;*.docx;*.doc;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                Settings.CustomCoverPath = dialog.FileName;
            }
        }

        private void ClearCover_Click(object sender, RoutedEventArgs e)
        {
            // Null rather than an empty string, matching what Confirm_Click stores for a blank
            // path.
            Settings.CustomCoverPath = null;
        }

        /// <summary>
        /// Lets the user pick further project parts and adds them to the grid; the button is
        /// disabled once no parts are left to add.
        /// </summary>
        private void AddParts_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SubmittalAddPartsWindow(_availableParts) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The order is judged once, before any inserts. Every part added in this batch is
            // therefore placed by the same rule.
            bool defaultOrder = IsDefaultOrder();

            foreach (var row in dialog.SelectedParts)
            {
                // Each added part leaves the offer list, so it cannot be added twice. The button
                // is disabled below once the list is empty.
                _availableParts.Remove(row);
                row.Include = true;
                // Added rows need the same refresh hook as the initial rows, or toggling their
                // Include would not update the summary or the OK button.
                row.IncludeChanged = SyncSelection;

                // A default order stays default by inserting the part where it belongs;
                // a custom order gets the part appended.
                int index = defaultOrder
                    ? Rows.TakeWhile(existing => SubmittalPartOrder.Precedes(existing.Manufacturer, existing.PartNo, row.Manufacturer, row.PartNo) >= 0).Count()
                    : Rows.Count;
                Rows.Insert(index, row);
            }

            UpdateOrderButtons();

            AddPartsButton.IsEnabled = _availableParts.Count > 0;
            SyncSelection();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Move focus and commit any open cell edit so bound values are written back.
            OkButton.Focus();
            PartsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            string? custom = Settings.CustomCoverPath;
            // Web links are accepted without an existence check; only local paths must exist.
            if (!string.IsNullOrWhiteSpace(custom) && !SheetRow.IsWebLink(custom) && !File.Exists(custom))
            {
                WindowHelper.ShowMessageBox(
                    "The custom cover sheet file does not exist:\n" + custom + "\n\nChoose an existing file or clear the field.",
                    "Submittal Sheets",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK);
                CoverPathBox.Focus();
                return;
            }

            // A blank or whitespace path is stored as null rather than as the typed text.
            if (string.IsNullOrWhiteSpace(custom))
            {
                Settings.CustomCoverPath = null;
            }

            // Keep the catalog's order; store only the selected keys.
            Settings.IncludedReports = _reportOptions.Where(r => r.IsIncluded).Select(r => r.Key).ToList();

            // Persist the order only when it was changed; the default order is stored as empty.
            Settings.PartOrder = IsDefaultOrder() ? new List<string>() : SubmittalPartOrder.Save(Rows.Select(r => r.DeviceId));

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>One report that can be included in the submittal, with its include flag.</summary>
        public class ReportOption
        {
            public string Key { get; init; } = string.Empty;
            public string Title { get; init; } = string.Empty;
            public string Hint { get; init; } = string.Empty;
            public bool IsIncluded { get; set; }
        }

        /// <summary>One part and the submittal attachment used for it — a row in the window's grid.</summary>
        public class SheetRow : INotifyPropertyChanged
        {
            private readonly Guid _deviceId;

            /// <summary>Raised when the row's include state or sources change, so the window can refresh.</summary>
            public Action? IncludeChanged;

            public SheetRow()
            {
            }

            /// <summary>The part in the document.</summary>
            public Guid DeviceId
            {
                get => _deviceId;
                init => _deviceId = value;
            }

            public string PartNo
            {
                get => _partNo;
                init => _partNo = value;
            }
            private readonly string _partNo = string.Empty;

            public string Description
            {
                get => _description;
                init => _description = value;
            }
            private readonly string _description = string.Empty;

            public string Manufacturer
            {
                get => _manufacturer;
                init => _manufacturer = value;
            }
            private readonly string _manufacturer = string.Empty;

            private bool _include = true;
            public bool Include
            {
                get => _include;
                set
                {
                    // Notifies and refreshes on every set, even when the value is unchanged.
                    _include = value;
                    OnPropertyChanged(nameof(Include));
                    IncludeChanged?.Invoke();
                }
            }

            private string? _source;
            private string? _initialSource; // source as first assigned; compared for IsUserAssigned
            private bool _sourceSeeded;
            private bool _isUserAssigned;
            public string? Source
            {
                get => _source;
                set
                {
                    // Whitespace-only input becomes null; anything else is trimmed.
                    string? normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    if (_sourceSeeded)
                    {
                        // After the first assignment, setting an unchanged value returns early, so
                        // no property notifications or refresh happen. The first assignment always
                        // goes through, even when it is null.
                        if (string.Equals(normalized, _source, StringComparison.Ordinal)) return;
                    }
                    else
                    {
                        // The first assignment is the loaded value, not a user action.
                        _initialSource = normalized;
                        _sourceSeeded = true;
                    }
                    _source = normalized;
                    // Compared with ordinal rules after trimming. Changing only the letter case of
                    // a path counts as a user assignment.
                    IsUserAssigned = !string.Equals(_source, _initialSource, StringComparison.Ordinal);
                    OnPropertyChanged(nameof(Source));
                    OnPropertyChanged(nameof(DisplaySource));
                    OnPropertyChanged(nameof(Status));
                    OnPropertyChanged(nameof(IsResolvable));
                    IncludeChanged?.Invoke();
                }
            }

            /// <summary>Whether the source differs from the one it was loaded with.</summary>
            public bool IsUserAssigned
            {
                get => _isUserAssigned;
                private set => _isUserAssigned = value;
            }

            /// <summary>Direct user selection from Browse...: sets <see cref="Source"/>.</summary>
            public void AssignSource(string path) => this.Source = path;

            /// <summary>The template's CSFM value, used when resolving the listed sheets.</summary>
            public string CsfmTemplate
            {
                get => _csfmTemplate;
                init => _csfmTemplate = value;
            }
            private readonly string _csfmTemplate = string.Empty;

            /// <summary>Whether the row's CSFM Find button is enabled.</summary>
            public bool CanFindCsfm
            {
                get => _canFindCsfm;
                init => _canFindCsfm = value;
            }
            private readonly bool _canFindCsfm;

            private string _csfmListing = string.Empty;
            private string? _initialCsfmListing; // listing as first assigned; compared for IsCsfmUserAssigned

            private bool _csfmListingSeeded;
            public string CsfmListing
            {
                get => _csfmListing;
                set
                {
                    // Null becomes an empty string, so CsfmListing is never null.
                    string normalized = value?.Trim() ?? string.Empty;
                    // The first assignment seeds the baseline and always notifies, even when the
                    // listing is empty. Later assignments of an unchanged listing return early.
                    if (!_csfmListingSeeded)
                    {
                        // The first assignment is the loaded value, not a user action.
                        _initialCsfmListing = normalized;
                        _csfmListingSeeded = true;
                    }
                    else if (string.Equals(normalized, _csfmListing, StringComparison.Ordinal)) return;

                    _csfmListing = normalized;
                    IsCsfmUserAssigned = !string.Equals(_csfmListing, _initialCsfmListing, StringComparison.Ordinal);
                    // CsfmSheets is recomputed only here, so HasCsfm and the tool tip reflect the
                    // template as it was when the listing was last set.
                    CsfmSheets = CsfmSheetResolver.ResolveSheets(_csfmListing, CsfmTemplate);
                    OnPropertyChanged(nameof(CsfmListing));
                    OnPropertyChanged(nameof(CsfmDisplay));
                    OnPropertyChanged(nameof(CsfmToolTip));
                    OnPropertyChanged(nameof(CsfmSheets));
                    OnPropertyChanged(nameof(HasCsfm));
                    OnPropertyChanged(nameof(HasCsfmListing));
                    OnPropertyChanged(nameof(IsCsfmUserAssigned));
                    IncludeChanged?.Invoke();
                }
            }

            /// <summary>Whether the part's CSFM listing differs from the one it was loaded with — see <see cref="IsUserAssigned"/>.</summary>
            public bool IsCsfmUserAssigned
            {
                get => _isCsfmUserAssigned;
                private set => _isCsfmUserAssigned = value;
            }
            private bool _isCsfmUserAssigned;

            private IReadOnlyList<CsfmSheetRef> _csfmSheets = Array.Empty<CsfmSheetRef>();
            /// <summary>The CSFM pages the listing resolves to; computed when the listing changes.</summary>
            public IReadOnlyList<CsfmSheetRef> CsfmSheets
            {
                get => _csfmSheets;
                private set => _csfmSheets = value;
            }

            public bool HasCsfm => CsfmSheets.Count > 0;

            public bool HasCsfmListing => !string.IsNullOrWhiteSpace(CsfmListing);

            /// <summary>The grid text for the CSFM ID: <see cref="CsfmListingCell"/>-normalized, or blank when empty.</summary>
            public string CsfmDisplay
            {
                get
                {
                    // Normalize may return null; the raw listing is shown in that case.
                    if (!HasCsfmListing) return string.Empty;
                    return CsfmListingCell.Normalize(CsfmListing) ?? CsfmListing;
                }
            }

            public string CsfmToolTip
            {
                get
                {
                    if (!HasCsfmListing) return "No CSFM reference listed.";
                    int resolved = CsfmSheets.Count;
                    // For example, a listing that resolves to 3 sheets reads "<listing> — 3 pages
                    // from the CSFM homepage".
                    return resolved switch
                    {
                        0 => CsfmListing + " — no matching CSFM homepage page found",
                        1 => CsfmListing + " — from the CSFM homepage",
                        _ => $"{CsfmListing} — {resolved} pages from the CSFM homepage"
                    };
                }
            }

            public static bool IsWebLink(string source)
            {
                // Only absolute http and https URIs count; file URIs and relative paths do not.
                return !string.IsNullOrWhiteSpace(source)
                       && Uri.TryCreate(source, UriKind.Absolute, out var uri)
                       && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }

            /// <summary>
            /// A link is treated as resolvable without being fetched; a path must exist on disk.
            /// </summary>
            public bool IsResolvable => IsWebLink(Source) || (!string.IsNullOrWhiteSpace(Source) && File.Exists(Source));

            public string Status
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(Source)) return "No Submittal file";
                    if (IsWebLink(Source)) return "Web link";
                    if (!File.Exists(Source)) return "File not found";

                    // The prefix is matched case-sensitively, so a path that differs only in
                    // letter case from the app-data folder shows as Linked.
                    return Source.StartsWith(SubmittalImport.AppDataFolder, StringComparison.Ordinal)
                        ? "Attached"
                        : "Linked";
                }
            }

            /// <summary>Grid text when there is no real path / link to show.</summary>
            public string DisplaySource => string.IsNullOrWhiteSpace(Source) ? "(no path)" : Source;

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            /// <summary>The short name the "Add parts" search matches: the part number.</summary>
            public string Abbreviation => PartNo;
        }
    }
}

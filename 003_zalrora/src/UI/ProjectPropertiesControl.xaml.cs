/*
 * Backs a WPF panel for editing a project's properties. Pickers are filled from choice lists, and
 * the occupancy classification filters the subgroup list. Cited codes live in one list of
 * ProjectCodeRow that the suggestions panel, the references panel and the add-code form all edit.
 * Suggested codes are rescanned from occupancy, subgroup, industry, state and city whenever one of
 * them changes, but only once LoadCodes has run. Revisions are edited in memory and read back
 * through GetRevisionRows, and the narrative and language alerts read the DataContext's Project
 * property by reflection. Four address boxes debounce typing, query Google Places autocomplete
 * through a cache and a per-minute limiter, and on a pick fill the street, city, state and zip
 * boxes from the place details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using zalrora.Helpers;
using jalnenex.workingdb;

namespace zalrora.UI
{
    /// <summary>Panel for a project's properties, cited codes, revisions and design narrative review.</summary>
    public partial class ProjectPropertiesControl : UserControl, IDisposable
    {
        /// <summary>
        /// With the timestamp queue, at most 20 Google requests pass in any sliding minute; the
        /// check after that starts a 60 second cooldown in which every request is refused.
        /// </summary>
        private const int MaxCallsPerMinute = 20;
        private const int CooldownSeconds = 60;
        /// <summary>
        /// Typed text shorter than three characters never starts a search; ScheduleSearch clears
        /// the box's selection instead.
        /// </summary>
        private const int MinSearchLength = 3;

        private static readonly HttpClient _httpClient = new();
        /// <summary>
        /// Only the newest debounce timer is kept: each keystroke stops the previous one and
        /// replaces it, so a search fires only after a 500 ms pause.
        /// </summary>
        private System.Timers.Timer? _searchTimer;
        private readonly string _googleApiKey;
        /// <summary>
        /// False until the first LoadCodes call, which PopulatePickers makes last; until then
        /// UpdateSuggestions returns at once.
        /// </summary>
        private bool _codeScanSafe;
        /// <summary>
        /// These four hold the place id last looked up for the project box and for address boxes 2,
        /// 3 and 4, in that order, so picking the same prediction again fetches no details.
        /// </summary>
        private string? _lastSuccessfulPlaceId;
        private string? _lastSuccessfulPlaceId1;
        private string? _lastSuccessfulPlaceId2;
        private string? _lastSuccessfulPlaceId3;
        /// <summary>
        /// Static, so shared by every instance and never cleared; keyed by the exact typed text,
        /// and a hit is served with no request and no count against the limit.
        /// </summary>
        private static Dictionary<string, List<Prediction>> _predictionCache = new();
        /// <summary>
        /// Times of recorded requests, oldest first; IsNotRateLimited drops those older than one
        /// minute.
        /// </summary>
        private static Queue<DateTime> _callTimestamps = new Queue<DateTime>();
        /// <summary>
        /// While set and still in the future, every request from any instance is refused.
        /// </summary>
        private static DateTime? _rateLimitCooldown = null;

        private readonly List<string> _projectTypes = ProjectPropertyChoices.ProjectTypes.ToList();
        private readonly List<string> _industryTypes = ProjectPropertyChoices.IndustryTypes.ToList();
        private readonly List<string> _constructionTypes = ProjectPropertyChoices.ConstructionTypes.ToList();
        private readonly List<string> _occupancyClassifications = ProjectPropertyChoices.OccupancyClassifications.ToList();
        private List<ProjectCodeRow> _codeRows = new();
        /// <summary>
        /// Its Filter is replaced in OccupancyClassificationChanged, which keeps only the subgroups
        /// of the chosen classification.
        /// </summary>
        private readonly ListCollectionView _subgroupView = new(OccupancyGroups.Subgroups.ToList());
        private List<ProjectRevisionRow> _revisionRows = new();

        /// <summary>Builds the panels and reads the Google API key from the settings.</summary>
        public ProjectPropertiesControl()
        {
            InitializeComponent();
            PopulatePickers();
            // The key is read after the pickers are built; a missing key only shows a message and
            // the control is still created.
            _googleApiKey = JalnenexGeneralSettings.GetGoogleApiKey();

            if (string.IsNullOrEmpty(_googleApiKey))
                WindowHelper.ShowMessageBox(ResourceHelper.GetString("Control_ApiKeyMissing"));
        }

        private void PopulatePickers()
        {
            _projectTypePicker.ItemsSource = _projectTypes;
            _industryTypePicker.ItemsSource = _industryTypes;
            _constructionTypePicker.ItemsSource = _constructionTypes;
            _occupancyClassificationPicker.ItemsSource = _occupancyClassifications;
            _occupancySubgroupPicker.ItemsSource = _subgroupView;
            _occupancySubgroupPicker.IsEnabled = false; // chosen by the classification
            // WithEmpty puts an empty string first, so these three pickers can be set back to no
            // choice.
            _issuePhasePicker.ItemsSource = WithEmpty(ProjectPropertyChoices.IssuePhases);
            _sprinkleredPicker.ItemsSource = WithEmpty(ProjectPropertyChoices.SprinkleredChoices);
            _sprinklerStandardPicker.ItemsSource = WithEmpty(ProjectPropertyChoices.SprinklerStandards);
            // The add-code picker offers every catalog document outside the References category;
            // those are cited through the references panel instead.
            _newCodePicker.ItemsSource = ProjectCodeCatalog.Documents.Where(d => d.Category != ProjectCodeCatalog.References).ToList();
            _industryTypePicker.SelectionChanged += (_, _) => UpdateSuggestions();
            _occupancySubgroupPicker.SelectionChanged += (_, _) => UpdateSuggestions();
            // Rescan the suggested codes whenever the project's location changes.
            StateAddress.TextChanged += (_, _) => UpdateSuggestions();
            CityAddress.TextChanged += (_, _) => UpdateSuggestions();
            // Loading an empty list turns on code scanning and fills both panels, so suggestions
            // show before any project data arrives.
            LoadCodes(new List<ProjectCodeRow>());

            DataContextChanged += Properties_DataContextChanged;
            Loaded += ProjectPropertiesControl_Loaded;
        }

        /// <summary>
        /// Clears the required-field look once the user types: the border goes to SecondaryColor,
        /// and a TextBlock named after the box plus "_RequiredMarker" is hidden if one exists, e.g.
        /// CityAddress hides CityAddress_RequiredMarker.
        /// </summary>
        private void FieldEdited(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox box) return;
            box.BorderBrush = (SolidColorBrush)FindResource("SecondaryColor");
            if (FindName(box.Name + "_RequiredMarker") is TextBlock marker)
                marker.Visibility = Visibility.Collapsed;
        }

        private void RevisionNoteChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox box) return;
            // Tests are strict greater-than: 1800 characters shows "1800 of 2000" in the normal
            // brush, 1850 shows orange, and 1950 uses the AMTSDANGER brush.
            int length = box.Text?.Length ?? 0;
            _revisionNoteCounter.Text = $"{length} of 2000";
            _revisionNoteCounter.Foreground = length > 1900 ? (SolidColorBrush)FindResource("AMTSDANGER")
                : length > 1800 ? new SolidColorBrush(Colors.Orange)
                : (SolidColorBrush)FindResource("OnSurfaceVariant");
        }

        /// <summary>
        /// Same required-field reset as the TextBox overload, for combo boxes.
        /// </summary>
        private void FieldEdited(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            combo.BorderBrush = (SolidColorBrush)FindResource("SecondaryColor");
            if (FindName(combo.Name + "_RequiredMarker") is TextBlock marker)
                marker.Visibility = Visibility.Collapsed;
        }

        private void OccupancyClassificationChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldEdited(sender, e);
            // When no classification is chosen or GroupOf finds none, group is null and the filter
            // hides every subgroup, which disables the picker and shows the placeholder.
            string? group = OccupancyGroups.GroupOf(_occupancyClassificationPicker.SelectedItem as string);
            // Group names must match exactly, using an ordinal, case-sensitive comparison.
            _subgroupView.Filter = item =>
                group is not null && string.Equals(((OccupancySubgroup)item).Group, group, StringComparison.Ordinal);
            _occupancySubgroupPicker.IsEnabled = !_subgroupView.IsEmpty;
            _subgroupPlaceholder.Visibility = _subgroupView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
            // Rescans after the filter changes, because the subgroup choice feeds Suggest.
            UpdateSuggestions();
        }

        /// <summary>Populates the Revisions panel from the loaded project data.</summary>
        public void LoadRevisions(IEnumerable<ProjectRevisionRow> rows)
        {
            // A null sequence counts as empty; copying into a new list means later adds and
            // removes don't touch the caller's sequence.
            _revisionRows = (rows ?? Enumerable.Empty<ProjectRevisionRow>()).ToList();
            _revisionSection.Visibility = Visibility.Visible;
            RefreshRevisionList();
        }

        /// <summary>Gets the current revision log.</summary>
        public List<ProjectRevisionRow> GetRevisionRows() => _revisionRows.ToList();

        private void RefreshRevisionList()
        {
            // The source is set to null first because the same List instance is assigned back, and
            // a plain List raises no change events; without the reset the list box would keep
            // showing the old items.
            _revisionListBox.ItemsSource = null;
            _revisionListBox.ItemsSource = _revisionRows;
            _noRevisionsText.Visibility = _revisionRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddRevision_Click(object sender, RoutedEventArgs e)
        {
            // NextNumber gets every existing revision number. IssuedBy repeats the last row's
            // non-blank issuer, searching from the end, and falls back to the current Windows user
            // name.
            _revisionRows.Add(new ProjectRevisionRow
            {
                RevisionNumber = ProjectRevisionLog.NextNumber(_revisionRows.Select(row => row.RevisionNumber).ToList()),
                RevisionDate = DateTime.Today,
                IssuedBy = _revisionRows.LastOrDefault(row => !string.IsNullOrWhiteSpace(row.IssuedBy))?.IssuedBy
                           ?? Environment.UserName
            });
            RefreshRevisionList();
        }

        private void DeleteRevision_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag holds its row; a click from anything else is ignored.
            if ((sender as FrameworkElement)?.Tag is not ProjectRevisionRow row) return;
            _revisionRows.Remove(row);
            RefreshRevisionList();
        }

        /// <summary>Populates the control's two code panels from the project's persisted code rows.</summary>
        public void LoadCodes(IEnumerable<ProjectCodeRow> rows)
        {
            // Rows are kept in catalog order via Ordered. RebuildSuggestions runs even after
            // UpdateSuggestions, because the latter rebuilds only when ApplySuggestions reports a
            // change.
            _codeRows = ProjectCodeCatalog.Ordered(rows ?? Enumerable.Empty<ProjectCodeRow>());
            _codeScanSafe = true;
            UpdateSuggestions();
            RebuildSuggestions();
        }

        /// <summary>Gets the control's current cited codes.</summary>
        public List<ProjectCodeRow> GetCodeRows() => _codeRows.ToList();

        private void UpdateSuggestions()
        {
            if (!_codeScanSafe) return;
            // Occupancy and industry use the selected item and fall back to the typed text; the
            // subgroup uses its SelectedValue.
            List<string> suggested = ProjectCodeCatalog.Suggest(
                _occupancyClassificationPicker.SelectedItem as string ?? _occupancyClassificationPicker.Text,
                _occupancySubgroupPicker.SelectedValue as string,
                _industryTypePicker.SelectedItem as string ?? _industryTypePicker.Text,
                StateAddress.Text,
                CityAddress.Text);
            if (ProjectCodeCatalog.ApplySuggestions(_codeRows, suggested))
                RebuildSuggestions();
        }

        private void RebuildSuggestions()
        {
            // Rows flagged IsRemovedByUser stay in _codeRows but are hidden here. Every reference
            // entry gets the same list, so ticking one edits the cited codes directly.
            _suggestionsPanel.ItemsSource = _codeRows.Where(row => !row.IsRemovedByUser).Select(row => new CodeRowEntry(row)).ToList();
            _referencesPanel.ItemsSource = ProjectCodeCatalog.ReferenceDocuments.Select(MakeReferenceEntry).ToList();
        }

        private void CitedRemove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not CodeRowEntry entry) return;
            // Auto-added rows are only flagged and stay in the list, hidden; rows the user added
            // are removed outright.
            if (entry.Row.IsAutoAdded) entry.Row.IsRemovedByUser = true;
            else _codeRows.Remove(entry.Row);
            RebuildSuggestions();
        }

        /// <summary>Offers the chosen document's editions in the edition box.</summary>
        private void NewCodePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the document leaves the edition box with no list.
            _newEditionBox.ItemsSource = (_newCodePicker.SelectedItem as CodeDocument)?.Editions;
        }

        private void AddCode_Click(object sender, RoutedEventArgs e)
        {
            // A catalog pick gives its document name; otherwise whatever was typed is used, and
            // blank text adds nothing.
            string? document = (_newCodePicker.SelectedItem as CodeDocument)?.Document ?? _newCodePicker.Text;
            if (string.IsNullOrWhiteSpace(document)) return;
            var row = ProjectCodeCatalog.Row(document, _newEditionBox.Text, isAutoAdded: false);
            // Matching ignores case, so typing an existing document's name in different case
            // reuses that row instead of adding a second one.
            var existing = _codeRows.FirstOrDefault(r => r.Document.Equals(row.Document, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.IsRemovedByUser = false; // an explicit add overrides a past removal
                // A blank edition leaves the existing row's edition unchanged.
                if (row.Edition is not null)
                    existing.Edition = row.Edition; // and takes the chosen (or given) edition
            }
            else _codeRows.Add(row);
            // The list is re-sorted into catalog order, then the form is cleared for the next
            // entry.
            _codeRows = ProjectCodeCatalog.Ordered(_codeRows);
            _newCodePicker.SelectedItem = null;
            _newCodePicker.Text = string.Empty;
            _newEditionBox.ItemsSource = null;
            _newEditionBox.Text = string.Empty;
            RebuildSuggestions();
        }

        /// <summary>
        /// Reads a public property named "Project" from whatever the DataContext is, by reflection;
        /// returns null if there is no DataContext, no such property, or a value that isn't a
        /// ProjectInfo.
        /// </summary>
        private ProjectInfo? CurrentProject() =>
            DataContext?.GetType().GetProperty("Project")?.GetValue(DataContext) as ProjectInfo;

        private void RefreshPredesignAlert()
        {
            var project = CurrentProject();
            // The language warning shows only for a loaded project whose EnhancedLanguage is not
            // true, whether false or unset.
            _languageWarning.Visibility = project is null || project.EnhancedLanguage == true
                ? Visibility.Collapsed : Visibility.Visible;
            // The narrative alert needs a loaded project, a draft flag that is true, and narrative
            // text that isn't blank.
            _designNarrativeAlert.Visibility = project is not null
                && project.DesignNarrativeIsDraft == true && !string.IsNullOrWhiteSpace(project.DesignNarrative)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void EnhancedLanguage_Changed(object sender, RoutedEventArgs e)
        {
            RefreshPredesignAlert();
        }

        private void ReviewNarrative_Click(object sender, RoutedEventArgs e)
        {
            var project = CurrentProject();
            // Marking the narrative as reviewed clears the draft flag, so the refresh hides the
            // alert.
            if (project is not null) project.DesignNarrativeIsDraft = false;
            RefreshPredesignAlert();
        }

        private void DesignNarrativeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_designNarrativeBox.IsKeyboardFocusWithin) return; // only a reviewer's edit, not data binding
            var project = CurrentProject();
            // Only the first reviewer edit clears the flag and refreshes; later keystrokes find it
            // already false.
            if (project?.DesignNarrativeIsDraft == true)
            {
                project.DesignNarrativeIsDraft = false;
                RefreshPredesignAlert();
            }
        }

        private void Squence_Numbers_Only(object sender, TextCompositionEventArgs e)
        {
            // A typed composition is blocked if any character in it is not a digit.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void Squence_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text made entirely of digits may be pasted; any other format is
            // cancelled.
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                string? text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                if (text == null || !text.All(char.IsDigit))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private static List<string> WithEmpty(IEnumerable<string> values) => values.Prepend(string.Empty).ToList();

        /// <summary>
        /// Returns true when a request may go out. It does not record the request, and callers call
        /// RecordApiCall just before sending. For example, 20 timestamps inside the last minute
        /// make the next check set a cooldown of now plus 60 s and refuse; a check 47.2 s into that
        /// cooldown reports 13 seconds left, rounded up.
        /// </summary>
        private bool IsNotRateLimited()
        {
            if (_rateLimitCooldown.HasValue && DateTime.UtcNow < _rateLimitCooldown.Value)
            {
                double secondsRemaining = (_rateLimitCooldown.Value - DateTime.UtcNow).TotalSeconds;
                WindowHelper.ShowMessageBox(
                    $"Too many requests. Please wait {Math.Ceiling(secondsRemaining)} seconds before trying again.",
                    "Rate Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var now = DateTime.UtcNow;
            var windowStart = now.AddMinutes(-1);
            // Timestamps are in order, so pruning stops at the first one inside the window.
            while (_callTimestamps.Count > 0 && _callTimestamps.Peek() < windowStart)
            {
                _callTimestamps.Dequeue();
            }

            if (_callTimestamps.Count >= MaxCallsPerMinute)
            {
                _rateLimitCooldown = DateTime.UtcNow.AddSeconds(CooldownSeconds);
                WindowHelper.ShowMessageBox(
                    $"Maximum callings per minute reached. Please wait {CooldownSeconds} seconds before trying again.",
                    "Rate Limit Exceeded", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void RecordApiCall()
        {
            _callTimestamps.Enqueue(DateTime.UtcNow);
        }

        /// <summary>Debounces typing into the address fields before any Google search.</summary>
        private void ScheduleSearch(ComboBox box, Func<Task> search)
        {
            // The old timer is stopped first. For short text a new timer is still created but
            // never started, so no search runs.
            _searchTimer?.Stop();
            _searchTimer = new System.Timers.Timer(500);
            if (string.IsNullOrWhiteSpace(box.Text) || box.Text.Length < MinSearchLength)
            {
                box.SelectedItem = null;
                return;
            }
            // Elapsed runs on a thread-pool thread, which is why the search reads and writes the
            // box through the Dispatcher.
            _searchTimer.Elapsed += async (s, args) =>
            {
                await search();
            };
            // One firing per timer; the next keystroke makes a new one.
            _searchTimer.AutoReset = false;
            _searchTimer.Start();
        }

        /// <summary>Queries Google Places autocomplete and fills the dropdown.</summary>
        private async Task GooglePlaceAutocomplete(ComboBox query)
        {
            string text = string.Empty;
            // The box text is read on the UI thread, and that snapshot is used both as the query
            // and as the cache key.
            Dispatcher.Invoke(() => text = query.Text);

            // A cache hit reopens the dropdown with the stored list and skips both the limiter and
            // the request.
            if (_predictionCache.ContainsKey(text))
            {
                Dispatcher.Invoke(() =>
                {
                    query.ItemsSource = _predictionCache[text];
                    query.IsDropDownOpen = true;
                });
                return;
            }

            if (!IsNotRateLimited())
            {
                Dispatcher.Invoke(() => query.IsDropDownOpen = false);
                return;
            }

            try
            {
                // The text is URL-encoded and appended to the resource prefix. The call is
                // recorded before sending, so failed requests also count toward the limit.
                string encodedQuery = HttpUtility.UrlEncode(text);
                string requestUrl = $"{ResourceHelper.GetString("Control_GoogleSearchPrefix")}{encodedQuery}&key={_googleApiKey}";
                RecordApiCall();

                string content = await _httpClient.GetStringAsync(requestUrl);

                AutocompleteResponse? response = JsonSerializer.Deserialize<AutocompleteResponse>(content);

                // Only Description and PlaceId are copied into new Prediction objects, and that
                // list is cached under the typed text. A reply with no predictions closes the
                // dropdown and caches nothing.
                if (response?.predictions != null && response.predictions.Any())
                {
                    var cleanedResults = response.predictions.Select(p => new Prediction
                    {
                        Description = p.Description,
                        PlaceId = p.PlaceId
                    }).ToList();

                    _predictionCache[text] = cleanedResults;

                    Dispatcher.Invoke(() =>
                    {
                        query.ItemsSource = cleanedResults;
                        query.IsDropDownOpen = true;
                    });
                }
                else
                {
                    Dispatcher.Invoke(() => query.IsDropDownOpen = false);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a network error, an HTTP error status or bad JSON, is shown
                // as its exception message on the UI thread.
                Dispatcher.Invoke(() => WindowHelper.ShowMessageBox($"ex: {ex.Message}"));
            }
        }

        /// <summary>Looks up one place and fills the street, city, state and zip fields.</summary>
        private async Task GooglePlaceDetails(string? placeId, TextBox projectBox, TextBox cityBox, TextBox stateBox, TextBox zipBox, ComboBox searchBox)
        {
            // A refused request returns quietly, apart from the limiter's own message.
            if (!IsNotRateLimited()) return;

            try
            {
                string requestUrl = $"{ResourceHelper.GetString("Control_GooglePlaceDetailsPrefix")}{placeId}&key={_googleApiKey}";
                RecordApiCall();

                string content = await _httpClient.GetStringAsync(requestUrl);
                PlaceDetailsResponse? detailsPlace = JsonSerializer.Deserialize<PlaceDetailsResponse>(content);

                if (detailsPlace?.result?.address_components is not null)
                {
                    List<AddressComponent> addressComponents = detailsPlace.result.address_components;

                    // Each part comes from the first component whose types list holds the matching
                    // resource tag. State uses short_name and the rest use long_name, and a
                    // missing part becomes an empty string.
                    string streetNumber = addressComponents.FirstOrDefault(c => c.types.Contains(ResourceHelper.GetString("Control_GoogleTagStreetNumber")))?.long_name ?? string.Empty;
                    string route = addressComponents.FirstOrDefault(c => c.types.Contains(ResourceHelper.GetString("Control_GoogleTagRoute")))?.long_name ?? string.Empty;
                    string city = addressComponents.FirstOrDefault(c => c.types.Contains(ResourceHelper.GetString("Control_GoogleTagCity")))?.long_name ?? string.Empty;
                    string state = addressComponents.FirstOrDefault(c => c.types.Contains(ResourceHelper.GetString("Control_GoogleTagState")))?.short_name ?? string.Empty;
                    string zip = addressComponents.FirstOrDefault(c => c.types.Contains(ResourceHelper.GetString("Control_GoogleTagZip")))?.long_name ?? string.Empty;
                    // Street number, separator and route are joined and trimmed. Each value is cut
                    // to fit its box before being written.
                    projectBox.Text = TextForCapacity(projectBox, (streetNumber + ResourceHelper.GetString("Control_GoogleSpace") + route).Trim());
                    cityBox.Text = TextForCapacity(cityBox, city);
                    stateBox.Text = TextForCapacity(stateBox, state);
                    zipBox.Text = TextForCapacity(zipBox, zip);

                    // Clearing the list closes the search box so the chosen prediction isn't
                    // offered again.
                    searchBox.ItemsSource = null;
                    searchBox.IsDropDownOpen = false;
                }
            }
            catch (Exception)
            {
                WindowHelper.ShowMessageBox(ResourceHelper.GetString("Control_AddressDetailsFailed"));
            }
        }

        /// <summary>
        /// MaxLength 0 means no limit in WPF, so the value passes unchanged; with MaxLength 5,
        /// "12345-6789" becomes "12345".
        /// </summary>
        private static string TextForCapacity(TextBox box, string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            int capacity = box.MaxLength;
            return capacity > 0 && value.Length > capacity ? value.Substring(0, capacity) : value;
        }

        private void ProjectAddress_KeyUp(object sender, KeyEventArgs e)
        {
            ScheduleSearch(_projectAddressBox, () => GooglePlaceAutocomplete(_projectAddressBox));
        }

        private async void ProjectAddress_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_projectAddressBox.SelectedItem is Prediction selectedPlace)
            {
                // The id is stored before the await, so a repeated SelectionChanged for the same
                // prediction during the lookup starts no second request; it stays stored even if
                // the lookup fails.
                if (selectedPlace.PlaceId != _lastSuccessfulPlaceId)
                {
                    _lastSuccessfulPlaceId = selectedPlace.PlaceId;
                    // The project box fills ProjectAddress1, CityAddress, StateAddress and
                    // ZipAddress. Changing the last three also fires the TextChanged handlers that
                    // rescan suggested codes.
                    await GooglePlaceDetails(selectedPlace.PlaceId, ProjectAddress1, CityAddress, StateAddress, ZipAddress, _projectAddressBox);
                }
            }
        }

        private void Address2_KeyUp(object sender, KeyEventArgs e)
        {
            // Address boxes 2 to 4 follow the project box's pattern, each with its own street,
            // city, state and zip boxes and its own remembered place id.
            ScheduleSearch(_address2Box, () => GooglePlaceAutocomplete(_address2Box));
        }

        private async void Address2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_address2Box.SelectedItem is Prediction selectedPlace)
            {
                if (selectedPlace.PlaceId != _lastSuccessfulPlaceId1)
                {
                    _lastSuccessfulPlaceId1 = selectedPlace.PlaceId;
                    await GooglePlaceDetails(selectedPlace.PlaceId, Address2Street, Address2City, Address2State, Address2Zip, _address2Box);
                }
            }
        }

        private void Address3_KeyUp(object sender, KeyEventArgs e)
        {
            ScheduleSearch(_address3Box, () => GooglePlaceAutocomplete(_address3Box));
        }

        private async void Address3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_address3Box.SelectedItem is Prediction selectedPlace)
            {
                if (selectedPlace.PlaceId != _lastSuccessfulPlaceId2)
                {
                    _lastSuccessfulPlaceId2 = selectedPlace.PlaceId;
                    await GooglePlaceDetails(selectedPlace.PlaceId, Address3Street, Address3City, Address3State, Address3Zip, _address3Box);
                }
            }
        }

        private void Address4_KeyUp(object sender, KeyEventArgs e)
        {
            ScheduleSearch(_address4Box, () => GooglePlaceAutocomplete(_address4Box));
        }

        private async void Address4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_address4Box.SelectedItem is Prediction selectedPlace)
            {
                if (selectedPlace.PlaceId != _lastSuccessfulPlaceId3)
                {
                    _lastSuccessfulPlaceId3 = selectedPlace.PlaceId;
                    await GooglePlaceDetails(selectedPlace.PlaceId, Address4Street, Address4City, Address4State, Address4Zip, _address4Box);
                }
            }
        }

        /// <summary>
        /// Only the current search timer is released; the static cache, timestamps and cooldown
        /// outlive the control.
        /// </summary>
        public void Dispose()
        {
            if (_searchTimer != null)
            {
                _searchTimer.Dispose();
                _searchTimer = null;
            }
        }

        private void Properties_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The alerts depend on the bound project, so they are recomputed whenever the
            // DataContext is replaced and again on Loaded.
            RefreshPredesignAlert();
        }

        private void ProjectPropertiesControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshPredesignAlert();
        }

        /// <summary>
        /// Each entry keeps the _codeRows instance current at build time. AddCode_Click replaces
        /// that list and then rebuilds, so the entries always point at the live list.
        /// </summary>
        private ReferenceEntry MakeReferenceEntry(CodeDocument document) => new ReferenceEntry(document, _codeRows);

        /// <summary>One cited code row as shown in the suggestions panel.</summary>
        private sealed class CodeRowEntry
        {
            public CodeRowEntry(ProjectCodeRow row)
            {
                Row = row;
            }

            public ProjectCodeRow Row { get; }

            public string Document => Row.Document;

            public bool IsAutoAdded => Row.IsAutoAdded;

            /// <summary>
            /// Documents missing from the catalog, such as typed-in ones, show their Category as
            /// the title and offer no editions.
            /// </summary>
            public string Title => ProjectCodeCatalog.Find(Row.Document)?.Title ?? Row.Category;

            public string[] Editions => ProjectCodeCatalog.Find(Row.Document)?.Editions ?? Array.Empty<string>();

            public string? Edition
            {
                get => Row.Edition;
                // A blank edition is stored as null; anything else is trimmed before being written
                // to the row.
                set => Row.Edition = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
        }

        /// <summary>One reference document that can be cited from the references panel.</summary>
        private sealed class ReferenceEntry
        {
            private readonly CodeDocument _document;
            private readonly List<ProjectCodeRow> _rows;
            /// <summary>
            /// Remembers an edition chosen while the document is not cited, so ticking it later
            /// creates the row with that edition.
            /// </summary>
            private string? _edition;

            public ReferenceEntry(CodeDocument document, List<ProjectCodeRow> rows)
            {
                _document = document;
                _rows = rows;
            }

            /// <summary>
            /// Looked up on every access, ignoring case, so the entry always reflects the shared
            /// list's current state.
            /// </summary>
            private ProjectCodeRow? Row =>
                _rows.FirstOrDefault(row => string.Equals(row.Document, _document.Document, StringComparison.OrdinalIgnoreCase));

            public string Document => _document.Document;

            public string Title => _document.Title;

            public string[] Editions => _document.Editions;

            public bool HasEditions => _document.Editions.Length != 0;

            public bool IsCited
            {
                get => Row != null;
                set
                {
                    // Setting the current state again does nothing, which keeps a repeated tick
                    // from adding a duplicate row.
                    if (value == IsCited) return;
                    if (value)
                        _rows.Add(ProjectCodeCatalog.Row(_document.Document, _edition, false));
                    else
                        _rows.RemoveAll(row => string.Equals(row.Document, _document.Document, StringComparison.OrdinalIgnoreCase));
                }
            }

            public string? Edition
            {
                // A cited row's edition wins; otherwise the remembered one is shown.
                get => Row?.Edition ?? _edition;
                set
                {
                    _edition = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    // When the document is cited, the new edition is written through to its row as
                    // well.
                    if (Row != null)
                        Row.Edition = _edition;
                }
            }
        }
    }
}

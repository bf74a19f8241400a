/*
 * Shows the active project's devices as tiles in a palette and filters them with a search box.
 * Committed filter text in FilterProp is the single source: changing it saves it to
 * ProjectSettings, rebuilds the chip tokens and re-runs the CollectionViewSource filter. Text
 * still being typed is kept apart in _liveText and combined with FilterProp on each refresh.
 * Removing a chip or picking a facet value writes FilterProp again. Tile size comes from three
 * preset profiles that set bound dimension properties and the size toggle buttons. Clicking a tile
 * stores the device row and queues drawing commands in the active document.
 */
using CircuitTools.Project;

using zalrora.Enums;
using zalrora.Settings;

using Autodesk.AutoCAD.ApplicationServices.Core;

using SytaRa.Logging;
using SytaRa.Search;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CircuitTools.WPF_Controls;

/// <summary>
/// Interaction logic for ProjectDevicesControl.xaml
/// </summary>
public partial class ProjectDevicesControl : UserControl
{
    /// <summary>
    /// Set only by UpdateFilterSummary: true with two or more tokens, or one token plus non-blank
    /// live text.
    /// </summary>
    public bool ShowClearAll
    {
        get => (bool)GetValue(ShowClearAllProperty);
        set => SetValue(ShowClearAllProperty, value);
    }

    public static readonly DependencyProperty ShowClearAllProperty =
        DependencyProperty.Register(nameof(ShowClearAll), typeof(bool), typeof(ProjectDevicesControl), new PropertyMetadata(false));

    /// <summary>
    /// Holds "visible of total" while a filter is active, for example "12 of 80". It is empty when
    /// there is no filter, no view or no rows.
    /// </summary>
    public string MatchCountText
    {
        get => (string)GetValue(MatchCountTextProperty);
        set => SetValue(MatchCountTextProperty, value);
    }

    public static readonly DependencyProperty MatchCountTextProperty =
        DependencyProperty.Register(nameof(MatchCountText), typeof(string), typeof(ProjectDevicesControl),
            new PropertyMetadata(string.Empty));

    // ---- Palette tile sizing -----------------------------------------------
    // Size buttons bind indirectly through these properties; ApplyTileSize() is
    // the single point that writes them, so the control and its template never
    // read DevicePaletteTileSize directly.

    private static readonly Dictionary<DevicePaletteTileSize, (double minWidth, double height, double symbol, double descriptionHeight)> TileSizes =
        new()
        {
            [DevicePaletteTileSize.Small] = (110, 56, 32, 0),
            [DevicePaletteTileSize.Medium] = (150, 100, 40, 32),
            [DevicePaletteTileSize.Large] = (200, 126, 50, 48),
        };

    /// <summary>
    /// Denominator for MatchCountText. While it is zero the count text stays empty.
    /// </summary>
    private int _totalRows;

    /// <summary>Card height.</summary>
    public double TileHeight
    {
        get => (double)GetValue(TileHeightProperty);
        set => SetValue(TileHeightProperty, value);
    }

    /// <summary>
    /// Minimum card width. RecomputeTileWidth divides the pane by it to get the column count.
    /// </summary>
    public double TileMinWidth
    {
        get => (double)GetValue(TileMinWidthProperty);
        set => SetValue(TileMinWidthProperty, value);
    }

    /// <summary>
    /// The card's laid-out width, computed to fit floor(columns) evenly within the available pane.
    /// </summary>
    public double TileWidth
    {
        get => (double)GetValue(TileWidthProperty);
        set => SetValue(TileWidthProperty, value);
    }

    /// <summary>
    /// These defaults equal the Medium profile (height 100, width 150, symbol 40, description 32),
    /// so the layout matches before ApplyTileSize first runs.
    /// </summary>
    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(ProjectDevicesControl), new PropertyMetadata(100.0));

    public static readonly DependencyProperty TileMinWidthProperty =
        DependencyProperty.Register(nameof(TileMinWidth), typeof(double), typeof(ProjectDevicesControl), new PropertyMetadata(150.0));

    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(ProjectDevicesControl), new PropertyMetadata(150.0));

    /// <summary>Symbol image size.</summary>
    public double TileSymbolSize
    {
        get => (double)GetValue(TileSymbolSizeProperty);
        set => SetValue(TileSymbolSizeProperty, value);
    }

    public double TileDescriptionMaxHeight
    {
        get => (double)GetValue(TileDescriptionMaxHeightProperty);
        set => SetValue(TileDescriptionMaxHeightProperty, value);
    }

    /// <summary>
    /// Collapsed when the profile's description height is 0, which in the table is only the Small
    /// profile.
    /// </summary>
    public Visibility TileDescriptionVisibility
    {
        get => (Visibility)GetValue(TileDescriptionVisibilityProperty);
        set => SetValue(TileDescriptionVisibilityProperty, value);
    }

    public static readonly DependencyProperty TileSymbolSizeProperty =
        DependencyProperty.Register(nameof(TileSymbolSize), typeof(double), typeof(ProjectDevicesControl), new PropertyMetadata(40.0));

    public static readonly DependencyProperty TileDescriptionMaxHeightProperty =
        DependencyProperty.Register(nameof(TileDescriptionMaxHeight), typeof(double), typeof(ProjectDevicesControl), new PropertyMetadata(32.0));

    public static readonly DependencyProperty TileDescriptionVisibilityProperty =
        DependencyProperty.Register(nameof(TileDescriptionVisibility), typeof(Visibility), typeof(ProjectDevicesControl),
            new PropertyMetadata(Visibility.Visible));

    /// <summary>
    /// Backing value for TileSize. It is written only by ApplyTileSize, and its Medium default
    /// agrees with the dependency property defaults.
    /// </summary>
    private DevicePaletteTileSize _tileSize = DevicePaletteTileSize.Medium;

    /// <summary>The currently applied palette tile size.</summary>
    public DevicePaletteTileSize TileSize
    {
        get => _tileSize;
        // Assigning always persists; the toggle handler goes through here, while load calls
        // ApplyTileSize directly with persist off.
        set => ApplyTileSize(value, persist: true);
    }

    /// <summary>
    /// True while ApplyTileSize sets the toggles' IsChecked. It stops TileSize_Checked from
    /// re-entering and saving again.
    /// </summary>
    private bool _applyingTileSize;

    private void ApplyTileSize(DevicePaletteTileSize size, bool persist)
    {
        // An unknown enum value falls back to the Large dimensions, but _tileSize still records
        // the unknown value and none of the three toggles ends up checked.
        if (!TileSizes.TryGetValue(size, out var profile))
            profile = TileSizes[DevicePaletteTileSize.Large];

        _tileSize = size;
        TileMinWidth = profile.minWidth;
        TileHeight = profile.height;
        TileSymbolSize = profile.symbol;
        TileDescriptionMaxHeight = profile.descriptionHeight;
        TileDescriptionVisibility = profile.descriptionHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Must run after TileMinWidth changes, because the column count depends on it.
        RecomputeTileWidth();

        _applyingTileSize = true;
        try
        {
            TileSizeSmall.IsChecked = size == DevicePaletteTileSize.Small;
            TileSizeMedium.IsChecked = size == DevicePaletteTileSize.Medium;
            TileSizeLarge.IsChecked = size == DevicePaletteTileSize.Large;
        }
        finally
        {
            _applyingTileSize = false;
        }

        // Load passes false so the value just read from settings is not written straight back.
        if (!persist)
            return;

        var settings = ApplicationSettings.CurrentApplicationSettingsInstance;
        // Saves only when settings exist and the value actually differs, so re-selecting the
        // current size costs no write.
        if (settings != null && settings.DevicePaletteTileSize != size)
        {
            settings.DevicePaletteTileSize = size;
            ApplicationSettings.SaveCurrentSettings();
        }
    }

    /// <summary>
    /// Sizes TileWidth so floor(available / TileMinWidth) cards fill the pane
    /// exactly (the 24px covers the horizontal margins it already reserves).
    /// </summary>
    private void RecomputeTileWidth()
    {
        // Example: ActualWidth 500 gives 476 available. With Medium min 150 that is floor(3.17) =
        // 3 columns and TileWidth floor(158.67) = 158. With ActualWidth 100 there are 76
        // available; floor gives 0, so Max forces 1 column of width 76. Before layout ActualWidth
        // is 0 and the previous width is kept.
        var available = TileList.ActualWidth - 24;
        if (available <= 0) return;

        var columns = Math.Max(1, (int)Math.Floor(available / TileMinWidth));
        TileWidth = Math.Floor(available / columns);
    }

    private void TileList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height changes never alter the column count.
        if (e.WidthChanged)
            RecomputeTileWidth();
    }

    /// <summary>
    /// Size buttons carry their value in Tag.
    /// </summary>
    private void TileSize_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised by ApplyTileSize itself.
        if (_applyingTileSize)
            return;

        // A tag that is missing or does not parse as a size name is ignored without changing
        // anything.
        if (sender is FrameworkElement element
            && element.Tag is string tag
            && Enum.TryParse(tag, out DevicePaletteTileSize size))
        {
            TileSize = size;
        }
    }

    /// <summary>
    /// When set, ApplyFilter writes the committed filter into its DevicePaletteFilter.
    /// </summary>
    public zalrora.Settings.ProjectSettings ProjectSettings
    {
        get { return (zalrora.Settings.ProjectSettings)GetValue(ProjectSettingsProperty); }
        set { SetValue(ProjectSettingsProperty, value); }
    }

    public string TextHeightLabelString
    {
        get { return (string)GetValue(TextHeightLabelStringProperty); }
        set { SetValue(TextHeightLabelStringProperty, value); }
    }

    /// <summary>
    /// Committed filter text. Any change runs OnFilterPropChanged, which resyncs the tokens and
    /// refreshes the view.
    /// </summary>
    public string FilterProp
    {
        get { return (string)GetValue(FilterProperty); }
        set { SetValue(FilterProperty, value); }
    }

    public static readonly DependencyProperty ProjectSettingsProperty =
        DependencyProperty.Register("ProjectSettings", typeof(zalrora.Settings.ProjectSettings), typeof(ProjectDevicesControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty TextHeightLabelStringProperty =
        DependencyProperty.Register("TextHeightLabelString", typeof(string), typeof(ProjectDevicesControl),
            new PropertyMetadata(null));

    /// <summary>
    /// Committed filter text. This is what the tokens reflect and what persists to the project.
    /// Text still being typed lives in <see cref="TokenBox"/> until Enter commits it, so the
    /// tokens never change under the caret.
    /// </summary>
    public static readonly DependencyProperty FilterProperty =
        DependencyProperty.Register("FilterProp", typeof(string), typeof(ProjectDevicesControl),
            new PropertyMetadata(null, OnFilterPropChanged));

    /// <summary>
    /// Parsed form of committed plus live text. The view's Filter handler reads it, so it must be
    /// rebuilt before the view is refreshed.
    /// </summary>
    private DeviceFilter _filter = DeviceFilter.Empty;
    /// <summary>
    /// Uncommitted text from the search box. It narrows the list but is not saved and makes no
    /// chip.
    /// </summary>
    private string _liveText = string.Empty;
    /// <summary>
    /// True while SyncTokensFromText rewrites _tokens. It keeps those edits from being echoed back
    /// into FilterProp.
    /// </summary>
    private bool _syncingTokens;
    /// <summary>
    /// True while code writes TokenBox.SearchText, so TokenBox_SearchTextChanged does not treat it
    /// as typing.
    /// </summary>
    private bool _settingSearchText;

    // Distinct field values for the facet dropdowns, keyed by search field.
    private readonly Dictionary<DeviceSearchField, IReadOnlyList<string>> _facetValues = new();

    /// <summary>
    /// Shared with TokenBox as its SelectedItems, so chip removals in the box arrive here as
    /// collection changes.
    /// </summary>
    private readonly ObservableCollection<FilterToken> _tokens = new();

    private static void OnFilterPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProjectDevicesControl control)
            control.ApplyFilter(e.NewValue as string);
    }

    /// <summary>
    /// A null filter is stored in the project as an empty string.
    /// </summary>
    private void ApplyFilter(string filterText)
    {
        if (ProjectSettings != null)
            ProjectSettings.DevicePaletteFilter = filterText ?? string.Empty;

        // Tokens are synced before the refresh so UpdateFilterSummary counts the new tokens.
        SyncTokensFromText(filterText);
        RefreshFilter();
    }

    /// <summary>Re-runs the filter from the two sources that can change independently: committed tokens and live text.</summary>
    private void RefreshFilter()
    {
        // Reads FilterProp rather than the argument and adds the live text, so typed text keeps
        // filtering after a commit elsewhere.
        _filter = DeviceFilter.Parse(Combine(FilterProp, _liveText));
        var viewSource = FindResource("defaultBlockDefinitionViewSource") as CollectionViewSource;
        viewSource?.View?.Refresh();
        UpdateFilterSummary(viewSource);
    }

    /// <summary>
    /// Example: ("type:x ", " abc") gives "type:x abc"; ("", "  ") gives "". Nulls count as empty,
    /// so no stray separator appears.
    /// </summary>
    private static string Combine(string committed, string live)
    {
        var c = (committed ?? string.Empty).Trim();
        var l = (live ?? string.Empty).Trim();
        if (c.Length == 0) return l;
        if (l.Length == 0) return c;
        return c + " " + l;
    }

    /// <summary>
    /// Makes the tokens show <paramref name="committedText"/>. No-op when they already do,
    /// so Tokens_CollectionChanged never sees an echo feed back into FilterProp.
    /// </summary>
    private void SyncTokensFromText(string committedText)
    {
        var terms = DeviceFilter.Parse(committedText).Terms;

        var wanted = new List<FilterToken>(terms.Count);
        foreach (var term in terms)
            wanted.Add(FilterToken.FromTerm(term, TokenLabel(term)));

        // Compared by position, using token equality plus an ordinal label match, so reordered or
        // relabelled tokens count as different.
        if (wanted.Count == _tokens.Count)
        {
            bool same = true;
            for (int i = 0; i < wanted.Count && same; i++)
                same = wanted[i].Equals(_tokens[i]) && string.Equals(wanted[i].Label, _tokens[i].Label, StringComparison.Ordinal);
            if (same) return;
        }

        // Clear and Add raise collection events; the flag makes Tokens_CollectionChanged skip
        // them.
        _syncingTokens = true;
        try
        {
            _tokens.Clear();
            foreach (var token in wanted)
                _tokens.Add(token);
        }
        finally
        {
            _syncingTokens = false;
        }
    }

    /// <summary>Committed text drives everything, so any token add/remove becomes FilterProp's single authoritative write.</summary>
    private void Tokens_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (_syncingTokens)
            return;

        // Rebuilds the committed text from every remaining chip's SearchKey. Removing the last
        // chip yields an empty string, which clears the filter.
        FilterProp = string.Join(" ", _tokens.Select(t => t.SearchKey));
    }

    private void UpdateFilterSummary(CollectionViewSource src)
    {
        ShowClearAll = _tokens.Count >= 2
                       || (_tokens.Count >= 1 && _liveText.Trim().Length > 0);

        var view = src?.View as CollectionView;
        // view.Count is the number of rows that passed the filter after the latest Refresh.
        MatchCountText = _filter.IsEmpty || view == null || _totalRows == 0
            ? string.Empty
            : $"{view.Count} of {_totalRows}";
    }

    /// <summary>Resolves the terms's value to the facet list's own casing so chip text and Tag match the dropdown item (free text is accepted, not just pick-list items).</summary>
    private string TokenLabel(DeviceSearchTerm term)
    {
        // Example: a facet holding "Acme" and a term value "acme" gives a label of the field's
        // display name, a colon and "Acme". Free text in the Any field is quoted, and a negated
        // term gets a "NOT " prefix.
        var value = term.Value;
        if (term.Field != DeviceSearchField.Any
            && _facetValues.TryGetValue(term.Field, out var facet))
        {
            var match = facet.FirstOrDefault(f => string.Equals(f, value, StringComparison.OrdinalIgnoreCase));
            if (match != null) value = match;
        }

        var body = term.Field == DeviceSearchField.Any
            ? $"\"{value}\""
            : $"{DeviceFilter.DisplayName(term.Field)}:{value}";
        return term.Negated ? "NOT " + body : body;
    }

    /// <summary>
    /// Drops blank values, trims the rest and removes case-insensitive duplicates, keeping the
    /// first. It then sorts by current culture. Example: [" B", "a", "b", ""] gives ["a", "B"].
    /// </summary>
    private static IReadOnlyList<string> FacetOf(IEnumerable<string> values) =>
        values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public ProjectDevicesControl()
    {
        InitializeComponent();
        zalrora.UI.Events.EventsHelper.ControlUpdateRequiredEvent += ProjectHelper_ControlUpdateRequiredEvent;
        zalrora.UI.Events.EventsHelper.ProjectStatusChangeEvent += ProjectHelper_ProjectStatusChangeEvent;
        // The box and the control share one collection before the change handler is attached.
        TokenBox.SelectedItems = _tokens;
        _tokens.CollectionChanged += Tokens_CollectionChanged;
    }

    /// <summary>
    /// The grid is usable only while a local project path exists. PopulateList is run through the
    /// dispatcher, and any exception is logged instead of propagated.
    /// </summary>
    private void ProjectHelper_ProjectStatusChangeEvent(string projectPath)
    {
        try
        {
            MainGrid.IsEnabled = ProjectHelper.LocalProjectFilePath != null;
            Dispatcher.Invoke(PopulateList);
        }
        catch (Exception ex) {SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty);}

    }

    private void ProjectHelper_ControlUpdateRequiredEvent()
    {
        try
        {
            // Same reload as the status change, without touching the grid's enabled state.
            Dispatcher.Invoke(PopulateList);
        }
        catch (Exception ex) { SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty); }

    }

    private void defaultBlockDefinitionViewSource_Filter(object sender, FilterEventArgs e)
    {
        // With an empty filter every item shows. Otherwise only DeviceItem rows whose search
        // record matches are accepted.
        e.Accepted = _filter.IsEmpty
                     || (e.Item is DeviceItem row && _filter.Matches(row.ToSearchRecord()));
    }

    private System.Drawing.Image GetImageFromBytes(byte[] bytes)
    {
        System.Drawing.Image img = null;
        using (var ms = new System.IO.MemoryStream(bytes)) { img = System.Drawing.Image.FromStream(ms); }
        return img;
    }

    /// <summary>
    /// The grid's enabled state follows whether a local project path exists, as in the status
    /// handler.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (ProjectHelper.LocalProjectFilePath == null)
        {
            MainGrid.IsEnabled = false;
        }
        else
        {
            MainGrid.IsEnabled = true;
        }

        (FindResource("defaultBlockDefinitionViewSource") as CollectionViewSource).Filter += defaultBlockDefinitionViewSource_Filter;
        // With no settings instance the Medium size is used. persist is false, so loading never
        // triggers a save.
        ApplyTileSize(ApplicationSettings.CurrentApplicationSettingsInstance?.DevicePaletteTileSize
                      ?? DevicePaletteTileSize.Medium, persist: false);
        // Populates after the filter handler is attached, so the first fill is already filtered.
        Dispatcher.Invoke(PopulateList);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Without an active drawing the click does nothing.
        var dm = AcApp.DocumentManager;
        if (dm.MdiActiveDocument == null)
            return;
        var editor = dm.MdiActiveDocument.Editor;
        var btn = (Button)sender;
        var dbd = btn.DataContext;
        if (dbd is DeviceItem)
        {
            var dd = dbd as DeviceItem;
            editor.WriteMessage("\n selected devicde = " + dd.Manufacturer + " : " + dd.PartNo + " : " + dd.GetUnitDescription() + "\n");
            try
            {
                // The selected row is stored before the commands are queued, and the two commands
                // are queued in this order. Failures are printed to the command line rather than
                // thrown.
                DeviceDataService.EmptyId = dd.ToWorkingDbRow();
                dm.MdiActiveDocument.SendStringToExecute("SelectDevicesFromPalette ", true, false, true);
                dm.MdiActiveDocument.SendStringToExecute("amtsdt ", true, false, true);
            }
            catch (System.Exception ex) { editor.WriteMessage(ex.ToString() + "\n"); }
        }
    }

    /// <summary>
    /// Typing narrows the list at once without creating a chip.
    /// </summary>
    private void TokenBox_SearchTextChanged(object sender, EventArgs e)
    {
        if (_settingSearchText)
            return;

        _liveText = TokenBox.SearchText ?? string.Empty;
        RefreshFilter();
    }

    /// <summary>
    /// Enter commits the typed condition into the committed filter instead of emitting a
    /// token, so a free-typed search keeps working. With the suggestion list open the box
    /// handles Enter first and whatever text is left is committed afterwards. Escape
    /// discards the text being typed.
    /// </summary>
    private void TokenBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Blank Enter is left unhandled so the box's default handling still runs.
                if (string.IsNullOrWhiteSpace(TokenBox.SearchText))
                    return;

                if (!TokenBox.IsDropDownOpen)
                {
                    CommitLiveText();
                    e.Handled = true;
                    return;
                }

                // With the suggestion list open, Enter is not marked handled so the box acts
                // first. The remaining text is committed later on the dispatcher queue, and only
                // if it is still non-blank.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(TokenBox.SearchText))
                        CommitLiveText();
                }));
                return;

            case Key.Escape:
                // Escape on empty text passes through to the box.
                if (string.IsNullOrEmpty(TokenBox.SearchText))
                    return;

                // SetSearchText suppresses the text-changed refresh, so the refresh is run
                // explicitly after clearing.
                _liveText = string.Empty;
                SetSearchText(string.Empty);
                RefreshFilter();
                e.Handled = true;
                return;
        }
    }

    /// <summary>
    /// _liveText is cleared before FilterProp is set. The resulting ApplyFilter combines FilterProp
    /// with _liveText, so leaving it would count the typed text twice.
    /// </summary>
    private void CommitLiveText()
    {
        var text = TokenBox.SearchText ?? string.Empty;
        _liveText = string.Empty;
        SetSearchText(string.Empty);
        FilterProp = Combine(FilterProp, text);
    }

    private void SetSearchText(string text)
    {
        _settingSearchText = true;
        try { TokenBox.SearchText = text; } finally { _settingSearchText = false; }
    }

    private IReadOnlyList<string> FacetSource(ComboBox combo)
    {
        // The combo's Tag must be a prefix key known to DeviceFilter.Prefixes with facet values
        // loaded; otherwise an empty list is returned.
        if (combo.Tag is string token
            && DeviceFilter.Prefixes.TryGetValue(token, out var field)
            && _facetValues.TryGetValue(field, out var values))
            return values;

        return Array.Empty<string>();
    }

    private void FacetCombo_DropDownOpened(object sender, EventArgs e)
    {
        // Loads the full list only when nothing is typed, so an active type-ahead subset is not
        // replaced.
        if (sender is ComboBox combo && string.IsNullOrEmpty(combo.Text))
            combo.ItemsSource = FacetSource(combo);
    }

    private void FacetCombo_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!(sender is ComboBox combo))
            return;

        var typed = combo.Text ?? string.Empty;
        var source = FacetSource(combo);

        // Enter picks the best match for what was typed (exact, then the only filtered item)
        // so the user never needs to scroll the list or retype.
        if (e.Key == Key.Enter)
        {
            // Example: typing "acme" picks "Acme" by case-insensitive equality. Typing "ac" with
            // the filtered list down to one item picks that item. Setting SelectedItem fires
            // FacetCombo_SelectionChanged, which adds the term.
            var selected = source.FirstOrDefault(v => string.Equals(v, typed, StringComparison.OrdinalIgnoreCase))
                           ?? (combo.ItemsSource is IReadOnlyList<string> filtered && filtered.Count == 1 ? filtered[0] : null);

            if (selected != null)
                combo.SelectedItem = selected;

            return;
        }

        // Navigation keys move within the list without refiltering it.
        if (e.Key == Key.Tab || e.Key == Key.Escape || e.Key == Key.End || e.Key == Key.Home || e.Key == Key.Left || e.Key == Key.Up || e.Key == Key.Right || e.Key == Key.Down)
            return;

        // Matches a case-insensitive substring anywhere in the value; empty input shows the whole
        // facet.
        var filteredItems = typed.Length == 0
            ? source
            : source.Where(v => v.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        combo.ItemsSource = filteredItems;
        combo.IsDropDownOpen = true;

        // Refreshing ItemsSource resets ComboBox's editable TextBox text, so restore
        // what the user typed and keep the caret at its end.
        combo.Text = typed;
        if (combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox editable)
            editable.CaretIndex = typed.Length;
    }

    private void FacetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!(sender is ComboBox combo) || !(combo.SelectedItem is string value) || string.IsNullOrWhiteSpace(value))
            return;

        if (!(combo.Tag is string token) || !DeviceFilter.Prefixes.TryGetValue(token, out var field))
            return;

        // The value is stored lower-cased and appended to the committed text; setting FilterProp
        // then syncs tokens and refreshes.
        FilterProp = DeviceFilter.Append(FilterProp, new DeviceSearchTerm(field, value.Trim().ToLowerInvariant(), Negated: false));

        // Clears the selection back to the hint, ready for the next facet pick. Deferred:
        // SelectedItem is mid-mutation here.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            combo.SelectedIndex = -1;
            combo.Text = string.Empty;
        }));
    }

    private void ClearFilter_Click(object sender, RoutedEventArgs e)
    {
        // Clearing FilterProp also empties the tokens and the project's saved filter through
        // ApplyFilter.
        _liveText = string.Empty;
        SetSearchText(string.Empty);
        FilterProp = string.Empty;
    }

    private void btnEditBlockDefs_Click(object sender, RoutedEventArgs e)
    {
        var blockEditor= new CircuitTools.WPF_Forms.DefaultBlockDefinitionsEditor();
        // Opens the block definition editor as a modal dialog.
        blockEditor.ShowDialog();
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // Runs the service update for the active project; no list reload is triggered here.
        DeviceDataService.UpdateDefaultBlockDefinitionsInActiveProject();
    }
}

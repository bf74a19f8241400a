/*
 * A WPF dialog that picks which circuits are allowed on a set of selected segments. When it loads,
 * it reads the segment-circuit links and all circuits from the working database, binds the
 * circuits to CircuitViewSource sorted by display name, and sets each circuit's tri-state check
 * from how many selected segments already link to it. OK saves the project settings, deletes every
 * link of the selected segments, inserts a link for each checked circuit and selected segment,
 * refreshes the caches and closes Host. The search box filters the bound view by display name.
 * Callers set SelectedSegmentIds, SelectedDrawingId and Host before the dialog loads.
 */
using jalnenex.Data;
using zalrora.Settings;
using SytaRa.DependencyInjection;
using BelveTix;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;

namespace zalrora.UI;

public partial class WirepathCircuitFilter
{
    #region Properties

    /// <summary>
    /// The segments whose links are read and rewritten. When it is empty, every circuit loads
    /// unchecked and OK neither deletes nor inserts any link.
    /// </summary>
    public List<Guid> SelectedSegmentIds { get; set; } = new();
    /// <summary>
    /// Used only to decide and scope the circuit cache reload after OK. Guid.Empty skips that
    /// reload.
    /// </summary>
    public Guid SelectedDrawingId { get; set; } = Guid.Empty;

    /// <summary>
    /// Window closed at the end of the OK path. It must be set before OK is pressed; if it is null,
    /// the close step throws after the database changes have already been written.
    /// </summary>
    public RadWindow Host { get; set; }

    //
    // Resumen:
    //     Gets or sets the alternative brush.
    public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the selected brush.
    public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the accent high.
    public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the accent low.
    public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the marker.
    public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the main brush.
    public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the primary brush.
    public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    //
    // Resumen:
    //     Gets or sets the strong.
    public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(WirepathCircuitFilter), new PropertyMetadata(null));

    /// <summary>
    /// Projecte
    /// </summary>
    private ProjectSettings _projectSettings = new ProjectSettings();

    /// <summary>
    /// CLR wrapper over AlternativeBrushProperty. The constructor fills it and the other brush
    /// properties from the Green palette.
    /// </summary>
    public SolidColorBrush AlternativeBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(AlternativeBrushProperty);
        }
        set
        {
            SetValue(AlternativeBrushProperty, value);
        }
    }

    //
    // Resumen:
    //     Gets or sets the selected brush.
    public SolidColorBrush SelectedBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(SelectedBrushProperty);
        }
        set
        {
            SetValue(SelectedBrushProperty, value);
        }
    }

    //
    // Resumen:
    //     Gets or sets the accent high.
    public SolidColorBrush AccentHighBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(AccentHighBrushProperty);
        }
        set
        {
            SetValue(AccentHighBrushProperty, value);
        }
    }

    public SolidColorBrush AccentLowBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(AccentLowBrushProperty);
        }
        set
        {
            SetValue(AccentLowBrushProperty, value);
        }
    }

    public SolidColorBrush MarkerBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(MarkerBrushProperty);
        }
        set
        {
            SetValue(MarkerBrushProperty, value);
        }
    }

    public SolidColorBrush MainBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(MainBrushProperty);
        }
        set
        {
            SetValue(MainBrushProperty, value);
        }
    }

    //
    // Resumen:
    //     Gets or sets the primary brush.
    public SolidColorBrush PrimaryBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(PrimaryBrushProperty);
        }
        set
        {
            SetValue(PrimaryBrushProperty, value);
        }
    }

    //
    // Resumen:
    //     Gets or sets the strong.
    public SolidColorBrush StrongBrush
    {
        get
        {
            return (SolidColorBrush)GetValue(StrongBrushProperty);
        }
        set
        {
            SetValue(StrongBrushProperty, value);
        }
    }

    #endregion

    #region Ctor

    /// <summary>
    /// The brushes are assigned before InitializeComponent, so they already hold values when the
    /// XAML is built. The database load waits for Loaded, which gives the caller time to set
    /// SelectedSegmentIds after constructing the dialog.
    /// </summary>
    public WirepathCircuitFilter()
    {
        // Loads the Dark variation into the shared static GreenPalette first, so the colours read
        // on the next lines come from that variation.
        Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Dark);
        MarkerBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
        PrimaryBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
        MainBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
        StrongBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
        AccentLowBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
        AccentHighBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
        SelectedBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
        AlternativeBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
        InitializeComponent();
        Loaded += WirepathCircuitFilter_Loaded;
    }

    #endregion

    #region Event

    private void WirepathCircuitFilter_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Skips all database access inside the designer.
            bool designMode = DesignerProperties.GetIsInDesignMode(this);

            if (!designMode)
            {
                // Replaces the default settings object with the current one, and OK saves this
                // same object back.
                _projectSettings = SettingsHelper.CurrentProjectSettings;

                // The as-cast gives null if the resource is not a CollectionViewSource. In that
                // case the check states are still computed, but nothing is bound.
                CollectionViewSource circuitViewSource = FindResource("CircuitViewSource") as CollectionViewSource;

                List<SegmentCircuits> segmentCircuits = [];
                List<Circuit> circuits = [];

                // Both tables are read completely into memory in a short-lived context. The
                // circuits are no longer tracked once it is disposed, so IsChecked changes on them
                // are never saved through a context.
                using (WorkingDbModel context = new(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    context.SetContextTimeout(TimeoutType.Query);
                    segmentCircuits = context.SegmentCircuits.ToList();
                    circuits = context.Circuits.ToList();
                }

                if (circuitViewSource != null)
                {
                    // The source stays an IOrderedEnumerable over the same Circuit objects whose
                    // IsChecked is set below. UpdateTreeViewAdec casts Source back to that type,
                    // so changing it here breaks OK.
                    circuitViewSource.Source =
                        circuits.OrderBy(c => c.DisplayName);
                }

                // Keeps only links on selected segments and groups them by allowed circuit. A null
                // SegmentId becomes Guid.Empty, so it matches only if Guid.Empty is among the
                // selected ids.
                List<IGrouping<Guid?, SegmentCircuits>> segmentCircuitGroup =
                    segmentCircuits
                        .Where(sc => SelectedSegmentIds.Contains(sc.SegmentId.GetValueOrDefault()))
                        .GroupBy(sc => sc.AllowedCircuitId)
                        .ToList();

                foreach (Circuit circuit in circuits)
                {
                    // This counts the distinct selected segments linked to this circuit. The result
                    // decides the tri-state value of the circuit's check box below.
                    int count = segmentCircuitGroup
                        .Where(g => g.Key == circuit.CircuitId)
                        .SelectMany(g => g)
                        .Select(sc => sc.SegmentId.GetValueOrDefault())
                        .Distinct()
                        .Count();
                    // Distinct keeps duplicate ids in SelectedSegmentIds from blocking a full
                    // match. Example: with segments {A,B} selected, a circuit linked to A and B
                    // gets 2 == 2 and is checked. One linked only to A gets null (indeterminate),
                    // and one with no links gets false.
                    int selectedCount = SelectedSegmentIds.Distinct().Count();

                    if (count > 0 && count == selectedCount)
                    {
                        circuit.IsChecked = true;
                    }
                    else if (count > 0)
                    {
                        circuit.IsChecked = null;
                    }
                    else
                    {
                        circuit.IsChecked = false;
                    }
                }

                // The select-all box is checked when no circuit is fully checked, including when
                // every circuit is only indeterminate or when there are no circuits.
                cb_SelectAll.IsChecked = !circuits.Any(c => c.IsChecked == true);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and shown, and the dialog stays open with whatever had been
            // bound before the failure.
            Log.Error(ex, "Error loading wirepath circuit filter data");
            MessageBox.Show("Error loading wirepath circuit filter data :" +
                Environment.NewLine + Environment.NewLine + ex.Message,
                "FireCAD", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void btn_Cancel_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Any failure is logged and shown, and the dialog stays open because Host.Close is the last
    /// step. Deletes already executed in the database are not rolled back.
    /// </summary>
    private void btn_OK_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            UpdateTreeViewAdec();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error updating source wirepath status details", ex.Message);
            MessageBox.Show("Error updating source wirepath status details :" + 
                Environment.NewLine + Environment.NewLine + ex.Message,
                "FireCAD", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Saves the circuits allowed on the selected segments and closes the dialog.
    /// </summary>
    private void UpdateTreeViewAdec()
    {
        // Persist local project settings
        SettingsHelper.CurrentProjectSettings = _projectSettings;
        // Settings are saved before any database work, so they persist even if a later step fails.
        SettingsHelper.SaveProjectSettings(_projectSettings);

        if (FindResource("CircuitViewSource") is CollectionViewSource circuitViewSource)
        {
            IOrderedEnumerable<Circuit> circuits = (IOrderedEnumerable<Circuit>)circuitViewSource.Source;

            using WorkingDbModel workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            // Uses the command timeout, because the deletes and inserts below are write commands.
            workingDb.SetContextTimeout(TimeoutType.Command);

            List<SegmentCircuits> segmentCircuits = [];

            // A checked select-all box only removes the selected segments' links and adds none.
            if (cb_SelectAll.IsChecked != true)
            {
                // ExecuteDelete runs straight against the database, not through SaveChanges. Every
                // link of the selected segments is removed, because no circuit id is passed.
                DeleteRelatedSegmentCircuits(workingDb);

                // The segment rows supply EntityHandle and DrawingId for the new links. With no
                // selection this is empty, so no links are built.
                List<SegmentTable> segments = GetSelectedSegmentsData(workingDb);

                foreach (var circuit in circuits)
                {
                    // Only fully checked circuits get rows. Circuits left indeterminate or
                    // unchecked lose their earlier links on these segments to the delete above.
                    // Example: 2 checked circuits × 3 segments gives 6 rows.
                    if (circuit.IsChecked == true)
                    {
                        foreach (var segment in segments)
                        {
                            // Each link gets a fresh Guid as its own id.
                            segmentCircuits.Add(new()
                                                 {
                                                    AllowedCircuitId = circuit.CircuitId,
                                                    SegmentId = segment.SegmentId,
                                                    SegmentCircuitId = Guid.NewGuid(),
                                                    EntityHandle = segment.EntityHandle,
                                                    DrawingId = segment.DrawingId,
                                                    });
                        }
                    }
                }
            }
            else
            {
                DeleteRelatedSegmentCircuits(workingDb);
            }

            // SaveChanges runs only when there is something to insert.
            if (segmentCircuits.Any())
            {
                workingDb.SegmentCircuits.AddRange(segmentCircuits);
                workingDb.SaveChanges();
            }

            // Reload segment filter cache after changing segment filters
            ServiceLocator.GetService<ProjectCache>()?.ReloadSegmentFilters(workingDb, SelectedSegmentIds.ToList());

            // Invalidar caché de circuitos para el dibujo actual
            if (SelectedSegmentIds.Any() && SelectedDrawingId != Guid.Empty)
            {
                // The invalidation service is optional, and the reload is skipped when it is not
                // registered.
                var invalidationService = ServiceLocator.GetService<CacheInvalidationService>();
                if (invalidationService != null)
                {
                    // The reload covers every circuit with devices on the selected drawing, not
                    // only the circuits whose check changed.
                    var affectedCircuitIds = workingDb.CircuitDevices
                        .Where(cd => cd.DrawingId == SelectedDrawingId)
                        .Select(cd => cd.CircuitId)
                        .Distinct()
                        .ToList();
                    invalidationService.ReloadCircuits(workingDb, affectedCircuitIds);
                }
            }
        }

        // This is reached even when the CircuitViewSource resource was not found, closing with a
        // true result.
        Host.DialogResult = true;
        Host.Close();
    }

    /// <summary>
    /// With an empty selection it returns an empty list without querying. Otherwise Contains
    /// filters the segment table by the selected ids.
    /// </summary>
    private List<SegmentTable> GetSelectedSegmentsData(WorkingDbModel dbContext)
    {
        var selectedSegmentsIds = SelectedSegmentIds.ToList();

        if (!selectedSegmentsIds.Any())
        {
            return [];
        }

        return dbContext.SegmentTables.Where(st => selectedSegmentsIds.Contains(st.SegmentId)).ToList();
    }

    /// <summary>
    /// The optional circuitId narrows the delete to one circuit, and this code calls it only
    /// without one. Links with a null SegmentId are never deleted, and an empty selection returns
    /// before any command runs.
    /// </summary>
    private void DeleteRelatedSegmentCircuits(WorkingDbModel dbContext, Guid? circuitId = null)
    {
        var selectedSegmentsIds = SelectedSegmentIds.ToList();
        
        if (!selectedSegmentsIds.Any())
        {
            return;
        }

        if (circuitId.HasValue)
        {
            dbContext.SegmentCircuits
                .Where(sc => sc.SegmentId.HasValue && selectedSegmentsIds.Contains(sc.SegmentId.Value) && sc.AllowedCircuitId == circuitId.Value)
                .ExecuteDelete(); 
        }
        else
        {
            dbContext.SegmentCircuits
                .Where(sc => sc.SegmentId.HasValue && selectedSegmentsIds.Contains(sc.SegmentId.Value))
                .ExecuteDelete();
        }
    }

    /// <summary>
    /// Event raised when the input text is changed.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event data.</param>
    private void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // View is null until Source has been set by the load, and then nothing is filtered.
        if (FindResource("CircuitViewSource") is CollectionViewSource circuitViewSource && circuitViewSource?.View is not null)
        {
            // Both sides are lowercased, so matching ignores case. Whitespace-only text counts as
            // no filter.
            string filterText = rwtb_SearchCircuit.Text?.ToLower() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(filterText))
            {
                // No filter → show all
                circuitViewSource.View.Filter = null;
            }
            else
            {
                // Circuits with a null DisplayName are hidden while a filter is active. Hidden
                // circuits keep their check state, and OK still saves them.
                circuitViewSource.View.Filter = node => node is Circuit circuit
                    && (circuit.DisplayName?.ToLower().Contains(filterText) ?? false);
            }
        }
    }

    #endregion
}

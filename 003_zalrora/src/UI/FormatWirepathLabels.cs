/*
 * Dialog body that lets the user edit how wirepath labels are formatted and save the result to the
 * current project settings. The constructor fills the theme brushes from the Light green palette,
 * and the runtime setup waits for the Loaded event. On load the control opens the working
 * database, takes the project settings returned by DeepCopy, adds the quantity token where older
 * settings need it, and sets the line-mode combo. The OK handler reads the combo back into the
 * settings, saves them and sets a true dialog result on Host. Cancel saves nothing and sets a
 * false result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Settings;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace zalrora.UI;

/// <summary>
///     Interaction logic for FormatWirepathLabels.xaml
/// </summary>

public partial class FormatWirepathLabels : UserControl
{
    /// <summary>
    /// Registered as a dependency property so XAML bindings, such as the bound format box, follow
    /// it when OnLoad replaces the whole settings object; its default is null.
    /// </summary>
    public static readonly DependencyProperty CircuitSettingsProperty = DependencyProperty.Register(
        "CircuitSettings", typeof(ProjectSettings),
        typeof(FormatWirepathLabels), new PropertyMetadata(default(ProjectSettings)));

    /// <summary>
    /// The brush properties expose palette colors to the XAML; the constructor gives each one a
    /// brush from the green palette.
    /// </summary>
    public static readonly DependencyProperty AlternativeBrushProperty =
        DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
            new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register(
        "SelectedBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(
        "AccentHighBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(
        "AccentLowBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(
        "MarkerBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(
        "MainBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(
        "PrimaryBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register(
        "StrongBrush", typeof(SolidColorBrush), typeof(FormatWirepathLabels),
        new PropertyMetadata(default(SolidColorBrush)));

    private WorkingDbModel? wdbm = null;

    /// <summary>
    /// LoadPreset runs first so that the Palette colors read below are the Light variation's
    /// values, and the brushes are set before InitializeComponent so they already hold values when
    /// the XAML is built.
    /// </summary>
    public FormatWirepathLabels()
    {
        // set base theme
        Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);

        //// set designer theme properties
        MarkerBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
        PrimaryBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
        MainBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
        StrongBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);

        AccentLowBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
        AccentHighBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);

        SelectedBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
        AlternativeBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);


        InitializeComponent();

        // Database and settings work is left to Loaded, where the design-mode check can tell
        // whether the control is running in the Designer.
        this.Loaded += OnLoad;
    }

    /// <summary>
    /// Must be set by the caller before either button is clicked, because both handlers set
    /// DialogResult on it without a null check.
    /// </summary>
    public RadWindow Host { get; set; }

    /// <summary>
    ///     Selected circuit Guid(s)
    /// </summary>
    public List<string> SelectedDevices { get; set; }

    public Guid DwgGuid { get; set; }

    /// <summary>
    ///     Circuit Label Preview Property Binding.
    /// </summary>
    public ProjectSettings CircuitSettings
    {
        get => (ProjectSettings)GetValue(CircuitSettingsProperty);
        set => SetValue(CircuitSettingsProperty, value);
    }

    public SolidColorBrush AlternativeBrush
    {
        get => (SolidColorBrush)GetValue(AlternativeBrushProperty);
        set => SetValue(AlternativeBrushProperty, value);
    }

    public SolidColorBrush SelectedBrush
    {
        get => (SolidColorBrush)GetValue(SelectedBrushProperty);
        set => SetValue(SelectedBrushProperty, value);
    }


    /// <summary>
    /// Prepares the editable settings; until this succeeds CircuitSettings stays null.
    /// </summary>
    private void OnLoad(object sender, RoutedEventArgs e)
    {
        // Any failure here is swallowed at design time; at runtime a database open or settings
        // lookup failure is reported to the user by the catch below.
        try
        {
            // Guard for Designer: skip runtime lookups during design-time instantiation
            var inDesignMode = DesignerProperties.GetIsInDesignMode(this);

            // The Designer has no project settings or working database, so all runtime lookups are
            // skipped there.
            if (!inDesignMode)
            {
                // Opens a context on the default working database with a short timeout, then loads
                // its Options set into that context.
                wdbm = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
	            jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(wdbm, jalnenex.Data.TimeoutType.Short);
				wdbm.Options.Load();
                // When ShowQtyInWireLabel is true and the format has no {qty} token (checked
                // without regard to case), the token is put in front: "{from}-{to}" becomes "{qty}
                // {from}-{to}", and a null format becomes "{qty} ". The combo gets index 1 only
                // for Stacked; every other mode shows as index 0.
                CircuitSettings = SettingsHelper.CurrentProjectSettings.DeepCopy();

                // migrate legacy settings without qty prefix
                if (CircuitSettings.ShowQtyInWireLabel && (CircuitSettings.WirepathLabelFormat == null ||
                                                           CircuitSettings.WirepathLabelFormat.IndexOf("{qty}", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    // Add qty token at the beginning
                    CircuitSettings.WirepathLabelFormat = ("{qty} " + CircuitSettings.WirepathLabelFormat);
                }

                // set mode selection
                CWlabelLines.SelectedIndex = CircuitSettings.WirepathLabelLines == WirepathLabelLineMode.Stacked ? 1 : 0;

            }
        }
        catch (Exception ex)
        {
            // Silently swallow at design time to avoid breaking Designer preview
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Only the exception message is shown and the dialog stays open; if the failure
                // came before CircuitSettings was set, OK will skip the save because of its null
                // check.
                MessageBox.Show(ex.Message, "Format Wirepath Labels", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public SolidColorBrush AccentHighBrush
    {
        get => (SolidColorBrush)GetValue(AccentHighBrushProperty);
        set => SetValue(AccentHighBrushProperty, value);
    }

    public SolidColorBrush AccentLowBrush
    {
        get => (SolidColorBrush)GetValue(AccentLowBrushProperty);
        set => SetValue(AccentLowBrushProperty, value);
    }

    public SolidColorBrush MarkerBrush
    {
        get => (SolidColorBrush)GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    public SolidColorBrush MainBrush
    {
        get => (SolidColorBrush)GetValue(MainBrushProperty);
        set => SetValue(MainBrushProperty, value);
    }

    public SolidColorBrush PrimaryBrush
    {
        get => (SolidColorBrush)GetValue(PrimaryBrushProperty);
        set => SetValue(PrimaryBrushProperty, value);
    }

    public SolidColorBrush StrongBrush
    {
        get => (SolidColorBrush)GetValue(StrongBrushProperty);
        set => SetValue(StrongBrushProperty, value);
    }

    private void OK_Button_Click(object sender, RoutedEventArgs e)
    {
        // Index 1 sets Stacked. Index 0 changes the mode only when it was Stacked, turning it into
        // SingleLine, so any other non-stacked mode is kept as loaded.
        if (CircuitSettings != null)
        {
            // The format box is bound; the mode combo is read back here.
            if (CWlabelLines.SelectedIndex == 1)
                CircuitSettings.WirepathLabelLines = WirepathLabelLineMode.Stacked;
            else if (CircuitSettings.WirepathLabelLines == WirepathLabelLineMode.Stacked)
                CircuitSettings.WirepathLabelLines = WirepathLabelLineMode.SingleLine;
            // This is the only place the edited settings are written back; Cancel leaves the
            // project settings as they were.
            SettingsHelper.SaveProjectSettings(CircuitSettings);
        }
        // Set even when CircuitSettings is null and nothing was saved.
        Host.DialogResult = true;
    }

    private void Cancel_Button_Click(object sender, RoutedEventArgs e)
    {
        // No settings are saved on this path, so any edits to CircuitSettings are not stored.
        Host.DialogResult = false;
    }
}

/*
 * Code-behind for a Telerik-hosted editor of the assembly configuration of one drawing entity,
 * identified by CurrentDrawingId and CurrentEntityHandle. On load it opens a working-database
 * context, fills two collection views (devices of the drawing, and assembly rows filtered to the
 * current device and entity), and reads the entity's assigned name into PanelName. The Add, Delete
 * and Save handlers change rows through that one shared context. Delete and Save commit at once;
 * added rows wait for Save or the close prompt. Host, CurrentDrawingId and CurrentEntityHandle
 * must be set before Loaded fires, because OnLoaded subscribes to Host.PreviewClosed and every
 * query filters by those two values.
 */
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
using jalnenex.workingdb;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using jalnenex.projectdb;
using SytaRa.Logging;
using AlriMex.Infrastructure.Database;
using zalrora.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace zalrora.UI;

/// <summary>
///     Логика взаимодействия для AssemblyEditor.xaml
/// </summary>
public partial class AssemblyEditor
{
    /// <summary>
    /// Shared context for every handler; created in OnLoaded and set to null on Unloaded, so Add
    /// and Delete do nothing once the control is unloaded.
    /// </summary>
    private WorkingDbModel _context = null;
    /// <summary>
    /// Set only by OkClick; while true, closing the host skips the save-changes prompt even when
    /// the context still has unsaved changes.
    /// </summary>
    private bool _isOkClick = false;
    /// <summary>
    /// Dependency properties, unlike plain fields, can be targets of bindings and styles; PanelName
    /// holds the entity's assigned name, and SaveClick writes it back.
    /// </summary>
    public static readonly DependencyProperty PanelNameProperty =
        DependencyProperty.Register(
            nameof(PanelName),
            typeof(string),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    /// <summary>
    /// Each brush property is filled in the constructor from the dark Telerik green palette.
    /// </summary>
    public static readonly DependencyProperty AlternativeBrushProperty =
        DependencyProperty.Register(
            nameof(AlternativeBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty SelectedBrushProperty =
        DependencyProperty.Register(
            nameof(SelectedBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty AccentHighBrushProperty =
        DependencyProperty.Register(
            nameof(AccentHighBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty AccentLowBrushProperty =
        DependencyProperty.Register(
            nameof(AccentLowBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty MarkerBrushProperty =
        DependencyProperty.Register(
            nameof(MarkerBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty MainBrushProperty =
        DependencyProperty.Register(
            nameof(MainBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty PrimaryBrushProperty =
        DependencyProperty.Register(
            nameof(PrimaryBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    public static readonly DependencyProperty StrongBrushProperty =
        DependencyProperty.Register(
            nameof(StrongBrush),
            typeof(SolidColorBrush),
            typeof(AssemblyEditor), new PropertyMetadata()
        );

    /// <summary>
    /// Window that shows this control; its PreviewClosed event drives the save prompt, and
    /// SaveClick sets its DialogResult and closes it.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.Never)]
    private RadWindow _host;

    [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.Never)]
    private string _currentEntityHandle;

    [System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.Never)]
    private Guid _currentDrawingId;

    /// <summary>
    /// The palette preset is loaded and the brushes are assigned before InitializeComponent, so
    /// XAML that reads these properties gets the palette colours when the elements are built.
    /// </summary>
    public AssemblyEditor()
    {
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
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public RadWindow Host { get => _host; set => _host = value; }

    public string PanelName
    {
        get => (string)GetValue(PanelNameProperty);
        set => SetValue(PanelNameProperty, value);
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

    public string CurrentEntityHandle
    {
        get => _currentEntityHandle; set => _currentEntityHandle = value;
    }

    public Guid CurrentDrawingId
    { 
        get => _currentDrawingId; set => _currentDrawingId = value;
    }

    /// <summary>
    /// PreviewClosed handler for Host. It prompts only when the context is alive, tracks changes
    /// and OK was not clicked. Yes saves the changes; No lets the window close without saving;
    /// Cancel keeps the window open.
    /// </summary>
    private void OnUnloaded(object a, WindowPreviewClosedEventArgs b)
    {
        if(_context != null)
        {
            if(_context.ChangeTracker.HasChanges() && !_isOkClick)
            {
                var caseResult = WindowHelper.ShowMessageBox(
                    "Сохранить внесенные изменения в модели состава?",
                    "Подтверждение",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Information);
                switch(caseResult)
                {
                    case MessageBoxResult.Yes:
                        // If saving fails, the error text is shown and the close is cancelled, so
                        // the user keeps the window and the pending edits.
                        try
                        {
                            _context.SaveChanges();
                        }
                        catch(Exception ex)
                        {
                            WindowHelper.ShowMessageBox(ex.ToString(),
                                "Подтверждение",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            b.Cancel = true;
                        }
                        break;
                    case MessageBoxResult.Cancel:
                        b.Cancel = true;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Dropping the context here makes AddClick and DeleteClick return early from now on; nothing
    /// is saved at this point.
    /// </summary>
    private void OnUnloaded(object a, RoutedEventArgs b)
    {
        _context = null;
    }

    /// <summary>
    /// Loaded handler: opens the context, loads data and wires the assembly filter. Errors in this
    /// block are caught, and the views then stay without a source.
    /// </summary>
    private void OnLoaded(object a, RoutedEventArgs b)
    {
        // Host must already be set here, or this line throws before any data is loaded.
        Host.PreviewClosed += OnUnloaded;
        try
        {
            var deviceCollectionViewSource_ = (CollectionViewSource)(FindResource("DeviceCollectionViewSource"));
            var selectedAssemblyCollectionViewSource_ = (CollectionViewSource)(FindResource("SelectedAssemblyCollectionViewSource"));
            // In the designer no database is opened and the views keep no source.
            var isInDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);
            if(!isInDesignMode)
            {
                _context = new WorkingDbModel(
                    WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
                // A long-operation timeout is applied before the full-table loads below.
                DatabaseTimeoutConfig.SetContextTimeout(_context, TimeoutType.LongOperation);
                // These four tables are loaded in full, so later lookups can use Local instead of
                // querying the database again.
                _context.EntitiesTables.Load();
                _context.Manufacturers.Load();
                _context.DeviceTables.Load();
                _context.AssemblyConfigurations.Load();
                // Only the property rows of the current entity are loaded; the Local lookups below
                // and in SaveClick see only these rows and any added in this session.
                _context.EntityPropertiesTables.Where(x => x.DrawingId == CurrentDrawingId && x.EntityHandle == CurrentEntityHandle).Load();
                var entityModel_ = _context.EntitiesTables.Local.FirstOrDefault(x => x.DrawingId == CurrentDrawingId && x.EntityHandle == CurrentEntityHandle);
                // The name comparison lowercases the stored name, so a stored name that differs
                // only in letter case still matches.
                var nameProperty_ = _context.EntityPropertiesTables.Local.FirstOrDefault(x =>
                    x.DrawingId == CurrentDrawingId && x.EntityHandle == CurrentEntityHandle && x.EntityPropertyName.ToLower() == "присвоенное/исходное имя");
                if(nameProperty_ != null)
                {
                    PanelName = nameProperty_.EntityPropertyValue;
                }
                // The device view gets only devices that have at least one entity row on the
                // current drawing. The source is a LINQ filter over the local collection, not the
                // observable collection itself.
                deviceCollectionViewSource_.Source = _context.DeviceTables.Local.ToObservableCollection().Where(x => x.EntitiesTables.Any(e => e.DrawingId == CurrentDrawingId));
                selectedAssemblyCollectionViewSource_.Source = _context.AssemblyConfigurations.Local.ToObservableCollection();
                // The filter is wired after Source is assigned; from then on every refresh of the
                // assembly view runs the FilterEventArgs overload below.
                selectedAssemblyCollectionViewSource_.Filter += OnLoaded;
            }
        }
        catch(Exception)
        {
        }
    }

    /// <summary>
    /// Assembly view filter: a row is shown only when its AssemblyDeviceId equals the DeviceId of
    /// the device view's current item and its drawing and handle match this editor. For example,
    /// with current device D, a row for D on another drawing is hidden. With no device view, no
    /// current device, or an item that is not an AssemblyConfiguration, every row is rejected.
    /// </summary>
    private void OnLoaded(object a, System.Windows.Data.FilterEventArgs b)
    {
        var deviceCollectionViewSource = (CollectionViewSource)(FindResource("DeviceCollectionViewSource"));
        if(deviceCollectionViewSource.View != null)
        {
            var currentDevice_ = deviceCollectionViewSource.View.CurrentItem as DeviceTable;
            var assembly_ = b.Item as AssemblyConfiguration;
            if(assembly_ != null
                && currentDevice_ != null)
            {
                if(assembly_.AssemblyDeviceId == currentDevice_.DeviceId
                    && assembly_.DrawingId == CurrentDrawingId
                    && assembly_.EntityHandle == CurrentEntityHandle)
                {
                    b.Accepted = true;
                }
                else
                {
                    b.Accepted = false;
                }
            }
            else
            {
                b.Accepted = false;
            }
        }
        else
        {
            b.Accepted = false;
        }
    }

    /// <summary>
    /// Only marks the OK path; nothing is saved here, and any unsaved changes are discarded without
    /// a prompt when the host then closes.
    /// </summary>
    private void OkClick(object a, RoutedEventArgs b)
    {
        _isOkClick = true;
    }

    /// <summary>
    /// Saves the trimmed PanelName into the entity's name property, creating the property row if
    /// none exists, then commits all pending context changes and closes the host with DialogResult
    /// true. The close raises PreviewClosed, but after a successful save the context has no
    /// changes, so no prompt appears.
    /// </summary>
    private void SaveClick(object a, RoutedEventArgs b)
    {
        try
        {
            // An empty or null PanelName leaves the name property untouched, but the other pending
            // changes are still saved.
            if(!string.IsNullOrEmpty(PanelName))
            {
                var panelText_ = PanelName.Trim();
                var entityName_ = "Присвоенное/исходное имя";
                var nameModel_ = _context.EntityPropertiesTables.Local.FirstOrDefault(x => x.DrawingId == CurrentDrawingId && x.EntityHandle == CurrentEntityHandle && x.EntityPropertyName.ToLower() == "присвоенное/исходное имя");
                if(nameModel_ != null)
                {
                    nameModel_.EntityPropertyValue = panelText_;
                }
                else
                {
                    var entityPropertyModel = new EntityPropertiesTable
                    {
                        DrawingId = CurrentDrawingId,
                        EntityHandle = CurrentEntityHandle,
                        EntityPropertyId = Guid.NewGuid(),
                        EntityPropertyName = entityName_,
                        EntityPropertyValue = panelText_,
                        IsAttribute = true
                    };
                    _context.EntityPropertiesTables.Add(entityPropertyModel);
                }
            }
            // On a save error the message is shown and the window stays open with the changes
            // still pending.
            _context.SaveChanges();
            Host.DialogResult = true;
            Host.Close();
        }
        catch(Exception ex)
        {
            WindowHelper.ShowMessageBox(ex.ToString(), "Подтверждение", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }


    /// <summary>
    /// Opens the part selection dialog over all loaded devices and, on confirmation, creates
    /// SelectedQty assembly rows for each selected device. Each row links the entity's own device
    /// (AssemblyDeviceId) to the chosen part (SubPartDeviceId). For example, two devices with
    /// quantity 3 give six rows. The rows are only added to the context; they are written by Save
    /// or by the close prompt.
    /// </summary>
    private void AddClick(object a, RoutedEventArgs b)
    {
        if(_context == null)
        {
            return;
        }
        try
        {
            var entityModel_ = _context.EntitiesTables.Local.FirstOrDefault(x => x.DrawingId == CurrentDrawingId && x.EntityHandle == CurrentEntityHandle);
            var selectionWindow = RadWindowHelper.CreateProjectPartSelectionWindow(
                _context.DeviceTables.Local.ToObservableCollection(), true);
            selectionWindow.ShowDialog();
            if(selectionWindow.DialogResult == true)
            {
                if(selectionWindow.Content is ProjectPartSelectionControl projectPartSelectionControl)
                {
                    // Without an entity row for the current drawing and handle, the dialog result
                    // is ignored and nothing is added.
                    if(entityModel_ != null)
                    {
                        var assemblyConfigurationModels_ = new List<AssemblyConfiguration>();
                        foreach(var deviceTable_ in projectPartSelectionControl.SelectedDeviceTables)
                        {
                            for(var i = 0;
                                i < projectPartSelectionControl.SelectedQty;
                                i++)
                            {
                                var assemblyConfigurationModel = new AssemblyConfiguration
                                {
                                    AssemblyConfigurationId = Guid.NewGuid(),
                                    AssemblyDeviceId = entityModel_.DeviceId,
                                    SubPartDeviceId = deviceTable_.DeviceId,
                                    EntityHandle = entityModel_.EntityHandle,
                                    DrawingId = entityModel_.DrawingId
                                };
                                assemblyConfigurationModels_.Add(assemblyConfigurationModel);
                            }
                        }
                        // A quantity of 0 or an empty selection leaves the list empty, so nothing
                        // is added or selected.
                        if(assemblyConfigurationModels_.Any())
                        {
                            _context.AssemblyConfigurations.AddRange(assemblyConfigurationModels_);
                            foreach(var assemblyModel_ in assemblyConfigurationModels_)
                            {
                                // The new rows are selected and the grid scrolls to the first one,
                                // so the user sees what was added.
                                AssemblyEditorDataGrid.SelectedItems.Add(assemblyModel_);
                            }
                            AssemblyEditorDataGrid.ScrollIntoView(assemblyConfigurationModels_.First());
                        }
                    }
                }
            }
        }
        catch(Exception)
        {
        }
    }

    /// <summary>
    /// Deletes the selected assembly rows after confirmation, together with the device types and
    /// circuits whose ids equal those assembly ids, and the circuit devices and limits of those
    /// circuits, all in one SaveChanges.
    /// </summary>
    private void DeleteClick(object a, RoutedEventArgs b)
    {
        if(_context == null)
        {
            return;
        }
        var assemblyModels_ = new List<AssemblyConfiguration>();
        foreach(var item in AssemblyEditorDataGrid.SelectedItems)
        {
            if(item is AssemblyConfiguration assemblyConfigurationModel)
            {
                assemblyModels_.Add(assemblyConfigurationModel);
            }
        }
        // The question is asked only when at least one assembly row is selected.
        if(assemblyModels_.Any() && WindowHelper.ShowMessageBox("Удалить выделенную сборку?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                // A HashSet gives constant-time id lookups in the in-memory filters below.
                var assemblyIds_ = assemblyModels_.Select(x => x.AssemblyConfigurationId).ToHashSet();
                // ToList loads the whole table first, so the Where and Contains filter runs in
                // memory rather than in the database.
                var deviceTypes_ = _context.DeviceTypes.ToList()
                    .Where(x => assemblyIds_.Contains(x.DeviceTypeId)).ToList();
                if(deviceTypes_.Any())
                {
                    _context.RemoveRange(deviceTypes_);
                }
                var circuitModels = _context.Circuits.ToList()
                    .Where(x => assemblyIds_.Contains(x.CircuitId)).ToList();
                if(circuitModels.Any())
                {
                    var circuitIds_ = circuitModels.Select(x => x.CircuitId).ToHashSet();
                    var circuitDeviceModels_ = _context.CircuitDevices.ToList().Where(x => circuitIds_.Contains(x.CircuitId)).ToList();
                    if(circuitDeviceModels_.Any())
                    {
                        _context.RemoveRange(circuitDeviceModels_);
                    }
                    var circuitLimitModels_ = _context.CircuitLimits.ToList().Where(x => circuitIds_.Contains(x.CircuitId)).ToList();
                    if(circuitLimitModels_.Any())
                    {
                        _context.RemoveRange(circuitLimitModels_);
                    }
                    _context.RemoveRange(circuitModels);
                }
                _context.RemoveRange(assemblyModels_);
                _context.SaveChanges();
            }
            catch(Exception ex)
            {
                // On failure the exception is logged with this control's and method's names and
                // shown to the user.
                SytaRa.Logging.ErrorLogger.LogException(ex, nameof(AssemblyEditor), "", nameof(DeleteClick), 497);
                WindowHelper.ShowMessageBox("Ошибка удаления сборки:"
                    + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

/*
 * Lets a user edit circuits and each circuit's limits from the working database in a dialog, then
 * save every change at once or discard it. On Loaded, the parameterless
 * ProjectCircuitsEditor_Unloaded loads circuits, limits, limit types, cables and several other
 * tables into the control's single EF Core context. It then binds four XAML CollectionViewSources
 * to those tracked local collections. Selecting a circuit refreshes the limits view, whose filter
 * shows only that circuit's limits. The colour picker and the bulk-edit dialog (which is handed
 * this same context) change the same tracked entities, so OkButton_Click saves them all together,
 * while the Unloaded event disposes the context. Host must be set to the enclosing RadWindow
 * before OK or Cancel is clicked.
 */
using jalnenex.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using JalnenexWorkingDb = jalnenex.workingdb;

namespace zalrora.UI
{
    /// <summary>
    /// Interaction logic for ProjectCircuitsEditor.xaml
    /// </summary>
    public partial class ProjectCircuitsEditor : UserControl
    {
        /// <summary>
        /// One context per editor instance, opened on the default working database. The grids bind
        /// to its Local collections, so edits stay tracked here until OkButton_Click saves them,
        /// and the Unloaded handler disposes it.
        /// </summary>
        private JalnenexWorkingDb.WorkingDbModel _db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));

        /// <summary>
        /// Window hosting this control; OK and Cancel set its DialogResult and close it. The
        /// attribute hides the field from the debugger's variable views.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private RadWindow _host;
        /// <summary>
        /// Loads the dark preset and copies its colours into the brush properties before
        /// InitializeComponent, so the brushes already hold values when the XAML elements are
        /// created. Data is loaded only on Loaded, not here.
        /// </summary>
        public ProjectCircuitsEditor()
        {
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);
            this.MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
            this.PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
            this.MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
            this.StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
            this.AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
            this.AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
            this.SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
            this.AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
            InitializeComponent();
            this.Loaded += ProjectCircuitsEditor_Loaded;
            this.Unloaded += ProjectCircuitsEditor_Unloaded;
        }

        /// <summary>
        /// Registered with default false and no CLR wrapper in this class, so it is reached only
        /// through GetValue/SetValue or bindings.
        /// </summary>
        public static readonly DependencyProperty IsRiserBySelectionProperty =
         DependencyProperty.Register("IsRiserBySelection", typeof(bool), typeof(ProjectCircuitsEditor),
             new PropertyMetadata(false));

        /// <summary>
        /// The brush properties below default to null and are filled from the palette by the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty
             = DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush),
                 typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBrushProperty
   = DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush),
       typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        /// <summary>
        /// Set from SettingsHelper.CurrentProjectSettings when data is loaded outside design mode.
        /// </summary>
        public static readonly DependencyProperty ProjectSettingsProperty =
 DependencyProperty.Register("ProjectSettings", typeof(zalrora.Settings.ProjectSettings),
     typeof(ProjectCircuitsEditor), new PropertyMetadata(null
     ));

        public static readonly DependencyProperty AccentHighBrushProperty
           = DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush),
               typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentLowBrushProperty
   = DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush),
       typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty MarkerBrushProperty
        = DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush),
            typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty MainBrushProperty
   = DependencyProperty.Register("MainBrush", typeof(SolidColorBrush),
       typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryBrushProperty
        = DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush),
            typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        public static readonly DependencyProperty StrongBrushProperty
   = DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush),
       typeof(ProjectCircuitsEditor), new PropertyMetadata(null));


        /// <summary>
        /// Collection of OriginSelectionClass items, null until a caller or binding sets it.
        /// </summary>
        public static readonly DependencyProperty OriginSelectionClassesProperty = DependencyProperty.Register("OriginSelectionClasses", typeof(ObservableItemCollection<OriginSelectionClass>), typeof(ProjectCircuitsEditor), new PropertyMetadata(null));

        /// <summary>
        /// Must be set by whoever shows this control in a RadWindow, because CancelButton_Click and
        /// OkButton_Click use it without a null check.
        /// </summary>
        public RadWindow Host
        {
            get => _host; set => _host = value;
        }

        /// <summary>
        /// Disposes the context when the control leaves the visual tree, and any unsaved edits go
        /// with it.
        /// </summary>
        private void ProjectCircuitsEditor_Unloaded(object sender, RoutedEventArgs e)
        {
            _db?.Dispose();
        }

        /// <summary>
        /// Delegates to the parameterless overload, which does the loading despite its name.
        /// </summary>
        private void ProjectCircuitsEditor_Loaded(object sender, RoutedEventArgs e)
        {
            ProjectCircuitsEditor_Unloaded();
        }

        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)(GetValue(AlternativeBrushProperty)); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)(GetValue(SelectedBrushProperty)); }
            set { SetValue(SelectedBrushProperty, value); }
        }

        public zalrora.Settings.ProjectSettings ProjectSettings
        {
            get { return (zalrora.Settings.ProjectSettings)(GetValue(ProjectSettingsProperty)); }
            set { SetValue(ProjectSettingsProperty, value); }
        }

        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)(GetValue(AccentHighBrushProperty)); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)(GetValue(AccentLowBrushProperty)); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)(GetValue(MarkerBrushProperty)); }
            set { SetValue(MarkerBrushProperty, value); }
        }


        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)(GetValue(MainBrushProperty)); }
            set { SetValue(MainBrushProperty, value); }
        }


        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)(GetValue(PrimaryBrushProperty)); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)(GetValue(StrongBrushProperty)); }
            set { SetValue(StrongBrushProperty, value); }
        }

        public ObservableItemCollection<OriginSelectionClass> OriginSelectionClasses
        {
            get { return (ObservableItemCollection<OriginSelectionClass>)(GetValue(OriginSelectionClassesProperty)); }
            set { SetValue(OriginSelectionClassesProperty, value); }
        }
        /// <summary>
        /// Loads the data and wires the views, skipped in the designer so no database is opened
        /// there. Any exception is caught and ignored, leaving only the views bound up to that
        /// point.
        /// </summary>
        private void ProjectCircuitsEditor_Unloaded()
        {
            try
            {
                bool isinDesigner = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);
                if (isinDesigner == false)
                {
                    ProjectSettings = Settings.SettingsHelper.CurrentProjectSettings;
                    // Uses the Short timeout setting for the loads that follow.
                    _db.SetContextTimeout(TimeoutType.Short);
                    // Loads circuits with their limits and each limit's type. The separate loads
                    // below bring in every limit and limit type row, including any not reached
                    // from a loaded circuit.
                    _db.Circuits.Include(d => d.CircuitLimits).ThenInclude(d => d.LimitType).Load();
                    _db.CircuitLimits.Load();
                    _db.LimitTypes.Load();
                    _db.Cables.Load();
                    // These three tables are loaded into the context but not bound to a view here.
                    _db.EntitiesTables.Load();
                    _db.DeviceTables.Load();
                    _db.EntityPropertiesTables.Load();
                    // The four view sources are resources declared in the XAML. FindResource
                    // throws if a key is missing, and the catch below swallows that.
                    var circuitsView = this.FindResource("circuitsViewSource") as CollectionViewSource;
                    var circuitLimitsView = this.FindResource("circuitLimitsViewSource") as CollectionViewSource;
                    var limitTypesView = this.FindResource("limitTypesViewSource") as CollectionViewSource;
                    var cablesView = this.FindResource("cablesViewSource") as CollectionViewSource;
                    // Binding to ToObservableCollection of Local keeps grid adds and removes in
                    // step with the context's tracked entities, so new rows become inserts on
                    // save.
                    circuitsView.Source = _db.Circuits.Local.ToObservableCollection();
                    circuitLimitsView.Source = _db.CircuitLimits.Local.ToObservableCollection();
                    cablesView.Source = _db.Cables.Local.ToObservableCollection();
                    limitTypesView.Source = _db.LimitTypes.Local.ToObservableCollection();
                    circuitsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
                    cablesView.SortDescriptions.Add(new System.ComponentModel.SortDescription("CableName", System.ComponentModel.ListSortDirection.Ascending));
                    limitTypesView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
                    // Removing before adding keeps a single subscription if this method runs more
                    // than once.
                    circuitsView.View.CurrentChanged -= CircuitsView_CurrentChanged;
                    circuitsView.View.CurrentChanged += CircuitsView_CurrentChanged;
                    // Same remove-then-add pattern, so the filter is attached once.
                    circuitLimitsView.Filter -= CircuitLimitsView_Filter;
                    circuitLimitsView.Filter += CircuitLimitsView_Filter;

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows a limit only when it belongs to the circuit currently selected in the circuits
        /// view. Accepted starts false, so nothing is shown when there is no current circuit or the
        /// item is not a CircuitLimit. Example: if the current circuit has CircuitId 5, a limit
        /// with CircuitId 5 is accepted and one with 7 is hidden.
        /// </summary>
        private void CircuitLimitsView_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = false;
            try
            {
                var circuitsView = this.FindResource("circuitsViewSource") as CollectionViewSource;
                var circuit = circuitsView.View.CurrentItem as Circuit;
                if (circuit != null)
                {
                    var circuitLimit = e.Item as CircuitLimit;
                    if (circuitLimit != null)
                    {
                        if (circuitLimit.CircuitId == circuit.CircuitId)
                        {
                            e.Accepted = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A CollectionViewSource filter is applied again only on refresh, so the limits view is
        /// refreshed each time the selected circuit changes, re-running CircuitLimitsView_Filter.
        /// </summary>
        private void CircuitsView_CurrentChanged(object sender, EventArgs e)
        {
            try
            {
                var circuitLimitsView = this.FindResource("circuitLimitsViewSource") as CollectionViewSource;
                circuitLimitsView.View.Refresh();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Closes with DialogResult false without saving. Tracked changes remain in the context
        /// until it is disposed on Unloaded.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Host.DialogResult = false;
            Host.Close();
            return;
        }

        /// <summary>
        /// The button's Tag carries the circuit of its row. The picker opens at the circuit's
        /// DefaultColorIndex, or at 256 when it has none. A confirmed choice is written to the
        /// tracked entity and reaches the database only through OK.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            Circuit circuit;
            if (btn != null && ((circuit = btn.Tag as Circuit) != null))
            {
                AutoCadColorPicker picker = new AutoCadColorPicker(circuit.DefaultColorIndex ?? 256);
                picker.Owner = Window.GetWindow(this);
                if (picker.ShowDialog() == true)
                {
                    circuit.DefaultColorIndex = picker.SelectedColorIndex;
                }
            }
        }

        /// <summary>
        /// Passes the selected circuits and this same context to BulkEditCircuits, so its edits are
        /// tracked alongside the grid's and saved by OkButton_Click.
        /// </summary>
        private void BulkEditClick(object sender, RoutedEventArgs e)
        {
            List<Circuit> circuits = CircuitsRadGridView.SelectedItems.Cast<Circuit>().ToList();
            // With no selected rows the user is warned and no dialog opens.
            if (!circuits.Any())
            {
                zalrora.Helpers.WindowHelper.ShowMessageBox("Operation could not be done, because no selected any items!", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var editor = new BulkEditCircuits() { SelectedCircuits = circuits, DbContext = _db };
            RadWindow window = new RadWindow()
            {
                Content = editor,
                Header = "Bulk Edit Circuits",
                Width = 750,
                Height = 650,
                ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this)
            };
            editor.Host = window;
            if (window.ShowDialog() == true)
            {
                // Refresh redraws the rows after the bulk editor changed properties on the
                // displayed entities.
                CircuitsRadGridView.Items.Refresh();
            }
        }
        /// <summary>
        /// Validates names, fills missing voltages, then saves every tracked change in one
        /// SaveChanges call.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a null CircuitName blocks saving; an empty string passes. When one is found, it
            // scrolls to row 0 and the column at index 7, shows an error and returns without
            // saving.
            bool isExistCircuitWithEmptyName = _db.Circuits.Local.Any(d => d.CircuitName == null);
            if (isExistCircuitWithEmptyName)
            {
                CircuitsRadGridView.ScrollIndexIntoView(0, CircuitsRadGridView.Columns[7]);
                WindowHelper.ShowMessageBox("Please enter a correct value for required filed 'Name'!", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            // Circuits without a voltage get 20.4 before saving rather than blocking the save.
            bool isExistCircuitWithoutVoltageType = _db.Circuits.Local.Any(d => d.Voltage == null);
            if (isExistCircuitWithoutVoltageType)
            {
                foreach (var circuit in _db.Circuits.Local.Where(d => d.Voltage == null))
                {
                    circuit.Voltage = 20.4M;
                }
            }
            try
            {
                // Commits cells still in edit so their values reach the entities, and
                // DetectChanges makes the context see those changes before SaveChanges runs.
                CircuitsRadGridView.CommitEdit();
                CircuitLimitsRadGridView.CommitEdit();
                _db.ChangeTracker.DetectChanges();
                _db.SaveChanges();
                Host.DialogResult = true;
                Host.Close();
                return;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and the edits stay tracked, so the user can
                // correct them and press OK again.
                WindowHelper.ShowMessageBox(($"Error: Save changes to database failed: {ex.Message}"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

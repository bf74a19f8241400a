/*
 * Lets the user choose which limit types are allowed on a set of selected wire segments, inside a
 * window hosted by a RadWindow. The caller sets SelectedSegmentIds, optionally SelectedDrawingId,
 * and Host. On load the control reads all limit types and segment-type rows from the working
 * database and marks each limit type checked, indeterminate or unchecked by how many selected
 * segments allow it. On save it writes the project settings back, deletes the selected segments'
 * segment-type rows, and recreates one row per fully checked type and selected segment unless the
 * solo checkbox is ticked. It then refreshes the segment filter cache and, when a drawing is
 * given, that drawing's circuits in the cache, and closes the host with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using AlriMex.Assistant.Contract;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using System.Security.Cryptography;
using System.Windows.Data;
using System.Text.Json;
using Serilog;
using zalrora.Settings;
using jalnenex.Data;
using System.Windows.Media.Animation;
using BelveTix;
using Color = System.Windows.Media.Color;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;


namespace zalrora.UI
{
    public partial class WirepathFilters : System.Windows.Controls.UserControl
    {
        #region Propiedades

        private RadWindow? _host;
        /// <summary>
        /// Segments being edited; read by the load handler, so the caller has to fill it before the
        /// control's Loaded event fires. The setter replaces the list reference rather than copying
        /// it.
        /// </summary>
        private List<Guid> _selectedSegmentIds = new();
        /// <summary>
        /// When left at the default, the circuit cache refresh at the end of ButtonSave is skipped.
        /// </summary>
        private Guid _selectedDrawingId = Guid.Empty;
        /// <summary>
        /// Replaced by the current project settings in the load handler. ButtonSave writes whatever
        /// this field holds back as the current settings and persists it, so until the load
        /// succeeds that would be this fresh default instance.
        /// </summary>
        private ProjectSettings _projectSettings = new ProjectSettings();

        public List<Guid> SelectedSegmentIds
        {
            get => _selectedSegmentIds;
            set => _selectedSegmentIds = value;
        }

        public Guid SelectedDrawingId
        {
            get => _selectedDrawingId;
            set => _selectedDrawingId = value;
        }

        public RadWindow Host
        {
            // The null-forgiving getter means Host has to be assigned before ButtonSave reaches
            // its final Close call, or the save ends in a NullReferenceException after the
            // database work is done.
            get => _host!;
            set => _host = value;
        }

        #region Colores y Pinceles

        /// <summary>
        /// The brush properties are registered with a null default and get their values only in the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));




        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(WirepathFilters), new PropertyMetadata(null));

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

        #endregion

        #endregion

        #region Constructor

        public WirepathFilters()
        {
            // The dark preset is loaded first because every brush below reads its colour from the
            // palette.
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);
            MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
            MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
            StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
            AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);

            // The brushes are assigned before InitializeComponent so they already hold values when
            // the XAML loads and binds to them.
            InitializeComponent();

            Loaded += UserControl_Loaded;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Skipped in the designer because it reads project settings and opens the working
        /// database. Any failure is logged and reported to the user.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                bool designerMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);

                if (!designerMode)
                {
                    _projectSettings = zalrora.Settings.SettingsHelper.CurrentProjectSettings;

                    // The collection view resource is the list of limit types that the UI shows;
                    // ButtonSave later reads the same Source back.
                    var cvs = FindResource("ResourceCollectionView") as CollectionViewSource;
                    List<SegmentType> segmentTypes = new List<SegmentType>();
                    List<LimitType> limitTypes = new List<LimitType>();
                    // Both tables are materialised with ToList inside the using block, so the
                    // entities stay usable after the context is disposed.
                    using (var workingDb = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        workingDb.SetContextTimeout(TimeoutType.Long);

                        segmentTypes = workingDb.SegmentTypes.ToList();

                        limitTypes = workingDb.LimitTypes.ToList();
                    }

                    if (cvs != null)
                    {
                        // OrderBy returns a deferred sequence over the same LimitType instances,
                        // so IsChecked changes made through the UI land on the objects ButtonSave
                        // enumerates.
                        cvs.Source = limitTypes
                                           .OrderBy(rt => rt.TypeId);
                    }
                    // Rows are restricted to the selected segments and grouped by segment, so each
                    // group stands for one segment and duplicate rows of a type on one segment
                    // count once.
                    var listSegmentTypesGroped = segmentTypes
                        .Where(Predicate)
                        .GroupBy(x => x.SegmentId)
                        .ToList(); // Convertir a lista

                    foreach (var rt in limitTypes)
                    {
                        // Example with three distinct selected segments: a type allowed in all
                        // three groups counts 3 and is checked, one allowed in a single group
                        // counts 1 and is indeterminate, and one found in no group counts 0. With
                        // an empty selection the filter leaves no groups, so every type ends
                        // unchecked.
                        var countTypes = listSegmentTypesGroped
                                                        .Count(x => x.Any(t => t.AllowedTypeId == rt.TypeId));
                        // Counts how many selected segments allow this type: all of them gives
                        // checked, some but not all gives the indeterminate state, none gives
                        // unchecked.
                        if (countTypes > 0 && countTypes >= SelectedSegmentIds.Distinct().Count())
                        {
                            rt.IsChecked = true;
                        }
                        else if (countTypes > 0)
                        {
                            rt.IsChecked = null;
                        }
                        else
                        {
                            rt.IsChecked = false;
                        }
                    }

                    // Only fully checked types count here. If every type is indeterminate or
                    // unchecked, the solo checkbox starts ticked.
                    CheckBoxSolo.IsChecked = !limitTypes.Any(x => x.IsChecked == true);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a warning; the control stays open with whatever
                // state was set before the exception.
                Serilog.Log.Error(ex, "WirepathFilters load error: {Message}", ex.Message);
                MessageBox.Show("Error al cargar configuración:" + Environment.NewLine + Environment.NewLine + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If ButtonSave throws, Host.Close is never reached and the window stays open.
                // Deletes already sent by ExecuteDelete are not rolled back.
                ButtonSave();

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "SaveRelayColumnWiring button click error: {Message}", ex.Message);
                MessageBox.Show("Error al guardar configuración:" + Environment.NewLine + Environment.NewLine + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ButtonSave()
        {
            // The settings object taken in the load handler becomes the current one and is saved
            // before any database work starts.
            zalrora.Settings.SettingsHelper.CurrentProjectSettings = _projectSettings;
            zalrora.Settings.SettingsHelper.SaveProjectSettings(_projectSettings);


            var cvs = FindResource("ResourceCollectionView") as CollectionViewSource;
            if (cvs != null)
            {
                // The cast matches the ordered sequence that the load handler assigned to Source.
                var items = (IOrderedEnumerable<LimitType>)cvs.Source;


                using (var workingDb = new WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    //Long datatabse because the action is time-consuming
                    workingDb.SetContextTimeout(TimeoutType.Long);

                    //Conjunto de restricciones que agregar

                    var segmentTypes = new List<SegmentType>();

                    // In both branches every segment-type row of the selected segments is deleted
                    // first. ExecuteDelete runs at once against the database, outside SaveChanges.
                    if (CheckBoxSolo.IsChecked != true)
                    {
                        //Borramos todo y recreamos los segmentos seleccionados
                        DoDeleteSegmentTypesById(workingDb, null);

                        //Cargamos la lista de segmentos
                        var conductorSegmentTables = GetListSegmentTables(workingDb);

                        foreach (var drawbox in items)
                        {
                            // Only IsChecked == true counts. An indeterminate type is dropped from
                            // all selected segments unless the user checks it fully.
                            if (drawbox.IsChecked == true)
                            {
                                foreach (var conductorSegmentTable in conductorSegmentTables)
                                {

                                    // One row is added per checked type and selected segment
                                    // table. For example, 2 checked types and 3 segment tables
                                    // give 6 new rows, each with a new SegmentTypeId.
                                    segmentTypes.Add(new SegmentType()
                                    {
                                        AllowedTypeId = drawbox.TypeId,
                                        SegmentId = conductorSegmentTable.SegmentId,
                                        SegmentTypeId = Guid.NewGuid(),
                                        EntityHandle = conductorSegmentTable.EntityHandle,
                                        DrawingId = conductorSegmentTable.DrawingId,
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        //Borramos todo
                        DoDeleteSegmentTypesById(workingDb, null);
                    }

                    // SaveChanges is skipped when nothing was added, for example when the solo
                    // checkbox is ticked. The deletes above have already been applied either way.
                    if (segmentTypes.Any())
                    {
                        workingDb.SegmentTypes.AddRange(segmentTypes);
                        workingDb.SaveChanges();
                    }

                    // Update all in the cached
                    ProjectCache? context = ServiceLocator.GetService<ProjectCache>();
                    // The cache is refreshed only if a ProjectCache service is registered, and it
                    // receives a copy of the selection.
                    context?.ReloadSegmentFilters(workingDb, SelectedSegmentIds.ToList());

                    if (SelectedSegmentIds.Any())
                    {
                        //Obtener el ID de los dibujos que se refieran a los importdwgcircuitos y actualizar los circuits
                        if (SelectedDrawingId != Guid.Empty)
                        {
                            CacheInvalidationService? cacheInvalidationService = ServiceLocator.GetService<CacheInvalidationService>();
                            if (cacheInvalidationService != null)
                            {
                                // Collects each circuit that has a device in the selected drawing
                                // once, so the cache reloads every affected circuit a single time.
                                List<Guid> circuits = workingDb.CircuitDevices
                                .Where(x => x.DrawingId == SelectedDrawingId)
                                .Select(x => x.CircuitId)
                                .Distinct()
                                .ToList();

                                cacheInvalidationService.ReloadCircuits(workingDb, circuits);
                            }
                        }
                    }
                }
            }
            // Setting DialogResult to true before closing tells the window's owner that the save
            // completed.
            Host.DialogResult = true;
            Host.Close();
        }

        private List<SegmentTable> GetListSegmentTables(WorkingDbModel workingDb)
        {
            // An empty selection returns an empty list without querying, so no rows get recreated.
            // The Contains call filters the segment tables by the selected ids in the query
            // itself.
            if (SelectedSegmentIds.Any())
            {
                return workingDb.SegmentTables.Where(x => SelectedSegmentIds.Contains(x.SegmentId)).ToList();
            }
            else
            {
                return new List<SegmentTable>();
            }
        }

        private void DoDeleteSegmentTypesById(WorkingDbModel workingDb, Guid? limitTypeId)
        {
            // With no selected segments nothing is deleted. Rows whose SegmentId is null are never
            // matched.
            if (SelectedSegmentIds.Any())
            {
                // With a type id only that type's rows are removed from the selected segments;
                // ButtonSave always passes null, which removes all of their types.
                if (limitTypeId.HasValue)
                {
                    workingDb.SegmentTypes
                        .Where(x => x.SegmentId != null &&
                                   SelectedSegmentIds.Contains(x.SegmentId.Value) &&
                                   x.AllowedTypeId == limitTypeId.Value)
                        .ExecuteDelete();
                }
                else
                {
                    // Mismo filtro pero sin restricción de AllowedTypeId
                    workingDb.SegmentTypes
                        .Where(x => x.SegmentId != null &&
                                   SelectedSegmentIds.Contains(x.SegmentId.Value))
                        .ExecuteDelete();
                }
            }
        }
        #endregion

        private bool Predicate(SegmentType segmentType)
        {
            // Used by the load handler to keep only rows that belong to the selected segments; a
            // null SegmentId is compared as the Guid default value.
            return this.SelectedSegmentIds.Contains(segmentType.SegmentId.GetValueOrDefault());
        }
    }
}

/*
 * The control shows the project's drawings as a tree and fills each drawing node's entity children
 * from the working database only when that node is expanded. The constructor builds the palette
 * brushes, subscribes to the global EventsHelper events and attaches the tree's load-on-demand
 * handler. A project status change or an update request rebuilds the top-level drawing list from a
 * fresh context and assigns it to the "DrawingCollectionView" resource. Expanding a drawing
 * queries its entities and pairs them with cached device validations. Most toolbar buttons only
 * raise EventsHelper events, and tree selection writes the drawing id into a static property that
 * all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Threading.Tasks;
using Telerik.Windows.Controls;
using jalnenex.projectdb;
using jalnenex.Validation;
using zalrora.UI.Events;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using SytaRa.DependencyInjection;
using Serilog;
using System.Linq.Expressions;
using jalnenex.workingdb;
using jalnenex.Data;
using Microsoft.EntityFrameworkCore;
using IEnumerable = System.Collections.IEnumerable;
using Expression = System.Linq.Expressions.Expression;
using zalrora.Runtime;

namespace zalrora.UI
{
    /// <summary>
    /// Interaction logic for ProjectTree.xaml
    /// </summary>
    public partial class ProjectTree : UserControl
    {
        #region Brushes

        /// <summary>
        /// These brush properties are registered without metadata, so each one is null until the
        /// constructor fills it from the loaded GreenPalette preset.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush AlternativeBrush
        {
            get => (SolidColorBrush)GetValue(AlternativeBrushProperty);
            set => SetValue(AlternativeBrushProperty, value);
        }

        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush AccentHighBrush
        {
            get => (SolidColorBrush)GetValue(AccentHighBrushProperty);
            set => SetValue(AccentHighBrushProperty, value);
        }


        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush AccentLowBrush
        {
            get => (SolidColorBrush)GetValue(AccentLowBrushProperty);
            set => SetValue(AccentLowBrushProperty, value);
        }

        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush MarkerBrush
        {
            get => (SolidColorBrush)GetValue(MarkerBrushProperty);
            set => SetValue(MarkerBrushProperty, value);
        }


        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush MainBrush
        {
            get => (SolidColorBrush)GetValue(MainBrushProperty);
            set => SetValue(MainBrushProperty, value);
        }


        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush PrimaryBrush
        {
            get => (SolidColorBrush)GetValue(PrimaryBrushProperty);
            set => SetValue(PrimaryBrushProperty, value);
        }

        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(ProjectTree));
        public SolidColorBrush StrongBrush
        {
            get => (SolidColorBrush)GetValue(StrongBrushProperty);
            set => SetValue(StrongBrushProperty, value);
        }

        #endregion

        /// <summary>
        /// ProjectPath has no default value and no change callback, so setting it has no side
        /// effect here; the status-change handler sets it just before rebuilding the tree.
        /// </summary>
        public static readonly DependencyProperty ProjectPathProperty =
            DependencyProperty.Register("ProjectPath", typeof(string), typeof(ProjectTree));

        #region Private Methods

        /// <summary>
        /// Runs when a tree node is expanded. Only drawing nodes load children; for any other node,
        /// load-on-demand is switched off so it stops offering to expand.
        /// </summary>
        private async void ProjectTreeView_LoadOnDemand(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (e.OriginalSource is RadTreeViewItem item)
            {
                if (item.Item is ProjectTreeDrawingItem drawingItem)
                {
                    // Each expansion opens its own short-lived context on the default working
                    // database, and the using declaration disposes it when the handler ends.
                    using var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
                    DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Import);
                    try
                    {
                        // The query only reads data, so change detection is turned off; together
                        // with AsNoTracking below, no entity state is kept.
                        context.ChangeTracker.AutoDetectChangesEnabled = false;

                        // The `as` cast gives null when the registered provider is not a
                        // ProjectCache. In that case validations fall back to an empty list and
                        // every item gets a null ProjectCache.
                        var projectCache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;

                        // The projection pulls only the columns the tree items need. DeviceTable
                        // is null for an entity with no device, so that item's BlockImage stays
                        // null.
                        var entities = await context.EntitiesTables
                            .Where(x => x.DrawingId == drawingItem.DrawingId)
                            .Select(x => new
                            {
                                x.DrawingId,
                                x.EntityHandle,
                                x.DeviceId,
                                DeviceTable = x.DeviceTable != null
                                    ? new { x.DeviceTable.DefaultBlockDefinition_BlockId.BlockImage }
                                    : null
                            })
                            .AsNoTracking()
                            .ToListAsync();

                        var validations = projectCache?.DeviceValidation.GetAllDeviceValidations(drawingItem.DrawingId)
                                          ?? new List<DeviceValidationData>();
                        // The key is the (DrawingId, EntityHandle) pair. ToDictionary throws on a
                        // duplicate pair, and that exception lands in the catch below, leaving the
                        // node's children unchanged.
                        var validationLookup = validations.ToDictionary(v => (v.DrawingId, v.EntityHandle), v => v);

                        drawingItem.DrawingEntityItems = entities
                            .Select(x =>
                            {
                                // When no validation matches the pair, TryGetValue leaves
                                // validation null and the item is built without one.
                                validationLookup.TryGetValue((x.DrawingId, x.EntityHandle), out var validation);
                                return new ProjectTreeEntityItem
                                {
                                    DrawingId = x.DrawingId,
                                    EntityHandle = x.EntityHandle,
                                    DeviceId = x.DeviceId,
                                    BlockImage = x.DeviceTable?.BlockImage,
                                    Validation = validation,
                                    ProjectCache = projectCache
                                };
                            })
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, so the expanded node keeps whatever
                        // children it had before.
                        Log.Error(ex, "Error loading entities for drawing {DrawingId} in ProjectTree.", drawingItem.DrawingId);
                    }
                }
                else
                {
                    item.IsLoadOnDemandEnabled = false;
                }
            }
        }

        /// <summary>
        /// This is an async void handler, so the code that raised the event carries on without
        /// waiting for the refresh.
        /// </summary>
        private async void EventsHelper_ControlUpdateRequiredEvent()
        {
            await RefreshDrawingItems();
        }

        /// <summary>
        /// The path is stored first so that it is already set when the refresh runs.
        /// </summary>
        private async void ProjectHelper_ProjectStatusChangeEvent(string projectPath)
        {
            this.ProjectPath = projectPath;
            await RefreshDrawingItems();
        }

        /// <summary>
        /// Rebuilds the top-level drawing list. The inner try covers database and resource work
        /// inside the context's lifetime, and the outer try catches anything else, so no exception
        /// leaves this method.
        /// </summary>
        private async Task RefreshDrawingItems()
        {
            try
            {
                // Awaiting an empty dispatcher operation waits until the dispatcher has worked
                // through the operations queued ahead of it at normal priority, before the
                // database work starts.
                await Dispatcher.InvokeAsync(() => { });

                using (var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
                {
                    DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Import);
                    try
                    {
                        context.ChangeTracker.AutoDetectChangesEnabled = false;

                        // LoadAsync fills Drawings.Local with every drawing row, and the tree
                        // items are then built from that in-memory set.
                        await context.Drawings.LoadAsync();

                        //Update the Project Tree control.
                        var wrappedSource = context.Drawings
                            .Local
                            .Select(x => new ProjectTreeDrawingItem(x))
                            .ToList();

                        // FindResource throws if the key is missing, and the inner catch logs
                        // that; the null check covers a resource of another type.
                        CollectionViewSource collectionViewSource = FindResource("DrawingCollectionView") as CollectionViewSource;
                        if (collectionViewSource != null)
                        {
                            // Invoke is synchronous and runs the assignment on the UI thread,
                            // inline if the caller is already on it.
                            Dispatcher.Invoke(() =>
                            {
                                // The source is a materialised list built from Local before the
                                // context is disposed, so the view can enumerate it at any time.
                                collectionViewSource.Source = wrappedSource;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        var err = ex;
                        Log.Error(err, "Error caught in ProjectTree.RefreshDrawingItems.");
                    }
                }

                // A second empty dispatcher await waits for the work queued by the source change
                // before the method completes.
                await Dispatcher.InvokeAsync(() => { });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception caught in ProjectTree.RefreshDrawingItems.");
            }
        }


        #endregion

        public ProjectTree()
        {
            // The preset has to be loaded before the palette colours are read. The brushes are set
            // before InitializeComponent so the XAML sees them as soon as it loads.
            Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);
            MarkerBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
            MainBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
            StrongBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
            AccentLowBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
            AlternativeBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
            InitializeComponent();
            // Both subscriptions are to static events, so these handlers keep this control
            // referenced through EventsHelper.
            EventsHelper.ControlUpdateRequiredEvent += EventsHelper_ControlUpdateRequiredEvent;
            EventsHelper.ProjectStatusChangeEvent += ProjectHelper_ProjectStatusChangeEvent;
            this.Loaded += ProjectTree_Loaded;
            // Only drawing nodes load children on expansion; see the load-on-demand handler above.
            ProjectTreeView.LoadOnDemand += ProjectTreeView_LoadOnDemand;
        }

        private async void ProjectTree_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public string ProjectPath
        {
            get => (string)this.GetValue(ProjectPathProperty);
            set => this.SetValue(ProjectPathProperty, value);
        }

        #region UI Event Handlers


        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnCreateProjectClickEvent();
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnSaveProjectClickEvent();
        }

        private void UpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnUpdateProjectClickEvent();
        }

        private void EditProjectPropertiesButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnEditProjectPropertiesClickEvent();
        }

        private void AddDrawingButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnAddDrawingClickEvent();
        }

        /// <summary>
        /// Removal applies only when a drawing node is selected; an entity node or no selection
        /// does nothing.
        /// </summary>
        private void RemoveDrawingButton_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = ProjectTreeView.SelectedItem as ProjectTreeDrawingItem;
            if (selected != null)
            {
                EventsHelper.OnRemoveDrawingClickEvent(selected.DrawingId);
            }
        }

        /// <summary>
        /// Validates every drawing in the current project folder, and the progress callback ignores
        /// its reports. The update event is raised whether validation succeeded or failed, and
        /// through the handler above it rebuilds the drawing list.
        /// </summary>
        private async void RefreshTreeButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var progress = new Progress<jalnenex.Validation.DrawingValidationHelper.ValidationProgress>(p =>
                {
                });

                await jalnenex.Validation.DrawingValidationHelper.ValidateProjectFolderDrawingsAsync(progress, Project.CurrentProjectFolder);

            }
            catch (Exception err)
            {
                Log.Error(err, "Exception caught in ProjectTree.RefreshTreeButton_OnClick");
            }

            EventsHelper.RaiseControlUpdateRequiredEvent();
        }

        /// <summary>
        /// A drawing node sends its id with a null handle, while an entity node sends both its
        /// drawing id and its entity handle.
        /// </summary>
        private void ProjectTreeView_OnItemDoubleClick(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var drawingItem = ProjectTreeView.SelectedItem as ProjectTreeDrawingItem;
            if (drawingItem != null)
            {
                EventsHelper.RaiseProjectTreeDoubleClickEvent(drawingItem.DrawingId, null);
            }

            var entityItem = ProjectTreeView.SelectedItem as ProjectTreeEntityItem;
            if (entityItem != null)
            {
                EventsHelper.RaiseProjectTreeDoubleClickEvent(entityItem.DrawingId, entityItem.EntityHandle);
            }
        }

        #endregion

        private void OpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnOpenProjectClickEvent();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            EventsHelper.OnCloseProjectClickEvent();
        }

        /// <summary>
        /// This is static, so every ProjectTree instance writes to the same value and the last
        /// selection made wins.
        /// </summary>
        public static Guid? SelectedProjectTreeDrawing { get; set; }

        /// <summary>
        /// The value becomes null when the selection is an entity node or nothing at all, not only
        /// when selection is cleared.
        /// </summary>
        private void ProjectTreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ProjectTreeView.SelectedItem as ProjectTreeDrawingItem;
            if (selected != null)
            {
                SelectedProjectTreeDrawing = selected.DrawingId;
            }
            else
                SelectedProjectTreeDrawing = null;
        }

    }
}

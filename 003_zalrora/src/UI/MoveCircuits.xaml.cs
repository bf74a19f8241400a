/*
 * A WPF user control for moving the devices of one circuit into another compatible circuit. When
 * the control loads, Load_Window reads the working-database tables and fills the source tree with
 * entities that own a circuit. Selecting a Circuit in that tree asks the database for compatible
 * circuit ids, groups those circuits under the entities that own them, and fills the destination
 * tree. Confirm needs a Circuit on the left and a CompatibleCircuit on the right; it records both
 * circuits' device handles, calls MoveCircuitDevice, reloads the source tree, clears the
 * destination tree and reports success through Host. Each step opens and disposes its own
 * WorkingDbModel, and any exception is logged and not rethrown.
 */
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
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Telerik.Windows;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls;
using jalnenex.Data;
using zalrora.Settings;

namespace zalrora.UI
{
    /// <summary>
    /// MoveCircuits.xaml 的交互逻辑
    /// </summary>
    public partial class MoveCircuits : UserControl
    {
        /// <summary>
        /// The RadWindow that hosts this control. bt_confirm_Click sets its DialogResult to true
        /// after a move, so the caller must assign it before the user can confirm.
        /// </summary>
        private RadWindow host;
        public RadWindow Host { get => host; set => host = value; }

        private List<Circuit> selectCircuits;
        public List<Circuit> SelectCircuits { get => selectCircuits; set => selectCircuits = value; }

        private Guid dwgGuid;
        public Guid DwgGuid { get => dwgGuid; set => dwgGuid = value; }
        /// <summary>
        /// Bindable flag that defaults to false; as a dependency property it can be set or bound
        /// from XAML.
        /// </summary>
        public static readonly DependencyProperty IsRiserBySelectionProperty = DependencyProperty.Register("IsRiserBySelection", typeof(bool), typeof(MoveCircuits), new PropertyMetadata(false));
        public bool IsRiserBySelection
        {
            get { return (bool)GetValue(IsRiserBySelectionProperty); }
            set { SetValue(IsRiserBySelectionProperty, value); }
        }

      
        /// <summary>
        /// Like the other brush properties, this starts as null and is filled by the constructor
        /// from the Telerik Green palette.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register("AlternativeBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

      

        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register("SelectedBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
           new PropertyMetadata(null));
        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }
      
        /// <summary>
        /// The palette preset is loaded before any colour is read, so every brush takes its colour
        /// from the Dark variation. The brushes are assigned before InitializeComponent, so XAML
        /// that binds to them finds values already set.
        /// </summary>
        public MoveCircuits()
        {
            // LoadPreset is a static call, so it changes the shared Green palette for the whole
            // application, not only for this control.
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

            // Data loading waits for Loaded so the trees and XAML resources exist. Loaded fires
            // again if the control is re-added to the visual tree, and each time the source tree
            // is reloaded.
            this.Loaded += MoveCircuits_Loaded;
            this.SelectCircuits = new List<Circuit>();
        }

        /// <summary>
        /// Each of the three data handlers reassigns this from
        /// SettingsHelper.CurrentProjectSettings, so it holds the settings as they were at the most
        /// recent action.
        /// </summary>
        public static readonly DependencyProperty ProjectSettingsProperty = DependencyProperty.Register("ProjectSettings", typeof(ProjectSettings), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public ProjectSettings ProjectSettings
        {
            get { return (ProjectSettings)GetValue(ProjectSettingsProperty); }
            set { SetValue(ProjectSettingsProperty, value); }
        }

        private void MoveCircuits_Loaded(object sender, RoutedEventArgs e)
        {
            Load_Window();
        }

        /// <summary>
        /// Rebuilds the source tree from scratch. It runs on Loaded and again after a successful
        /// move, so the tree reflects the moved devices.
        /// </summary>
        private void Load_Window()
        {
            try
            {
                // In the XAML designer the database is skipped entirely and the tree stays empty.
                bool isInDesignMode = DesignerProperties.GetIsInDesignMode(this);
                if (!isInDesignMode)
                {
                    ProjectSettings = SettingsHelper.CurrentProjectSettings;
                    // FindResource throws when the key is missing, and that exception lands in the
                    // catch below. The "as" cast only turns a resource of the wrong type into
                    // null.
                    var projectCircuitViewSource = FindResource("projectCircuitViewSource") as CollectionViewSource;
                    // Every related table is loaded into one context. EF Core can then link
                    // navigation properties (entity to circuits, circuit to devices, device table
                    // to block definition) before the context is disposed, and the bound tree
                    // walks those links afterwards.
                    using (WorkingDbModel newCtx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        #region 从工作数据库中有关电路的表中查询出本项目所有的回路及其回路内器件，以便后续操作
                        // A long timeout is set because whole tables are loaded, not filtered
                        // rows.
                        newCtx.SetContextTimeout(TimeoutType.Long);
                        newCtx.EntitiesTables.Load();
                        newCtx.Circuits.Load();
                        newCtx.CircuitDevices.Load();
                        newCtx.DeviceTables.Include(c => c.DefaultBlockDefinition_BlockId).Load();
                        newCtx.LimitTypes.Load();
                        #endregion

                        if (projectCircuitViewSource != null)
                        {
                            // Only entities with a CircuitId are shown. They are sorted by floor
                            // number descending, then drawing name, then panel name; for example,
                            // floor 3 comes before floor 1, and two entities on floor 3 are
                            // ordered by drawing name.
                            projectCircuitViewSource.Source = (from p in newCtx.EntitiesTables.Local.ToObservableCollection()
                                                               where p.CircuitId != null
                                                               orderby p.FloorNo descending, p.DrawingName, p.PanelName
                                                               select p).AsEnumerable();
                        }
                        // Expands every node after rebinding so the user sees circuits without
                        // opening each entity.
                        this.sourceTreeViewer.ExpandAll();
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the exception is only logged, and the tree keeps whatever Source it
                // had before.
                Log.Error(ex, "MoveCircuits.Load_Window");
            }
        }

        public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register("AccentHighBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register("AccentLowBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register("MarkerBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register("MainBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register("PrimaryBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register("StrongBrush", typeof(SolidColorBrush), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        public static readonly DependencyProperty DestinationCircuitsProperty = DependencyProperty.Register("DestinationCircuits", typeof(IOrderedEnumerable<Circuit>), typeof(MoveCircuits),
            new PropertyMetadata(null));
        public IOrderedEnumerable<Circuit> DestinationCircuits
        {
            get { return (IOrderedEnumerable<Circuit>)GetValue(DestinationCircuitsProperty); }
            set { SetValue(DestinationCircuitsProperty, value); }
        }
        private Guid currentDrawingId;
        public Guid CurrentDrawingId { get => currentDrawingId; set => currentDrawingId = value; }
        private string currentEntityHandle;
        public string CurrentEntityHandle { get => currentEntityHandle; set => currentEntityHandle = value; }
        /// <summary>
        /// Each confirm appends to this list and nothing here clears it. Handles from earlier moves
        /// therefore remain, and a handle found in both the source and destination circuits is
        /// added twice.
        /// </summary>
        private List<string> handleList = new();
        public List<string> HandleList { get => handleList; set => handleList = value; }

        private void bt_cancel_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Both a Circuit in the source tree and a CompatibleCircuit in the destination tree must
        /// be selected; otherwise the click does nothing and shows no message.
        /// </summary>
        private void bt_confirm_Click(object sender, RoutedEventArgs e)
        {
            if(this.sourceTreeViewer.SelectedItem is Circuit source)
            {
                if(this.objectTreeViewer.SelectedItem is CompatibleCircuit destination)
                {
                    try
                    {
                        this.ProjectSettings = SettingsHelper.CurrentProjectSettings;
                        using (WorkingDbModel newCtx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                        {

                            newCtx.SetContextTimeout(TimeoutType.Long);
                            // Handles are read before MoveCircuitDevice runs, so they reflect each
                            // circuit's devices as they stood before the move. Distinct removes
                            // repeats within one circuit only, not across the two.
                            var sourceHandles = newCtx.CircuitDevices.Where(c => c.CircuitId == source.CircuitId)?.Select(d => d.EntityHandle).Distinct().ToList();
                            HandleList.AddRange(sourceHandles);
                            var destinationHandles = newCtx.CircuitDevices.Where(c => c.CircuitId == destination.CircuitId)?.Select(d => d.EntityHandle).Distinct().ToList();
                            HandleList.AddRange(destinationHandles);

                            // The move runs in this context, and Load_Window then reloads the
                            // source tree through a separate new context.
                            newCtx.MoveCircuitDevice(source.CircuitId, destination.CircuitId);
                            Load_Window();

                            this.tb_sum.Text = $"查询条件：【摄像头】系统内支持由【{source.DisplayName}】重设到【{destination.DisplayName}】的回路如下：";
                            // The destination tree is cleared because its compatible circuits were
                            // computed for the previous source selection.
                            if (FindResource("disCircuitViewSource") is CollectionViewSource disCircuitViewSource)
                            {
                                disCircuitViewSource.Source = null;
                            }
                            // Tells the window's owner that a move completed; if an earlier step
                            // throws, this line is not reached.
                            this.Host.DialogResult = true;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Handles appended to HandleList before a failure stay in the list even
                        // though the move may not have happened.
                        Log.Error(ex, "设备切换 数据切换");
                    }
                }
            }
        }
       
        /// <summary>
        /// Fills the destination tree with the circuits that the selected source circuit can move
        /// into. Selections that are not a Circuit, such as entity rows, do nothing.
        /// </summary>
        private void sourceTreeViewer_Selected(object sender, RadRoutedEventArgs e)
        {
            if (this.sourceTreeViewer.SelectedItem is Circuit circuit)
            {
                try
                {
                    this.ProjectSettings = SettingsHelper.CurrentProjectSettings;
                    var disCircuitViewSource = FindResource("disCircuitViewSource") as CollectionViewSource;
                    using (WorkingDbModel newCtx = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                    {
                        //⑴使用空间查询获取符合条件的冗余，其条件为：回路类型与源回路一致、回路内器件类型与源回路一致、未设用保留至更新表、本项目　

                        newCtx.SetContextTimeout(TimeoutType.Long);

                        // The compatible ids come from the database before any table is loaded.
                        // They are checked twice below: once to find the owning entities and again
                        // to filter each entity's circuits.
                        var sourceIdsInSpace = newCtx.GetCompatibleCircuitIds(circuit.CircuitId);

                        #region 从工作数据库中有关电路的表中查询出本项目所有的回路及其回路内器件，以便后续操作
                        newCtx.EntitiesTables.Load();
                        newCtx.Circuits.Load();
                        newCtx.CircuitDevices.Load();
                        newCtx.DeviceTables.Include(c => c.DefaultBlockDefinition_BlockId).Load();
                        newCtx.LimitTypes.Load();
                        #endregion

                        // Maps each compatible circuit to the entity that owns it. Distinct
                        // collapses repeats, so if circuits A and B both belong to entity E, E
                        // appears once and both circuits end up under it.
                        var entities = (from i in newCtx.Circuits.Local
                                        where sourceIdsInSpace.Contains(i.CircuitId)
                                        select i.EntitiesTable)
                                        .Distinct()
                                        .ToList();

                        List<CompatibleOrigin> origins = new List<CompatibleOrigin>();
                        foreach (var entity in entities)
                        {
                            CompatibleOrigin origin = new CompatibleOrigin();

                            // Reads the device table and its block definition through navigation
                            // properties, which are filled by the Include of
                            // DefaultBlockDefinition_BlockId in the loads above.
                            origin.BlockImage = entity.DeviceTable.DefaultBlockDefinition_BlockId.BlockImage;
                            origin.DrawingId = entity.DrawingId;
                            origin.EntityHandle = entity.EntityHandle;
                            origin.PanelName = entity.PanelName;
                            origin.PartTypeId = entity.DeviceTable.PartTypeId;
                            origin.PartNo = entity.DeviceTable.PartNo;

                            //CompatibleCircuitList
                            List<CompatibleCircuit> circuits = new List<CompatibleCircuit>();
                            // An entity may own circuits that are not compatible, so every
                            // attached circuit is checked again rather than taken as is.
                            foreach (var attachedCircuit in entity.Circuits)
                            {
                                //②已经关联至冗余，且回路内的器件能够替换
                                bool isCompatibleCircuit = sourceIdsInSpace.Contains(attachedCircuit.CircuitId) && attachedCircuit.CircuitDevices.All(d => d.LimitType != ReplaceLimit.CannotReplace);
                                if (isCompatibleCircuit)
                                {
                                    circuits.Add(new CompatibleCircuit
                                    {
                                        CircuitId = attachedCircuit.CircuitId,
                                        DisplayName = attachedCircuit.DisplayName
                                    });
                                }
                            }

                            //同一个参照下有关多个回路时，按照回路名称排序
                            origin.CompatibleCircuitList = circuits
                                .OrderBy(c => c.DisplayName)
                                .ToList();

                            // The entity is added even if none of its circuits passed the filter,
                            // in which case it shows with an empty child list.
                            origins.Add(origin);
                        }

                        if (disCircuitViewSource != null)
                        {
                            // Entities are sorted by PartTypeId descending, then part number, then
                            // panel name. The query is deferred and runs when the view enumerates
                            // it.
                            disCircuitViewSource.Source = from p in origins
                                                          orderby p.PartTypeId descending, p.PartNo, p.PanelName
                                                          select p;
                        }
                        // Expands every entity so its compatible circuits are visible for
                        // selection at once.
                        this.objectTreeViewer.ExpandAll();
                    }
                }
                catch (Exception ex)
                {
                    // On failure the exception is logged, and the destination tree keeps the
                    // results from the previous selection.
                    Serilog.Log.Error(ex, "MoveCircuits.sourceTreeViewer_Selected");
                }
            }

        }
    }
}

/*
 * Dialog content that lists device rows from the working database and returns the one the user
 * picks. The constructor loads the Dark preset of the Telerik Green palette and copies its colors
 * into eight brush dependency properties before the markup is built. When the control loads,
 * device rows with part type 0 or 1 and several lookup tables are read into a short-lived database
 * context, and the loaded rows are handed to the DeviceTableDataSource collection view. The Insert
 * handler stores the selected row's DeviceId in SelectedDeviceGuid and closes the Host window with
 * a true result, so whoever shows the dialog must set Host first.
 */
using Telerik.Windows.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using jalnenex.workingdb;
using jalnenex.Data;
using Microsoft.EntityFrameworkCore;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;
using zalrora.Helpers;

namespace zalrora.UI
{
    public partial class AttributeViewer : System.Windows.Controls.UserControl
    {
        // Host window reference
        private RadWindow _hostWindow;

        /// <summary>
        /// The preset is loaded first so the palette reads below return Dark colors. Each brush is
        /// built from a Color value, so it keeps that color even if the palette changes later.
        /// </summary>
        public AttributeViewer()
        {
            // 设置主题颜色 - 必须在InitializeComponent之前设置
            Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Dark);
            this.MarkerBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
            this.PrimaryBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
            this.MainBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
            this.StrongBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
            this.AccentLowBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
            this.AccentHighBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
            this.SelectedBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
            // This is the last of the eight brush assignments, so none of the brush properties
            // keeps the null default from its registration.
            this.AlternativeBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
            
            // This runs after all eight brushes are set, so the markup objects are created while
            // the properties already hold palette colors.
            InitializeComponent();
            
            // Loaded event for initializing data
            this.Loaded += AttributeViewer_Loaded;
        }

        #region Dependency Properties
        /// <summary>
        /// Each brush property is registered with AttributeViewer as owner and a null default.
        /// SetValue rejects any value that is not a SolidColorBrush, so the casts in the wrapper
        /// getters below hold.
        /// </summary>
        public static readonly System.Windows.DependencyProperty AlternativeBrushProperty = System.Windows.DependencyProperty.Register(
                "AlternativeBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty SelectedBrushProperty = System.Windows.DependencyProperty.Register(
                "SelectedBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty AccentHighBrushProperty = System.Windows.DependencyProperty.Register(
                "AccentHighBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty AccentLowBrushProperty = System.Windows.DependencyProperty.Register(
                "AccentLowBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty MarkerBrushProperty = System.Windows.DependencyProperty.Register(
                "MarkerBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty MainBrushProperty = System.Windows.DependencyProperty.Register(
                "MainBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty PrimaryBrushProperty = System.Windows.DependencyProperty.Register(
                "PrimaryBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        public static readonly System.Windows.DependencyProperty StrongBrushProperty = System.Windows.DependencyProperty.Register(
                "StrongBrush", typeof(System.Windows.Media.SolidColorBrush), typeof(AttributeViewer), new System.Windows.PropertyMetadata(null));
        #endregion

        #region Public Properties
        
        /// <summary>
        /// Gets or sets the host RadWindow for this viewer
        /// </summary>
        public RadWindow Host { get => _hostWindow; set => _hostWindow = value; }
        #endregion

        #region Theme Color Properties
        
        /// <summary>
        /// Alternative brush color (from Telerik AlternativeColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush AlternativeBrush
        {
            get
            {
                // GetValue returns the effective value, so a binding, a style or a SetValue call
                // made directly on AlternativeBrushProperty is seen here as well.
                return (System.Windows.Media.SolidColorBrush)GetValue(AlternativeBrushProperty);
            }
            set { SetValue(AlternativeBrushProperty, value); }
        }
        
        /// <summary>
        /// Selected brush color (from Telerik SelectedColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush SelectedBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(SelectedBrushProperty);
            }
            set { SetValue(SelectedBrushProperty, value); }
        }
        
        /// <summary>
        /// This runs on every Loaded event, so a control that is unloaded and loaded again queries
        /// the database again and replaces the view's source.
        /// </summary>
        private void AttributeViewer_Loaded(object? sender, RoutedEventArgs e)
        {
            // FindResource throws when the key is not found. That error, or any database failure,
            // lands in the catch below and ends loading, and the view's source stays as it was.
            try
            {
                // Skip if in design mode
                if (DesignerProperties.GetIsInDesignMode(this)) return;
                
                // 直接使用 Resources 中已定义的 CollectionViewSource
                var dataSource = this.FindResource("DeviceTableDataSource") as CollectionViewSource;
                
                // The context is disposed when this block ends, so the grid works only with
                // entities loaded here, and nothing can be queried or saved through this context
                // afterward.
                using (var context = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    // Applies the Default timeout setting to this context before any query runs.
                    DatabaseTimeoutConfig.SetContextTimeout(context, TimeoutType.Default);
                    // Change detection is off because the rows are only read for display. The
                    // entities are still tracked, and tracking is what puts them in Local below.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;
                    
                    // Load DeviceTables with part type 0 or 1
                    context.DeviceTables.Where(x => x.PartTypeId == 0 || x.PartTypeId == 1).Load();
                    
                    // Load related entities for FK displays
                    context.DefaultBlockDefinitions.Load();
                    // Loading these lookup tables into the same context lets EF Core fix up
                    // navigations between tracked entities, where the model defines them. Related
                    // names can then be shown without a query per device row.
                    context.Manufacturers.Load();
                    context.Categories.Load();
                    context.CustomPropertiesTables.Load();
                    context.ProductLines.Load();
                    
                    // Set the CollectionViewSource Source
                    if (dataSource != null)
                    {
                        // Local holds only tracked DeviceTable entities, and the filtered query
                        // above is the only DeviceTable query here. For stored rows with part
                        // types 0, 1 and 2, the view gets the rows with 0 and 1. The null check
                        // covers a resource of another type, which the as cast turns into null.
                        dataSource.Source = context.DeviceTables.Local.ToObservableCollection();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Accent high brush color (from Telerik AccentHighColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush AccentHighBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(AccentHighBrushProperty);
            }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        /// <summary>
        /// Accent low brush color (from Telerik AccentLowColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush AccentLowBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(AccentLowBrushProperty);
            }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        /// <summary>
        /// Marker brush color (from Telerik MarkerColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush MarkerBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(MarkerBrushProperty);
            }
            set { SetValue(MarkerBrushProperty, value); }
        }

        /// <summary>
        /// Main brush color (from Telerik MainColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush MainBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(MainBrushProperty);
            }
            set { SetValue(MainBrushProperty, value); }
        }

        /// <summary>
        /// Primary brush color (from Telerik PrimaryColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush PrimaryBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(PrimaryBrushProperty);
            }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        /// <summary>
        /// Strong brush color (from Telerik StrongColor)
        /// </summary>
        public System.Windows.Media.SolidColorBrush StrongBrush
        {
            get
            {
                return (System.Windows.Media.SolidColorBrush)GetValue(StrongBrushProperty);
            }
            // This is the last brush wrapper. Assigning any of these properties replaces the
            // palette color set in the constructor.
            set { SetValue(StrongBrushProperty, value); }
        }
        #endregion

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Gets the selected device GUID (set when Insert button is clicked)
        /// </summary>
        public System.Guid SelectedDeviceGuid { get; set; }

        /// <summary>
        /// Insert button handler - close dialog with selected device
        /// </summary>
        private void btnInsert_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is cast to the working-database DeviceTable. No selection, or an item
            // of another type, gives null and leads to the warning.
            var selectedDevice = attributeGrid.SelectedItem as jalnenex.workingdb.DeviceTable;
            // This handler changes SelectedDeviceGuid only on this branch, so a click with no
            // selection leaves its earlier value in place.
            if (selectedDevice != null)
            {
                // Set the selected device GUID
                SelectedDeviceGuid = selectedDevice.DeviceId;
                
                // Close the host window with DialogResult = true
                Host.DialogResult = true;
                // DialogResult is set before Close so the code that showed the host gets a true
                // result and can then read SelectedDeviceGuid.
                Host.Close();
            }
            else
            {
                // Show warning when trying to insert without selection
                WindowHelper.ShowMessageBox("Please select a device to insert.", "No Selection", System.Windows.MessageBoxButton.OK);
            }
        }
    }
}

/*
 * Lets the user pick a device from the working database inside a host RadWindow. The constructor
 * builds eight brushes from the light Green palette, and the Loaded handler loads the grid's
 * device rows behind a marquee progress dialog, skipping that work in the designer. On confirm,
 * the grid's selected DeviceTable gives its DeviceId to SelectedDeviceGuid and the host closes
 * with DialogResult true. Callers must set Host before the user can confirm, and read
 * SelectedDeviceGuid after the window closes.
 */
using jalnenex;
using jalnenex.workingdb;
using jalnenex.projectdb;
using AlriMex.Infrastructure.Database;
using zalrora.Helpers;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace zalrora.UI
{
    /// <summary>
    /// Interaction logic for DeviceSelection.xaml
    /// </summary>
    public partial class DeviceSelection : UserControl
    {
        /// <summary>
        /// Each brush property is registered with a null default and is given a palette value in
        /// the constructor, so it only stays null if a caller later clears it.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register(nameof(AlternativeBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register(nameof(SelectedBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(nameof(AccentHighBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(nameof(AccentLowBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(nameof(MarkerBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(nameof(MainBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(nameof(PrimaryBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register(nameof(StrongBrush), typeof(System.Windows.Media.SolidColorBrush), typeof(DeviceSelection), new PropertyMetadata(null));

        /// <summary>
        /// Must be assigned before the confirm button is used, because btnConfirm_Click calls
        /// DialogResult and Close on it without a null check.
        /// </summary>
        public RadWindow Host { get; set; }
        public System.Windows.Media.SolidColorBrush AlternativeBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush SelectedBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }


        public DeviceSelection()
        {
            // The preset is loaded first so that the Palette colours read on the following lines
            // come from the Light variation; the brushes are set before InitializeComponent so
            // they already hold values when the markup is built.
            Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);
            MarkerBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
            MainBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
            StrongBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
            AccentLowBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
            InitializeComponent();
            // WPF can raise Loaded again when the control re-enters the visual tree, and each time
            // the handler reloads the data and replaces the grid's source.
            Loaded += DeviceSelection_Loaded;
        }

        /// <summary>
        /// Handles the Loaded event and populates the device list asynchronously.
        /// Uses Task.Run for the blocking EF Core load so the UI thread isn't frozen
        /// while a large working DB's DeviceTables/joined relations materialize.
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event arguments</param>
        private async void DeviceSelection_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception in the whole load, including from the progress dialog, is swallowed
            // here, leaving the grid with whatever source it had, empty on first load.
            try
            {
                // In the designer no database or progress dialog is touched, so the control
                // renders with an empty grid.
                bool isInDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);
                if (!isInDesignMode)
                {
                    using (jalnenex.Dialogs.JalnenexProgressDialog progress = new jalnenex.Dialogs.JalnenexProgressDialog())
                    {
                        progress.AutoClose = false;
                        progress.CancelButton = false;
                        progress.Marquee = true;
                        progress.ShowTimeRemaining = false;
                        progress.Show();
                        progress.Title = "Loading";
                        progress.Line1 = "Loading device selection data. Please wait...";
                        try
                        {
                            // These loads run on a thread-pool thread inside their own context,
                            // which is disposed when the block ends, so the entities materialized
                            // here are not the ones the grid shows; the grid's rows come from the
                            // second load below.
                            await Task.Run(() =>
                            {
                                using (var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                                {
                                    // SetCommandTimeout takes seconds, so each query here may run
                                    // up to two minutes before EF Core throws, which the outer
                                    // catch then swallows.
                                    workingContext.Database.SetCommandTimeout(120);
                                    // Change detection is turned off because these entities are
                                    // only read, which skips the scans EF Core would otherwise run
                                    // over everything being tracked.
                                    workingContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                    // Only device rows whose PartTypeId is 0 or 1 are loaded; the
                                    // same filter is repeated for the grid's rows below.
                                    workingContext.DeviceTables.Where(d => d.PartTypeId == 0 || d.PartTypeId == 1).Load();
                                    workingContext.DefaultBlockDefinitions.Load();
                                    workingContext.Manufacturers.Load();
                                    workingContext.Categories.Load();
                                    workingContext.CustomPropertiesTables.Load();
                                    workingContext.ProductLines.Load();
                                }
                            });

                            // The await resumes on the UI thread's dispatcher context, which
                            // FindResource and setting Source need; sender is this control because
                            // the handler is attached to its own Loaded event.
                            if (sender is DeviceSelection deviceSelection)
                            {
                                // FindResource throws when the key is missing, which ends in the
                                // outer catch; the as-cast only yields null when the resource is
                                // not a CollectionViewSource.
                                CollectionViewSource viewSource = deviceSelection.FindResource("DeviceTableViewSource") as System.Windows.Data.CollectionViewSource;
                                if (viewSource != null)
                                {
                                    // This load runs synchronously on the UI thread after the
                                    // background work has finished.
                                    using (var viewContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                                    {
                                        viewContext.Database.SetCommandTimeout(120);
                                        viewContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                        viewContext.DeviceTables.Where(d => d.PartTypeId == 0 || d.PartTypeId == 1).Load();
                                        // Local.ToObservableCollection returns the context's
                                        // tracked DeviceTable rows as an ObservableCollection; the
                                        // context is disposed as soon as the using block ends, so
                                        // the grid keeps the entities already in memory and makes
                                        // no further queries.
                                        viewSource.Source = viewContext.DeviceTables.Local.ToObservableCollection();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The dialog is closed in finally so it never stays open when a load
                            // throws; the exception then goes on to the outer catch.
                            progress.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore load errors - will show empty grid
            }
        }
        public System.Windows.Media.SolidColorBrush AccentHighBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush AccentLowBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush MarkerBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush MainBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush PrimaryBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public System.Windows.Media.SolidColorBrush StrongBrush
        {
            get { return (System.Windows.Media.SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        /// <summary>
        /// Handles the cancel button click event
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event arguments</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Gets or sets the GUID of the selected device
        /// </summary>
        private Guid _SelectedDeviceGuid;

        /// <summary>
        /// Gets or sets the GUID of the selected device
        /// </summary>
        public Guid SelectedDeviceGuid
        {
            // Holds Guid.Empty until a device is confirmed, so a caller that reads it after a
            // cancelled dialog gets the empty GUID.
            get => _SelectedDeviceGuid;
            set => _SelectedDeviceGuid = value;
        }

        /// <summary>
        /// Handles the confirm button click event
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event arguments</param>
        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The as-cast yields null both when nothing is selected and when the selected item is
            // not a DeviceTable, and both cases take the alert branch.
            var selectedDevice = rdgdDevice.SelectedItem as DeviceTable;
            if (selectedDevice != null)
            {
                SelectedDeviceGuid = selectedDevice.DeviceId;
                // DialogResult is set before Close so code that waits on the RadWindow sees the
                // confirmation once it closes.
                Host.DialogResult = true;
                Host.Close();
            }
            else
            {
                // With no selection the host stays open, so the user can pick a row and confirm
                // again.
                WindowHelper.ShowMessageBox("No device is selected.", "Alert", MessageBoxButton.OK);
            }
        }
    }
}

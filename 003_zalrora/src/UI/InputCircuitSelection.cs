/*
 * Lets the user pick a template option for the device currently selected in the
 * "ViewSelectedDevice" resource. On Loaded it groups that device's DeviceTemplateOptions into a
 * tree of assembly-configuration groups, each holding selection groups of sorted options. It binds
 * that tree to the "ViewDeviceSelectionGroups" resource and expands it. The constructor copies the
 * dark Green palette into brush dependency properties for the XAML. DeviceTemplateItems and
 * DeviceTemplateOptions are enumerated on load, so they must be set before Loaded fires. The OK
 * button saves and applies through the working database, records the affected devices and closes
 * Host with DialogResult true; Unloaded disposes the working database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using jalnenex.workingdb;
using zalrora.Helpers;
using GreenPalette = Telerik.Windows.Controls.GreenPalette;

namespace zalrora.UI
{
    public partial class InputCircuitSelection : UserControl
    {
        /// <summary>
        /// Each brush property defaults to null; the constructor replaces these defaults with
        /// palette colours before InitializeComponent runs.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register(nameof(AlternativeBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register(nameof(SelectedBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty DeviceTemplateItemsProperty = DependencyProperty.Register(nameof(DeviceTemplateItems), typeof(List<TmpDeviceTemplateItem>), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty DeviceTemplateOptionsProperty = DependencyProperty.Register(nameof(DeviceTemplateOptions), typeof(List<TmpDeviceTemplateOption>), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(nameof(AccentHighBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(nameof(AccentLowBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(nameof(MarkerBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(nameof(MainBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(nameof(PrimaryBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register(nameof(StrongBrush), typeof(SolidColorBrush), typeof(InputCircuitSelection), new PropertyMetadata(null));
        /// <summary>
        /// Stays false unless OnLoaded reaches a DeviceTable and builds no groups, because only
        /// that branch assigns it.
        /// </summary>
        public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register(nameof(IsEmpty), typeof(bool), typeof(InputCircuitSelection), new PropertyMetadata(false));
        /// <summary>
        /// btnOk_Click calls SaveChanges and the apply step on this model, and OnUnloaded disposes
        /// it through a null-conditional call, so an unload with no model does nothing.
        /// </summary>
        private WorkingDbModel _workingDb = null;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Telerik.Windows.Controls.RadWindow host;
        /// <summary>
        /// The RadWindow showing this control; btnOk_Click sets its DialogResult and closes it.
        /// </summary>
        public Telerik.Windows.Controls.RadWindow Host
        {
            get => host;
            set => host = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<string> selectedDevices;
        public List<string> SelectedDevices
        {
            get => selectedDevices;
            set => selectedDevices = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Guid dwgGuid;
        public Guid DwgGuid
        {
            get => dwgGuid;
            set => dwgGuid = value;
        }

        public InputCircuitSelection()
        {
            // The preset is loaded first so the Palette colours read below come from the dark
            // variation.
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);
            this.MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
            this.PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
            this.MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
            this.StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
            this.AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
            this.AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
            this.SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
            this.AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
            // The brushes are already set at this point, so elements created from XAML see palette
            // colours on their first binding.
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _workingDb?.Dispose();
        }

        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }

        public List<TmpDeviceTemplateItem> DeviceTemplateItems
        {
            get { return (List<TmpDeviceTemplateItem>)GetValue(DeviceTemplateItemsProperty); }
            set { SetValue(DeviceTemplateItemsProperty, value); }
        }

        public List<TmpDeviceTemplateOption> DeviceTemplateOptions
        {
            get { return (List<TmpDeviceTemplateOption>)GetValue(DeviceTemplateOptionsProperty); }
            set { SetValue(DeviceTemplateOptionsProperty, value); }
        }


        /// <summary>
        /// Adapts the Loaded event signature to the parameterless overload, which does the work.
        /// </summary>
        private void OnLoaded(object sender, EventArgs e)
        {
            OnLoaded();
        }

        /// <summary>
        /// Two passes build the tree. The first pass collects every selection group of the device
        /// into one group keyed Guid.Empty. The second pass builds one group per
        /// AssemblyConfigurationId. For example, options in selection groups 1 and 2 under
        /// configurations A and B give an Empty group (1, 2), then group A (1, 2) and group B (1,
        /// 2).
        /// </summary>
        private void OnLoaded()
        {
            var viewSelectedDevice = (CollectionViewSource)this.FindResource("ViewSelectedDevice");
            var viewDeviceSelectionGroups = (CollectionViewSource)this.FindResource("ViewDeviceSelectionGroups");

            // View is null when the source has nothing to show; then nothing is built, and IsEmpty
            // and the bound tree keep their earlier values.
            var viewSelectedDeviceView = viewSelectedDevice.View;
            if (viewSelectedDeviceView is not null)
            {
                var viewSelectedDeviceCurrent = viewSelectedDeviceView.CurrentItem;
                // Only a DeviceTable current item builds a tree; any other item, or none, leaves
                // the view unchanged.
                if (viewSelectedDeviceCurrent is DeviceTable device)
                {
                    var optionsBySelectionGroup = DeviceTemplateOptions.Where(o => o.DeviceId == device.DeviceId).GroupBy(o => new { o.SelectionGroup });
                    // AssemblyConfigurationId is nullable here, so options without a configuration
                    // form their own key, with null as its id.
                    var optionsByConfiguration = DeviceTemplateOptions.Where(o => o.DeviceId == device.DeviceId).GroupBy(o => new { o.AssemblyConfigurationId, o.SelectionGroup });
                    var groupResult = new List<AssemblyConfigurationClass>();
                    // Sorting by SelectionGroup makes the Empty group list its selection groups in
                    // ascending order.
                    foreach (var options in optionsBySelectionGroup.OrderBy(o => o.Key.SelectionGroup))
                    {
                        var group = new AssemblyConfigurationClass()
                        {
                            AssemblyConfigurationId = Guid.Empty
                        };
                        // After the first iteration the Empty group exists, so every selection
                        // group in this pass lands in that one group.
                        if (groupResult.Any(o => o.AssemblyConfigurationId == Guid.Empty))
                        {
                            group = groupResult.First(o => o.AssemblyConfigurationId == Guid.Empty);
                        }
                        else
                        {
                            groupResult.Add(group);
                        }
                        // Rows are distinct (DeviceId, DrawingId, EntityHandle)
                        // combinations. For example, three distinct placed
                        // instances of this device give a PartNo such as
                        // "P100-3".
                        var uniqueDeviceTemplateItems = DeviceTemplateItems.GroupBy(o => new { o.DeviceId, o.DrawingId, o.EntityHandle });
                        // This count is the same on every iteration; a device with no matching
                        // items gives rowNo 0, as in "P100-0".
                        var rowNo = uniqueDeviceTemplateItems.Count(o => o.Key.DeviceId == device.DeviceId);
                        // PartNo is overwritten on each iteration, so the first option of the last
                        // selection group in order decides the final value.
                        group.PartNo = $"{options.First().PartNo}-{rowNo}";
                        var selectionGroup = new DeviceTemplateSelectionGroupClass()
                        {
                            SelectionGroup = options.Key.SelectionGroup
                        };
                        // Keys from the GroupBy are distinct, so in this pass each selection group
                        // is new and is added; the lookup matters in the second pass.
                        if (group.DeviceTemplateSelectionGroups.Any(o => o.SelectionGroup == options.Key.SelectionGroup))
                        {
                            selectionGroup = group.DeviceTemplateSelectionGroups.First(o => o.SelectionGroup == options.Key.SelectionGroup);
                        }
                        else
                        {
                            group.DeviceTemplateSelectionGroups.Add(selectionGroup);
                        }
                        // Options are sorted by configuration name, then Qty300A ascending, QtyFDA
                        // ascending, QtyOpenSlot descending, then TemplateName; for equal names
                        // and quantities, 4 open slots come before 2.
                        selectionGroup.DeviceTemplateOptions = options.ToList().OrderBy(o => o.AssemblyConfigurationName).ThenBy(o => o.Qty300A).ThenBy(o => o.QtyFDA).ThenByDescending(o => o.QtyOpenSlot).ThenBy(o => o.TemplateName).ToList();
                    }
                    // The default comparer orders a null configuration id before any Guid, so
                    // null-configuration groups are handled first.
                    foreach (var options in optionsByConfiguration.OrderBy(o => o.Key.AssemblyConfigurationId).ThenBy(o => o.Key.SelectionGroup))
                    {
                        var group = new AssemblyConfigurationClass()
                        {
                            AssemblyConfigurationId = options.Key.AssemblyConfigurationId ?? Guid.Empty
                        };
                        // A null id maps to Guid.Empty and so reuses the group from the first
                        // pass. Its PartNo and the options of matching selection groups are then
                        // replaced by the null-configuration options.
                        if (groupResult.Any(o => o.AssemblyConfigurationId == (options.Key.AssemblyConfigurationId ?? Guid.Empty)))
                        {
                            group = groupResult.First(o => o.AssemblyConfigurationId == (options.Key.AssemblyConfigurationId ?? Guid.Empty));
                        }
                        else
                        {
                            groupResult.Add(group);
                        }
                        // A non-empty CardName is appended with a dash, so "P100" with card "IO8"
                        // gives "P100-IO8"; a null or empty name leaves "P100".
                        group.PartNo = $"{options.First().PartNo}{(string.IsNullOrEmpty(options.First().CardName) ? string.Empty : $"-{options.First().CardName}")}";
                        var selectionGroup = new DeviceTemplateSelectionGroupClass()
                        {
                            SelectionGroup = options.Key.SelectionGroup
                        };
                        if (group.DeviceTemplateSelectionGroups.Any(o => o.SelectionGroup == options.Key.SelectionGroup))
                        {
                            selectionGroup = group.DeviceTemplateSelectionGroups.First(o => o.SelectionGroup == options.Key.SelectionGroup);
                        }
                        else
                        {
                            group.DeviceTemplateSelectionGroups.Add(selectionGroup);
                        }
                        // The options list is assigned, not appended, so a reused selection group
                        // keeps only this key's options.
                        selectionGroup.DeviceTemplateOptions = options.ToList().OrderBy(o => o.AssemblyConfigurationName).ThenBy(o => o.Qty300A).ThenBy(o => o.QtyFDA).ThenByDescending(o => o.QtyOpenSlot).ThenBy(o => o.TemplateName).ToList();
                    }
                    // True only when the device has no options at all; the tree then binds to an
                    // empty list.
                    IsEmpty = groupResult.Count == 0;
                    viewDeviceSelectionGroups.Source = groupResult;
                    // Expands every level so all options are visible without clicking.
                    tvSelectionGroups.ExpandAll();
                }
            }
        }

        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        public bool IsEmpty
        {
            get { return (bool)GetValue(IsEmptyProperty); }
            set { SetValue(IsEmptyProperty, value); }
        }

        private void tvSelectionGroups_ItemDoubleClick(object? sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// The steps run in order: save changes, apply the selected option, record the affected
        /// devices, then close the host. Any exception from any step is shown with its full text in
        /// a message box. After an exception the window stays open, DialogResult is unset, and
        /// AffectedDevices keeps its earlier value if the failure came before it was assigned.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _workingDb.SaveChanges();
                var result = _workingDb.ApplySelectedDeviceCircuitTemplateOption();
                // An unsuccessful result records an empty list, not the result's list.
                AffectedDevices = result.Success ? result.AffectedDevices : [];
                Host!.DialogResult = true;
                Host.Close();
            }
            catch (Exception ex)
            {
                WindowHelper.ShowMessageBox(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Information
                );
            }
        }

        /// <summary>
        /// Starts empty, so a caller reading it after the window closes without OK gets an empty
        /// list; only btnOk_Click assigns it, through the private setter.
        /// </summary>
        private List<(Guid? DwgGuid, string TagName)> _affectedDevices = [];

        public List<(Guid? DwgGuid, string TagName)> AffectedDevices
        {
            get => _affectedDevices;
            private set => _affectedDevices = value;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}

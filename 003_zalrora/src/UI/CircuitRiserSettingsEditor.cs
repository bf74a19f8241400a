/*
 * Lets the user edit per-circuit riser layout settings in a dialog hosted by a Telerik RadWindow.
 * On load it deep-copies the current project's TreeLayoutSettings, loads limit types, circuits and
 * circuit limits from the working database, and reconciles the copy's CircuitRiserSettings list
 * with the circuits found there. Grid buttons then change that copy: toggles and numbering act on
 * the selected rows, while preset buttons act on every entry whose comma-separated LimitTypes
 * holds given codes. OK saves the database context and then replaces the project's
 * TreeLayoutSettings with a fresh copy. Cancel, or a load error while Host is set, closes with
 * DialogResult false and leaves the project settings as they were.
 */
using jalnenex.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace zalrora.UI
{
    public partial class CircuitRiserSettingsEditor
    {
        public static readonly DependencyProperty IsRiserBySelectionProperty =
         DependencyProperty.Register(
             "IsRiserBySelection",
             typeof(bool),
             typeof(ProjectCircuitsEditor),
             new PropertyMetadata(false));

        /// <summary>
        /// Each brush property stays null until the constructor fills it from the Green palette.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register(nameof(AlternativeBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register(nameof(SelectedBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        /// <summary>
        /// Holds the working copy being edited, not the project's own instance. SetDataContext
        /// fills it from a deep copy, and OKButton_Click copies it back. Until Loaded runs, and
        /// always in design mode, it stays null, so the preset handlers would throw if invoked
        /// before then.
        /// </summary>
        public static readonly DependencyProperty RiserSettingsProperty =
            DependencyProperty.Register(nameof(RiserSettings),
            typeof(TreeLayoutSettings),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register(nameof(AccentHighBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register(nameof(AccentLowBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register(nameof(MarkerBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register(nameof(MainBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register(nameof(PrimaryBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register(nameof(StrongBrush),
            typeof(System.Windows.Media.SolidColorBrush),
            typeof(CircuitRiserSettingsEditor),
            new PropertyMetadata(null));

        /// <summary>
        /// Filled on load with a list built from the context's local LimitTypes cache. It is a
        /// separate list, so adding to or removing from it does not change what the context tracks.
        /// </summary>
        public static readonly DependencyProperty LimitTypesProperty =
                DependencyProperty.Register(nameof(LimitTypes),
                typeof(List<LimitType>),
                typeof(CircuitRiserSettingsEditor),
                new PropertyMetadata(null));

        /// <summary>
        /// Set by the code that opens the dialog. The OK and cancel handlers dereference it without
        /// a check, so it must be assigned before those buttons can be clicked. The load error path
        /// checks it for null first.
        /// </summary>
        public Telerik.Windows.Controls.RadWindow Host { get; set; }

        /// <summary>
        /// The context is created when the control is constructed and is disposed in
        /// UserControl_Unloaded. The entities loaded into it stay tracked until OKButton_Click
        /// calls SaveChanges.
        /// </summary>
        private WorkingDbModel dbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));

        public CircuitRiserSettingsEditor()
        {
            // The preset has to be loaded first, because the brushes below read their colors from
            // GreenPalette.Palette.
            var theme = Telerik.Windows.Controls.GreenPalette.ColorVariation.Light;
            Telerik.Windows.Controls.GreenPalette.LoadPreset(theme);

            // The brushes are assigned before InitializeComponent, so they already hold values
            // when the markup is built. Each brush is a new instance, so later palette changes do
            // not alter it.
            MarkerBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
            MainBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
            StrongBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
            AccentLowBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);

            this.InitializeComponent();

            // Data loading waits for Loaded rather than running in the constructor. The context is
            // released on Unloaded.
            this.Loaded += UserControl_Loaded;
            this.Unloaded += UserControl_Unloaded;
        }

        public System.Windows.Media.SolidColorBrush AlternativeBrush
        {
            get
            {
                var value = GetValue(AlternativeBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(AlternativeBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush SelectedBrush
        {
            get
            {
                var value = GetValue(SelectedBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(SelectedBrushProperty, value);
            }
        }

        public TreeLayoutSettings RiserSettings
        {
            get
            {
                var value = GetValue(RiserSettingsProperty);
                return (TreeLayoutSettings)value;
            }
            set
            {
                SetValue(RiserSettingsProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush AccentHighBrush
        {
            get
            {
                var value = GetValue(AccentHighBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(AccentHighBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush AccentLowBrush
        {
            get
            {
                var value = GetValue(AccentLowBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(AccentLowBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush MarkerBrush
        {
            get
            {
                var value = GetValue(MarkerBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(MarkerBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush MainBrush
        {
            get
            {
                var value = GetValue(MainBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(MainBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush PrimaryBrush
        {
            get
            {
                var value = GetValue(PrimaryBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(PrimaryBrushProperty, value);
            }
        }

        public System.Windows.Media.SolidColorBrush StrongBrush
        {
            get
            {
                var value = GetValue(StrongBrushProperty);
                return (System.Windows.Media.SolidColorBrush)value;
            }
            set
            {
                SetValue(StrongBrushProperty, value);
            }
        }

        public List<LimitType> LimitTypes
        {
            get
            {
                var value = GetValue(LimitTypesProperty);
                return (List<LimitType>)value;
            }
            set
            {
                SetValue(LimitTypesProperty, value);
            }
        }


        /// <summary>
        /// The null-conditional call keeps this from throwing if the field is ever null. Disposal
        /// ends the context's tracking of every entity loaded for this dialog.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            dbModel?.Dispose();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetDataContext();
        }

        private void SetDataContext()
        {
            try
            {
                // In the designer, no database access or settings lookup is done, and the
                // properties keep their defaults.
                bool isDesignMode = DesignerProperties.GetIsInDesignMode(this);

                if (!isDesignMode)
                {
                    DatabaseTimeoutConfig.SetContextTimeout(dbModel, TimeoutType.StandardTimeout);

                    // The dialog edits a deep copy, so changes reach the project settings only
                    // through OKButton_Click. Cancelling simply drops the copy.
                    RiserSettings = SettingsHelper.CurrentProjectSettings.TreeLayoutSettings.DeepCopy();
                    // Load fills each DbSet's Local cache. The reconciliation below reads only
                    // those caches, with no further queries.
                    dbModel.LimitTypes.Load();
                    dbModel.Circuits.Load();
                    dbModel.CircuitLimits.Load();

                    LimitTypes = dbModel.LimitTypes.Local.ToList();

                    // A settings object may come with no list. Replacing it with an empty list
                    // lets the pruning and adding steps below run without null checks.
                    if (RiserSettings.CircuitRiserSettings == null)
                    {
                        RiserSettings.CircuitRiserSettings = new List<CircuitRiserSettings>();
                    }

                    // Entries whose CircuitId no longer matches a loaded circuit are dropped. For
                    // example, with entries for circuits 1, 2 and 5 and database circuits 1, 2 and
                    // 3, the entry for 5 is removed. The inner Select runs again for every entry,
                    // so the cost grows with entries times circuits.
                    var toRemove = RiserSettings.CircuitRiserSettings
                        .Where(r => !dbModel.Circuits.Local.Select(c => c.CircuitId).Contains(r.CircuitId))
                        .ToList();
                    // Matches are gathered with ToList first, because removing from the list while
                    // the Where is still enumerating it would throw.
                    foreach (var item in toRemove)
                    {
                        RiserSettings.CircuitRiserSettings.Remove(item);
                    }

                    // Visiting circuits in DisplayName order means new entries are appended in
                    // name order after the existing ones. Existing entries keep their positions.
                    foreach (var circuit in dbModel.Circuits.Local.OrderBy(c => c.DisplayName))
                    {
                        if (RiserSettings.CircuitRiserSettings.All(r => r.CircuitId != circuit.CircuitId))
                        {
                            // A circuit with no entry gets one that is generated by default. Its
                            // other flags and SubElevation keep the defaults of
                            // CircuitRiserSettings. In the example above, circuit 3 would be added
                            // here.
                            var newCircuitSettings = new CircuitRiserSettings
                            {
                                CircuitId = circuit.CircuitId,
                                GenerateCircuit = true,
                                DisplayName = circuit.DisplayName,
                                LimitTypes = circuit.LimitTypes,
                            };
                            RiserSettings.CircuitRiserSettings.Add(newCircuitSettings);
                        }
                        else
                        {
                            // The All check above found a match, so FirstOrDefault should return
                            // an entry. If the list holds duplicates for one CircuitId, only the
                            // first is refreshed.
                            var setting = RiserSettings.CircuitRiserSettings.FirstOrDefault(r => r.CircuitId == circuit.CircuitId);
                            if (setting != null)
                            {
                                setting.DisplayName = circuit.DisplayName;
                                // The entry takes the circuit's comma-separated limit types. The
                                // preset buttons filter on them by code.
                                setting.LimitTypes = circuit.LimitTypes;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure during loading shows the exception message. If a host window exists,
                // it closes with DialogResult false so the caller sees the dialog as cancelled.
                WindowHelper.ShowMessageBox($"Ошибка загрузки данных. Обратитесь к разработчикам приложения в связи с ошибкой:\n\n{exc.Message}", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
                if (Host != null)
                {
                    Host.DialogResult = false;
                    Host.Close();
                }
            }
        }

        /// <summary>
        /// Closes without saving. RiserSettings is discarded, and the project settings and database
        /// are left unchanged.
        /// </summary>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Host.DialogResult = false;
            Host.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The edited settings are copied before saving, so the stored object is separate
                // from the one the grid is bound to. SaveChanges runs before the assignment: if it
                // throws, the project settings keep their old value.
                TreeLayoutSettings newSettings = RiserSettings.DeepCopy();
                dbModel.SaveChanges();

                // Only after a successful save do the project settings take the new tree layout.
                // The dialog then closes with DialogResult true.
                SettingsHelper.CurrentProjectSettings.TreeLayoutSettings = newSettings;
                Host.DialogResult = true;
                Host.Close();
            }
            catch (Exception exc)
            {
                // On failure, the dialog stays open with its edits intact, so the user can retry
                // or cancel.
                WindowHelper.ShowMessageBox($"Ошибка сохранения данных. Обратитесь к разработчикам приложения в связи с ошибкой:\n\n{exc.Message}", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clearing first means the Select call starts from an empty selection, so every item in
        /// the grid ends up selected exactly once.
        /// </summary>
        private void SelectAll(object sener, RoutedEventArgs e)
        {
            RgdCircuitsRiserSettings.SelectedItems.Clear();
            RgdCircuitsRiserSettings.Select(RgdCircuitsRiserSettings.Items);
        }

        private void DeselectAll(object sener, RoutedEventArgs e)
        {
            RgdCircuitsRiserSettings.SelectedItems.Clear();
        }

        /// <summary>
        /// Numbers SubElevation from 1 upward across the selected rows only, in DisplayName order.
        /// For example, selecting "B", "A" and "C" gives A 1, B 2 and C 3. Unselected rows keep
        /// their values, so numbers can repeat across the whole list.
        /// </summary>
        private void SetDisplayOrder(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки.", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.SubElevation = order;
                    order++;
                }
            }
        }

        private void SetPriorityItem(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки.", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // The toggle clears the flag only when every selected row already has it set;
                // otherwise it sets the flag on all of them. For example, two true and one false
                // gives All false, so all three become true. Since every row gets the same value,
                // the sort order does not change the result.
                var invertValue = !selectedItems.All(s => s.IsPriorityCircuit);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.IsPriorityCircuit = invertValue;
                    order++;
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-set toggle rule for DrawRightToLeft on the selected rows, and shows
        /// a message when nothing is selected.
        /// </summary>
        private void SetDrawRightToLeftItem(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки.", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var invertValue = !selectedItems.All(s => s.DrawRightToLeft);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.DrawRightToLeft = invertValue;
                    order++;
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-set toggle rule for IgnoreSegmentsForLayout on the selected rows.
        /// </summary>
        private void SetIgnoreSegmentsForLayoutItem(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки.", "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var invertValue = !selectedItems.All(s => s.IgnoreSegmentsForLayout);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.IgnoreSegmentsForLayout = invertValue;
                    order++;
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-set toggle rule for MergeSegments on the selected rows.
        /// </summary>
        private void SetMergeSegments(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки."
                    , "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var invertValue = !selectedItems.All(s => s.MergeSegments);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.MergeSegments = invertValue;
                    order++;
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-set toggle rule for IgnoreSequence on the selected rows.
        /// </summary>
        private void SetIgnoreSequence(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки."
                    , "Внимание!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var invertValue = !selectedItems.All(s => s.IgnoreSequence);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.IgnoreSequence = invertValue;
                    order++;
                }
            }
        }

        /// <summary>
        /// Uses the same all-or-set toggle rule for ShowCircuitQty on the selected rows.
        /// </summary>
        private void SetShowCircuitQty(object sender, RoutedEventArgs e)
        {
            var selectedItems = RgdCircuitsRiserSettings.SelectedItems.Cast<CircuitRiserSettings>().ToList();
            if (!selectedItems.Any())
            {
                WindowHelper.ShowMessageBox("Не выбраны шлейфы для обработки.", "Внимание!"
                    , MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var invertValue = !selectedItems.All(s => s.ShowCircuitQty);
                var sortedSelectedItems = selectedItems.OrderBy(s => s.DisplayName).ToList();

                int order = 1;
                foreach (var selectedItem in sortedSelectedItems)
                {
                    selectedItem.ShowCircuitQty = invertValue;
                    order++;
                }
            }
        }

        /// <summary>Whether a circuit's comma-separated limit types hold the given code.</summary>
        private static bool HasLimitTypeCode(CircuitRiserSettings circuit, string code) =>
            (circuit.LimitTypes ?? string.Empty).Split(',').Any(type => type.Trim() == code);

        /// <summary>
        /// Applies one preset to all entries, ignoring the selection, group by group for codes
        /// "10", "11", "12", "13" and "17". HasLimitTypeCode trims each comma-separated part and
        /// needs an exact match: "10, 12" matches "12", but "110" does not match "10", and a null
        /// LimitTypes matches none of these codes.
        /// </summary>
        private void SetRiserParams(object sender, RoutedEventArgs e)
        {
            // A single counter runs through every group, so SubElevation keeps rising from one
            // code to the next. For example, two "10" circuits get 1 and 2, and three "11"
            // circuits then get 3, 4 and 5.
            int order = 1;
            foreach (var item in RiserSettings.CircuitRiserSettings
                .Where(c => HasLimitTypeCode(c, "10"))
                .OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
                item.SubElevation = order;
                order++;
            }

            // A circuit whose LimitTypes holds several of these codes is visited once per code. It
            // ends with the SubElevation from the last group it matched.
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "11")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
                item.SubElevation = order;
                order++;
            }

            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "12")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
                item.SubElevation = order;
                order++;
            }

            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "13")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
                item.SubElevation = order;
                order++;
            }

            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "17")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
                item.SubElevation = order;
                order++;
            }
        }

        /// <summary>
        /// Marks code "10" entries as generated priority circuits with the other layout flags
        /// cleared. SubElevation is left as it is, and the selection is not used.
        /// </summary>
        private void SetPriorityConnection(object sender, RoutedEventArgs e)
        {
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "10")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = true;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
            }
        }

        /// <summary>
        /// Code "11" entries become generated priority circuits. Code "12" entries are set, in a
        /// second pass, to merge segments and ignore sequence and layout segments, without showing
        /// the quantity. SubElevation is not changed.
        /// </summary>
        private void SetLowPriorityConnection(object sender, RoutedEventArgs e)
        {
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "11")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = true;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
            }

            // This pass runs after the "11" pass, so a circuit listing both codes ends with these
            // settings and is no longer a priority circuit.
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "12")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = true;
                item.IgnoreSegmentsForLayout = true;
                item.MergeSegments = true;
                item.ShowCircuitQty = false;
            }
        }

        /// <summary>
        /// Code "13" entries become generated priority circuits. Code "17" entries are then set to
        /// merge segments, ignore sequence and layout segments, and hide the quantity.
        /// </summary>
        private void SetRiserHighPriorityConnection(object sender, RoutedEventArgs e)
        {
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "13")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = true;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = false;
                item.IgnoreSegmentsForLayout = false;
                item.MergeSegments = false;
                item.ShowCircuitQty = true;
            }

            // This runs second, so a circuit listing both "13" and "17" keeps these values rather
            // than the priority ones.
            foreach (var item in RiserSettings.CircuitRiserSettings.Where(c
                => HasLimitTypeCode(c, "17")).OrderBy(c => c.DisplayName))
            {
                item.GenerateCircuit = true;
                item.IsPriorityCircuit = false;
                item.DrawRightToLeft = false;
                item.IgnoreSequence = true;
                item.IgnoreSegmentsForLayout = true;
                item.MergeSegments = true;
                item.ShowCircuitQty = false;
            }
        }
    }
}

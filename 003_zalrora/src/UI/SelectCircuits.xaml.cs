/*
 * Shows the body of a dialog in which the user picks panels (origins), their circuit rows and
 * report columns for one report type, chosen through ReportTypeFilter before the control loads. On
 * Loaded, and again when the auto-populate button asks for defaults, a single load routine opens
 * the working database and fills the EF Core local caches. It then builds one OriginSelectionClass
 * per panel with rows from CircuitHierarchyHelper, appends unchecked "[Child]" origins collected
 * along the way, and binds the result to OriginTreeView. For report types that have columns, it
 * points CurrentReportSettings at that report's settings object in the current project settings
 * and splits the column catalogue into an available list and a selected list. The buttons then
 * edit those shared objects in place. OK collects SelectedPanels and SelectedCircuits, saves the
 * project settings and closes the hosting RadWindow with a true result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using jalnenex.workingdb;
using Telerik.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using AlriMex.Infrastructure.Database;
using zalrora.Settings;
using jalnenex.projectdb;
using zalrora.Runtime;
using AlriMex.EntityCache.Core;
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
using zalrora.Helpers;
using jalnenex.Dialogs;
using SytaRa.DependencyInjection;

namespace zalrora.UI
{
	/// <summary>
	/// Interaction logic for SelectCircuits.xaml
	/// </summary>
	public partial class SelectCircuits : UserControl
	{
		public static readonly DependencyProperty IsRiserBySelectionProperty =
	   DependencyProperty.Register(
		   "IsRiserBySelection",
		   typeof(bool),
		   typeof(SelectCircuits),
		   new PropertyMetadata(false)
	   );

		/// <summary>
		/// Assigned from the report type's own settings property on
		/// SettingsHelper.CurrentProjectSettings during the load. The column buttons and the width
		/// reset edit whatever object it holds at that moment.
		/// </summary>
		public static readonly DependencyProperty CurrentReportSettingsProperty =
				   DependencyProperty.Register(nameof(CurrentReportSettings), typeof(ReportSettings), typeof(SelectCircuits),
					   new PropertyMetadata(null));

		/// <summary>
		/// Replaced with a fresh column catalogue on each load, then stripped of every column
		/// already selected. After that, the add and remove buttons move column objects between
		/// this list and CurrentReportSettings.ReportColumns.
		/// </summary>
		public static readonly DependencyProperty AvailableColumnsProperty =
			DependencyProperty.Register(nameof(AvailableColumns), typeof(ObservableCollection<ReportColumn>), typeof(SelectCircuits),
				new PropertyMetadata(null));

		/// <summary>
		/// These brush properties, like the five below and the two above, are filled in the
		/// constructor from the Telerik Green palette. They are null only until then.
		/// </summary>
		public static readonly DependencyProperty AlternativeBrushProperty =
		DependencyProperty.Register(nameof(AlternativeBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
			new PropertyMetadata(null));

		public static readonly DependencyProperty SelectedBrushProperty =
		DependencyProperty.Register(nameof(SelectedBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
			new PropertyMetadata(null));

		/// <summary>
		/// Set during the load to SettingsHelper.CurrentProjectSettings. The panel-summary radio
		/// buttons write UsePointToPointCalcInPanelSummary through it and do nothing while it is
		/// still null.
		/// </summary>
		public static readonly DependencyProperty ProjectSettingsProperty =
		DependencyProperty.Register(nameof(ProjectSettings), typeof(ProjectSettings), typeof(SelectCircuits),
			new PropertyMetadata(null));

		public static readonly DependencyProperty AccentHighBrushProperty =
		DependencyProperty.Register(nameof(AccentHighBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
			new PropertyMetadata(null));

		public static readonly DependencyProperty AccentLowBrushProperty =
		DependencyProperty.Register(nameof(AccentLowBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
			new PropertyMetadata(null));

		public static readonly DependencyProperty MarkerBrushProperty =
	   DependencyProperty.Register(nameof(MarkerBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
		   new PropertyMetadata(null));

		public static readonly DependencyProperty MainBrushProperty =
		   DependencyProperty.Register(nameof(MainBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
			   new PropertyMetadata(null));

		public static readonly DependencyProperty PrimaryBrushProperty =
	   DependencyProperty.Register(nameof(PrimaryBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
		   new PropertyMetadata(null));

		public static readonly DependencyProperty StrongBrushProperty =
	   DependencyProperty.Register(nameof(StrongBrush), typeof(SolidColorBrush), typeof(SelectCircuits),
		   new PropertyMetadata(null));

		public static readonly DependencyProperty OriginSelectionClassesProperty =
		DependencyProperty.Register(nameof(OriginSelectionClasses), typeof(ObservableItemCollection<OriginSelectionClass>), typeof(SelectCircuits),
			new PropertyMetadata(null));


		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Telerik.Windows.Controls.RadWindow _Host;
		/// <summary>
		/// Must be set by whatever opens this control inside a RadWindow. ButtonOk_Click sets its
		/// DialogResult and closes it.
		/// </summary>
		public Telerik.Windows.Controls.RadWindow Host
		{
			get
			{
				return _Host;
			}
			set
			{
				_Host = value;
			}
		}

		public ReportSettings CurrentReportSettings
		{
			get
			{
				return (ReportSettings)GetValue(CurrentReportSettingsProperty);
			}
			set
			{
				SetValue(CurrentReportSettingsProperty, value);
			}
		}

		public ObservableCollection<ReportColumn> AvailableColumns
		{
			get
			{
				return (ObservableCollection<ReportColumn>)GetValue(AvailableColumnsProperty);
			}
			set
			{
				SetValue(AvailableColumnsProperty, value);
			}
		}

		public SolidColorBrush AlternativeBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(AlternativeBrushProperty);
			}
			set
			{
				SetValue(AlternativeBrushProperty, value);
			}
		}

		public SolidColorBrush SelectedBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(SelectedBrushProperty);
			}
			set
			{
				SetValue(SelectedBrushProperty, value);
			}
		}

		public ProjectSettings ProjectSettings
		{
			get
			{
				return (ProjectSettings)GetValue(ProjectSettingsProperty);
			}
			set
			{
				SetValue(ProjectSettingsProperty, value);
			}
		}

		public SolidColorBrush AccentHighBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(AccentHighBrushProperty);
			}
			set
			{
				SetValue(AccentHighBrushProperty, value);
			}
		}

		public SolidColorBrush AccentLowBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(AccentLowBrushProperty);
			}
			set
			{
				SetValue(AccentLowBrushProperty, value);
			}
		}

		public SolidColorBrush MarkerBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(MarkerBrushProperty);
			}
			set
			{
				SetValue(MarkerBrushProperty, value);
			}
		}

		public SolidColorBrush MainBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(MainBrushProperty);
			}
			set
			{
				SetValue(MainBrushProperty, value);
			}
		}

		public SolidColorBrush PrimaryBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(PrimaryBrushProperty);
			}
			set
			{
				SetValue(PrimaryBrushProperty, value);
			}
		}

		public SolidColorBrush StrongBrush
		{
			get
			{
				return (SolidColorBrush)GetValue(StrongBrushProperty);
			}
			set
			{
				SetValue(StrongBrushProperty, value);
			}
		}

		public ObservableItemCollection<OriginSelectionClass> OriginSelectionClasses
		{
			get
			{
				return (ObservableItemCollection<OriginSelectionClass>)GetValue(OriginSelectionClassesProperty);
			}
			set
			{
				SetValue(OriginSelectionClassesProperty, value);
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ReportType _ReportTypeFilter;
		/// <summary>
		/// Chooses the branch the load routine takes, and so which origins, options and column
		/// catalogue appear. It is read on every load, so it must be set before the control raises
		/// Loaded. Left unset, it is All (0).
		/// </summary>
		public ReportType ReportTypeFilter
		{
			get
			{
				return _ReportTypeFilter;
			}
			set
			{
				_ReportTypeFilter = value;
			}
		}

		public SelectCircuits()
		{
			// The Light preset is loaded first because the palette colours read on the next lines
			// come from whichever preset is active. Each SolidColorBrush takes the Color value as
			// it is at this moment.
			Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Light);
			MarkerBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
			PrimaryBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
			MainBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
			StrongBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
			AccentLowBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
			AccentHighBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
			SelectedBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
			AlternativeBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
			// Loaded is hooked only after InitializeComponent, and all database work waits for
			// that event. This keeps construction cheap and leaves room for ReportTypeFilter to be
			// set in between.
			InitializeComponent();
			Loaded += SelectCircuits_Loaded;
		}

		private void SelectCircuits_Loaded(object sender, RoutedEventArgs e)
		{
			// The event path always passes false, so saved column choices are kept. Only
			// AutoPopulateButton_Click passes true.
			SelectCircuits_Loaded(false);
		}

		/// <summary>
		/// Rebuilds the whole control for ReportTypeFilter. With restoreToDefault true, it resets
		/// three shared project values and replaces the report's settings object with a new
		/// ReportSettings, so an empty column selection is filled with defaults again. Entities are
		/// read only from each DbSet's Local view, which is why the loads near the top must run
		/// before the switch.
		/// </summary>
		private void SelectCircuits_Loaded(bool restoreToDefault)
		{
			try
			{
				// Check if in design mode
				var isDesignMode = DesignerProperties.GetIsInDesignMode(this);

				// In the designer there is no database or settings, so the control is left as its
				// XAML defines it.
				if (!isDesignMode)
				{
					ProjectSettings = SettingsHelper.CurrentProjectSettings;

					// These seven options start collapsed on every load. Each case below shows
					// only the ones its report uses, so the visible set is decided by the case
					// that runs.
					UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
					ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
					ReportErrorCheckBox.Visibility = Visibility.Collapsed;
					ExpandReportColumnsEquallyPanel.Visibility = Visibility.Collapsed;
					ShowReportOfPanelNameCheckBox.Visibility = Visibility.Collapsed;
					RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Collapsed;
					IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

					using JalnenexProgressDialog progress = new JalnenexProgressDialog();
					try
					{
						// The progress dialog runs as a marquee with no cancel button and is shown
						// before any database work, so the user sees it during the loads.
						progress.AutoClose = false;
						progress.CancelButton = false;
						progress.Marquee = true;
						progress.ShowTimeRemaining = false;
						progress.Show();

						progress.Title = "Get circuits list";
						progress.Line1 = "Please wait...";

						// The context is disposed at the end of this block, so everything the tree
						// and column lists need must be read from it before then.
						using (WorkingDbModel db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
						{
							// Applies the voltage drop report's timeout setting to this context
							// whatever ReportTypeFilter is, and the warning block is filled from
							// the same context.
							DatabaseTimeoutConfig.SetContextTimeout(db, TimeoutType.VoltageDropReport);
							VoiceAlarmNote.Show(WarningTextBlock, db);

							// Legend and Bom read nothing from the local caches, so the five loads
							// are skipped for them. Every other branch queries the Local views.
							// Loading the related sets lets EF Core fix up navigations such as
							// EntitiesTable.Circuits, CircuitDevice.EntitiesTable and DeviceTable
							// without further queries.
							if ((ReportTypeFilter != SelectCircuits.ReportType.Legend) && (ReportTypeFilter != SelectCircuits.ReportType.Bom))
							{
								db.EntitiesTables.Load();
								db.Circuits.Load();
								db.CircuitDevices.Load();
								db.DeviceTables.Include(c => c.DefaultBlockDefinition_BlockId).Load();
								db.LimitTypes.Load();
							}
							var cachingRepo = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;

							var list = new ObservableItemCollection<OriginSelectionClass>();

							// Only these three shared values are reset here. Each case resets its
							// own report settings object separately.
							if (restoreToDefault)
							{
								SettingsHelper.CurrentProjectSettings.SymbolScale = 1;
								SettingsHelper.CurrentProjectSettings.ReportTextHeight = 9;
								SettingsHelper.CurrentProjectSettings.ReportIgnoreEmptyCircuits = true;
							}

							// Cases differ in which panels qualify, whether a panel with no
							// circuit rows is kept, whether column lists are bound, and which
							// filter decides the circuits listed under child origins.
							switch (ReportTypeFilter)
							{
								case SelectCircuits.ReportType.All:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										// One origin per EntitiesTable that has devices on at
										// least one circuit. The name is the calculated dynamic
										// panel name, then the Label, then "N/A", and origins
										// are ordered by the dynamic name.
										var groups = db.CircuitDevices.Local
														.Where(c => c.EntitiesTable.Circuits.Any())
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											// Runs only when at least one panel qualifies, so with
											// no such panel the summary pane stays in the layout.
											SummaryPane.RemoveFromParent();

											OriginSelectionClass os = new OriginSelectionClass();
											// A panel whose device has no default block definition
											// gets a null BlockImage here.
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											// Falls back to the label when the dynamic name is
											// null. Example: PanelName null and Label "P1" gives
											// "P1"; both null gives "N/A".
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											progress.Line2 = $"Panel: {os.PanelName}";

											// For the All report, every circuit of the panel is
											// passed to the hierarchy builder.
											var circuits = entitiesTable.Key.Circuits.ToList();

											List<ChildOriginInfo> childOriginsList;

											// Gives the circuit rows for this panel and, through
											// the out list, the child origins it found. It
											// receives the same progress dialog this routine
											// shows.
											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												// Child origins are deduplicated across all panels
												// by DrawingId and EntityHandle joined with an
												// underscore, and the first panel to report a child
												// wins. Example: DrawingId 4 with EntityHandle "2F"
												// reported by two panels gives the key "4_2F" once
												// and one child entry.
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											// Own origins start checked. Unlike the other circuit
											// reports, All keeps a panel even when its hierarchy
											// produced no rows.
											os.IsChecked = true;

											list.Add(os);
										}

										// A null filter makes each child origin list only those
										// circuits of its table that have a CircuitId.
										ShowChildReferenceOrigins(childOrigins, list, db, null);

										break;
									}
								case SelectCircuits.ReportType.VoltageDrop:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										var groups = db.CircuitDevices.Local
													.Where(c => c.EntitiesTable.Circuits.Any())
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											var circuits = entitiesTable.Key.Circuits
												.ToList();

											progress.Line2 = $"Panel: {os.PanelName}";

											List<ChildOriginInfo> childOriginsList;

											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											os.IsChecked = true;

											// A panel with no circuit rows is left out of the tree
											// here, although its child origins were already
											// collected above.
											bool hasPopulatedList = os.CircuitSelectionClasses.Any();

											if (hasPopulatedList)
											{
												list.Add(os);
											}

											// Everything from here to the end of the loop body
											// sits inside the per-panel loop. It runs once for
											// each listed panel, reloading settings and rebuilding
											// the catalogue each time. When no panel qualifies it
											// does not run at all, and the column lists stay
											// unbound.
											SummaryPane.RemoveFromParent();
											ReportErrorCheckBox.Visibility = Visibility.Collapsed;
											UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
											ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
											IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

											if (restoreToDefault)
											{
												// A new ReportSettings replaces the stored one. The
												// Clear that follows acts on the object
												// CurrentReportSettings still holds, which is the
												// one bound by the previous load or the previous
												// pass, before the reassignment below.
												SettingsHelper.CurrentProjectSettings.PTPReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											// From here on, CurrentReportSettings is the
											// point-to-point settings object of the project
											// settings, so column edits go into it.
											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.PTPReportSettings;

											// A new PTPColumns gives the full catalogue on each
											// pass, so columns an earlier pass removed from the
											// available list are back before the filtering below.
											PTPColumns pTPColumns = new PTPColumns();

											AvailableColumns = pTPColumns.AvailableColumns;

											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
											ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
											ReportErrorCheckBox.Visibility = Visibility.Visible;
											RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;

											// Only an empty selection gets defaults: the
											// catalogue's IsDefault columns in
											// DefaultListDisplayColumnOrder. Example: defaults X
											// with order 2 and Y with order 1 become the selected
											// columns Y then X. A saved, non-empty selection is
											// kept unchanged.
											if (!CurrentReportSettings.ReportColumns.Any())
											{
												foreach (var col in pTPColumns.AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
												{
													CurrentReportSettings.ReportColumns.Add(col);
												}
											}

											// Columns already chosen are removed from the
											// available list by matching ColumnName, not by reference,
											// because saved columns and a freshly built column set
											// are separate objects.
											foreach (var col in CurrentReportSettings.ReportColumns)
											{
												var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

												foreach (var item in matchingItems)
												{
													AvailableColumns.Remove(item);
												}
											}

											CollectionViewSource availableColumnsViewSource = new CollectionViewSource { Source = AvailableColumns };
											// The sort lives on the view, so AvailableColumns
											// keeps its own order while the list box shows names A
											// to Z. A column moved back by
											// RemoveColumnsButton_Click appears in its sorted
											// place.
											availableColumnsViewSource.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

											AvailableColumnsListBox.ItemsSource = availableColumnsViewSource.View;

											CollectionViewSource currentReportSettingsViewSource = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
											// The selected view has no sort, so the list box shows
											// ReportColumns in stored order, with newly added
											// columns at the end.
											ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSource.View;

											currentReportSettingsViewSource.View.CurrentChanged += ReportColumns_CurrentChanged;
										}

										ShowChildReferenceOrigins(childOrigins, list, db, null);
										break;
									}
								case SelectCircuits.ReportType.LumpSumVoltageDrop:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										// Panels qualify here by having a device with a CircuitId.
										// The circuit rows below still come from every circuit of
										// the panel.
										var groups = db.CircuitDevices.Local
													.Where(c => c.CircuitId != null)
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											var circuits = entitiesTable.Key.Circuits
												.ToList();

											progress.Line2 = $"Panel: {os.PanelName}";

											List<ChildOriginInfo> childOriginsList;

											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											os.IsChecked = true;

											bool hasPopulatedList = os.CircuitSelectionClasses.Any();

											if (hasPopulatedList)
											{
												list.Add(os);
											}

											SummaryPane.RemoveFromParent();
											ReportErrorCheckBox.Visibility = Visibility.Collapsed;
											UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
											ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
											IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.LumpSumReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											// Lump-sum voltage drop keeps its own settings object
											// and its own LumpSumColumns catalogue, apart from the
											// point-to-point ones.
											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.LumpSumReportSettings;

											LumpSumColumns lumpSumColumnsVoltageDrop = new LumpSumColumns();

											AvailableColumns = lumpSumColumnsVoltageDrop.AvailableColumns;

											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
											ReportErrorCheckBox.Visibility = Visibility.Visible;
											ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
											RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;

											if (!CurrentReportSettings.ReportColumns.Any())
											{
												foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
												{
													CurrentReportSettings.ReportColumns.Add(col);
												}
											}

											foreach (var col in CurrentReportSettings.ReportColumns)
											{
												var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

												foreach (var item in matchingItems)
												{
													AvailableColumns.Remove(item);
												}
											}

											CollectionViewSource availableColumnsViewSourceVoltageDrop = new CollectionViewSource { Source = AvailableColumns };
											availableColumnsViewSourceVoltageDrop.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

											AvailableColumnsListBox.ItemsSource = availableColumnsViewSourceVoltageDrop.View;

											CollectionViewSource currentReportSettingsViewSourceVoltageDrop = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
											ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSourceVoltageDrop.View;

											currentReportSettingsViewSourceVoltageDrop.View.CurrentChanged += ReportColumns_CurrentChanged;
										}

										ShowChildReferenceOrigins(childOrigins, list, db, null);
										break;
									}
								case SelectCircuits.ReportType.LumpSumDbLoss:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										// Panels qualify by having a device with a CircuitId, as
										// for lump-sum voltage drop.
										var groups = db.CircuitDevices.Local
													.Where(c => c.CircuitId != null)
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											// Only circuits with a positive
											// Voltage take part in this report,
											// both for own origins and, through the filter passed
											// below, for child origins.
											var circuits = entitiesTable.Key.Circuits
												.Where(w => w.Voltage > 0).ToList();

											progress.Line2 = $"Panel: {os.PanelName}";

											List<ChildOriginInfo> childOriginsList;

											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											os.IsChecked = true;

											bool hasPopulatedList = os.CircuitSelectionClasses.Any();

											if (hasPopulatedList)
											{
												list.Add(os);
											}

											SummaryPane.RemoveFromParent();
											ReportErrorCheckBox.Visibility = Visibility.Collapsed;
											UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
											ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
											IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.LumpSumDbLossSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.LumpSumDbLossSettings;

											LumpSumDbLossColumns lumpSumColumnsDbLoss = new LumpSumDbLossColumns();

											AvailableColumns = lumpSumColumnsDbLoss.AvailableColumns;

											// Only the equal-width and error options are shown for
											// this report. The panel-name and panel-level options
											// stay collapsed from the top of the load.
											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
											ReportErrorCheckBox.Visibility = Visibility.Visible;

											if (!CurrentReportSettings.ReportColumns.Any())
											{
												foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
												{
													CurrentReportSettings.ReportColumns.Add(col);
												}
											}

											foreach (var col in CurrentReportSettings.ReportColumns)
											{
												var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

												foreach (var item in matchingItems)
												{
													AvailableColumns.Remove(item);
												}
											}

											CollectionViewSource availableColumnsViewSourceDbLoss = new CollectionViewSource { Source = AvailableColumns };
											availableColumnsViewSourceDbLoss.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

											AvailableColumnsListBox.ItemsSource = availableColumnsViewSourceDbLoss.View;

											CollectionViewSource currentReportSettingsViewSourceDbLoss = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
											ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSourceDbLoss.View;

											currentReportSettingsViewSourceDbLoss.View.CurrentChanged += ReportColumns_CurrentChanged;
										}

										// This filter replaces the default CircuitId check for
										// child origins. A child circuit with Voltage 0 is left
										// out even when it has a CircuitId.
										ShowChildReferenceOrigins(childOrigins, list, db, x => x.Voltage > 0);
										break;
									}
								case SelectCircuits.ReportType.DeviceSchedule:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										// Panels qualify as for All: a device on them belongs to a
										// table that has at least one circuit.
										var groups = db.CircuitDevices.Local
													.Where(c => c.EntitiesTable.Circuits.Any())
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											var circuits = entitiesTable.Key.Circuits
												.ToList();

											progress.Line2 = $"Panel: {os.PanelName}";

											List<ChildOriginInfo> childOriginsList;

											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											os.IsChecked = true;

											bool hasPopulatedList = os.CircuitSelectionClasses.Any();

											if (hasPopulatedList)
											{
												list.Add(os);
											}

											SummaryPane.RemoveFromParent();
											ReportErrorCheckBox.Visibility = Visibility.Collapsed;
											UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
											ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
											IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.DeviceScheduleReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.DeviceScheduleReportSettings;

											DeviceScheduleColumns lumpSumColumnsDeviceSchedule = new DeviceScheduleColumns();

											AvailableColumns = lumpSumColumnsDeviceSchedule.AvailableColumns;

											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
											ReportErrorCheckBox.Visibility = Visibility.Visible;
											ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
											RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;

											if (!CurrentReportSettings.ReportColumns.Any())
											{
												foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
												{
													CurrentReportSettings.ReportColumns.Add(col);
												}
											}

											foreach (var col in CurrentReportSettings.ReportColumns)
											{
												var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

												foreach (var item in matchingItems)
												{
													AvailableColumns.Remove(item);
												}
											}

											CollectionViewSource availableColumnsViewSourceDeviceSchedule = new CollectionViewSource { Source = AvailableColumns };
											availableColumnsViewSourceDeviceSchedule.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

											AvailableColumnsListBox.ItemsSource = availableColumnsViewSourceDeviceSchedule.View;

											CollectionViewSource currentReportSettingsViewSourceDeviceSchedule = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
											ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSourceDeviceSchedule.View;

											currentReportSettingsViewSourceDeviceSchedule.View.CurrentChanged += ReportColumns_CurrentChanged;
										}

										// Child origins list only circuits with at least one
										// device; a circuit whose CircuitDevices is empty is left
										// out.
										ShowChildReferenceOrigins(childOrigins, list, db, x => x.CircuitDevices.Any());

										break;
									}
								case SelectCircuits.ReportType.SpeakerSchedule:
									{
										Dictionary<string, ChildOriginInfo> childOrigins = new Dictionary<string, ChildOriginInfo>();

										// Panels qualify by having a device with a CircuitId, as
										// in the lump-sum branches.
										var groups = db.CircuitDevices.Local
													.Where(c => c.CircuitId != null)
														.GroupBy(d => d.EntitiesTable)
														.Select(g => new
														{
															EntitiesTable = g,
															DynPanel = g.Key.PanelName,
															DevicePanel = g.Key.Label ?? "N/A"
														})
														.OrderBy(o => o.DynPanel)
														.ToList();

										foreach (var group in groups)
										{
											var entitiesTable = group.EntitiesTable;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.Key.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.Key.DrawingId;
											os.EntityHandle = entitiesTable.Key.EntityHandle;
											os.PanelName = group.DynPanel ?? group.DevicePanel;
											os.PartNo = entitiesTable.Key.DeviceTable.PartNo;

											var circuits = entitiesTable.Key.Circuits
												.ToList();

											progress.Line2 = $"Panel: {os.PanelName}";

											List<ChildOriginInfo> childOriginsList;

											List<CircuitSelectionClass> hierarchyRows = CircuitHierarchyHelper.BuildCircuitHierarchy(circuits, db, out childOriginsList, progress);

											foreach (var x in hierarchyRows)
											{
												os.CircuitSelectionClasses.Add(x);
											}

											foreach (var child in childOriginsList)
											{
												string key = $"{child.DrawingId}_{child.EntityHandle}";
												if (!childOrigins.ContainsKey(key))
												{
													childOrigins[key] = child;
												}
											}

											os.IsChecked = true;

											bool hasPopulatedList = os.CircuitSelectionClasses.Any();

											if (hasPopulatedList)
											{
												list.Add(os);
											}

											SummaryPane.RemoveFromParent();
											ReportErrorCheckBox.Visibility = Visibility.Collapsed;
											UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Collapsed;
											ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Collapsed;
											IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Collapsed;

											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.DbLossReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											// The speaker schedule stores its column choices in
											// DbLossReportSettings and takes its catalogue from
											// DbLossColumns.
											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.DbLossReportSettings;

											DbLossColumns lumpSumColumnsDbLoss = new DbLossColumns();

											AvailableColumns = lumpSumColumnsDbLoss.AvailableColumns;

											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
											ReportErrorCheckBox.Visibility = Visibility.Visible;
											ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
											RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;

											if (!CurrentReportSettings.ReportColumns.Any())
											{
												foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
												{
													CurrentReportSettings.ReportColumns.Add(col);
												}
											}

											foreach (var col in CurrentReportSettings.ReportColumns)
											{
												var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

												foreach (var item in matchingItems)
												{
													AvailableColumns.Remove(item);
												}
											}

											CollectionViewSource availableColumnsViewSourceDbLoss = new CollectionViewSource { Source = AvailableColumns };
											availableColumnsViewSourceDbLoss.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

											AvailableColumnsListBox.ItemsSource = availableColumnsViewSourceDbLoss.View;

											CollectionViewSource currentReportSettingsViewSourceDbLoss = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
											ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSourceDbLoss.View;

											currentReportSettingsViewSourceDbLoss.View.CurrentChanged += ReportColumns_CurrentChanged;
										}

										// Child origins list only circuits with a known, positive
										// CurrentLimit.
										ShowChildReferenceOrigins(childOrigins, list, db, x => x.CurrentLimit > 0);
										break;
									}
								case SelectCircuits.ReportType.BatteryCalc:
									{
										// Only panels whose device generates a battery calculation are offered.
										// No circuit rows are built, so the tree shows panels
										// only.
										var panels =
											db.EntitiesTables.Local
											.Where(w => w.DeviceTable.GenerateBatteryCalculation == true)
											.Select(g => new
											{
												key = g,
												DynPanel = g.PanelName
											})
											.OrderBy(o => o.DynPanel)
											.ToList();

										foreach (var panel in panels)
										{
											// The option changes and the GeneralPanel removal sit
											// inside the loop, so with no qualifying panel the
											// options keep the state set at the top of the load.
											var entitiesTable = panel.key;

											ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
											RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;

											GeneralPanel.RemoveFromParent();

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.DrawingId;
											os.EntityHandle = entitiesTable.EntityHandle;
											os.PanelName = panel.DynPanel;
											os.PartNo = entitiesTable.DeviceTable.PartNo;
											// Each qualifying panel is added checked with no child
											// origins, so ButtonOk_Click finds no circuit rows for
											// this report.
											os.IsChecked = true;
											list.Add(os);

											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.BatteryCalcSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											// No column lists are bound for battery calculations.
											// Only CurrentReportSettings changes, and only when at
											// least one panel qualifies.
											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.BatteryCalcSettings;
										}

										break;
									}
								case SelectCircuits.ReportType.PanelSummary:
									{
										// The summary options take the place of the general panel,
										// and speaker sizing is hidden for this report.
										GeneralPanel.RemoveFromParent();
										PanelSummaryPanel.Visibility = Visibility.Visible;
										SpeakerSizingCheckBox.Visibility = Visibility.Collapsed;

										if (restoreToDefault)
										{
											// Here the reset only swaps in a new ReportSettings
											// and does not clear the old object's columns.
											SettingsHelper.CurrentProjectSettings.PanelSummarySettings = new ReportSettings();
										}

										CurrentReportSettings = SettingsHelper.CurrentProjectSettings.PanelSummarySettings;

										// The two radio buttons mirror
										// UsePointToPointCalcInPanelSummary. Checking one can
										// raise its Checked handler, which writes the same value
										// back through ProjectSettings, assigned at the top of the
										// load.
										CalcDropDropRadioButton.IsChecked = ProjectSettings.UsePointToPointCalcInPanelSummary;
										FlatCalcRadioButton.IsChecked = !ProjectSettings.UsePointToPointCalcInPanelSummary;

										// A panel qualifies when any of its devices has a
										// CircuitId. No circuit rows or child origins are built
										// for the summary.
										var panels =
											db.EntitiesTables.Local
											.Where(w => w.CircuitDevices.Any(a => a.CircuitId != null))
											.Select(g => new
											{
												key = g,
												DynPanel = g.PanelName
											})
											.OrderBy(o => o.DynPanel)
											.ToList();

										foreach (var panel in panels)
										{
											var entitiesTable = panel.key;

											OriginSelectionClass os = new OriginSelectionClass();
											os.BlockImage = entitiesTable.DeviceTable.DefaultBlockDefinition_BlockId?.BlockImage;
											os.DrawingId = entitiesTable.DrawingId;
											os.EntityHandle = entitiesTable.EntityHandle;
											os.PanelName = panel.DynPanel;
											os.PartNo = entitiesTable.DeviceTable.PartNo;
											os.IsChecked = true;
											list.Add(os);
										}
										break;
									}
								case SelectCircuits.ReportType.Legend:
								case SelectCircuits.ReportType.Bom:
									{
										// Hiding the search pane and grid and setting the split
										// width to 0 leaves only the option and column area. The
										// tree still receives an empty list after the switch.
										OriginSearchPanel.PaneHeaderVisibility = Visibility.Collapsed;
										OriginSearchGrid.Visibility = Visibility.Collapsed;
										MainSplitContainer.Width = 0;
										ReportErrorCheckBox.Visibility = Visibility.Collapsed;
										SummaryPane.RemoveFromParent();
										UseExistingChatterRatioProjectCheckBox.Visibility = Visibility.Visible;
										ShowWiringDiagramCircuitIDCheckBox.Visibility = Visibility.Visible;
										ShowReportOfPanelNameCheckBox.Visibility = Visibility.Visible;
										RemovePanelLevelInCircuitWiringDiagramCheckBox.Visibility = Visibility.Visible;
										IgnoreEmptyCircuitsCheckBox.Visibility = Visibility.Visible;

										// Only Legend shows the equal-width columns option; Bom
										// leaves it collapsed.
										if (ReportTypeFilter == ReportType.Legend)
										{
											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.LegendReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.LegendReportSettings;
											LegendColumns legendColumns = new LegendColumns();
											AvailableColumns = legendColumns.AvailableColumns;

											ExpandReportColumnsEquallyPanel.Visibility = Visibility.Visible;
										}
										else
										{
											if (restoreToDefault)
											{
												SettingsHelper.CurrentProjectSettings.BOMReportSettings = new ReportSettings();

												CurrentReportSettings.ReportColumns.Clear();
											}

											CurrentReportSettings = SettingsHelper.CurrentProjectSettings.BOMReportSettings;
											BOMColumns bOMColumns = new BOMColumns();
											AvailableColumns = bOMColumns.AvailableColumns;
										}

										// Here the default fill, filtering and binding run once,
										// outside any loop, so the column lists are bound even
										// with no panels in the project.
										if (!CurrentReportSettings.ReportColumns.Any())
										{
											foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
											{
												CurrentReportSettings.ReportColumns.Add(col);
											}
										}

										foreach (var col in CurrentReportSettings.ReportColumns)
										{
											var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

											foreach (var item in matchingItems)
											{
												AvailableColumns.Remove(item);
											}
										}

										CollectionViewSource availableColumnsViewSource = new CollectionViewSource { Source = AvailableColumns };
										availableColumnsViewSource.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

										AvailableColumnsListBox.ItemsSource = availableColumnsViewSource.View;

										CollectionViewSource currentReportSettingsViewSource = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
										ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSource.View;

										currentReportSettingsViewSource.View.CurrentChanged += ReportColumns_CurrentChanged;
										break;
									}
								case SelectCircuits.ReportType.CableAndWire:
									{
										// The origin side is hidden as for Legend and Bom, but
										// none of the options collapsed at the top are shown
										// again, so only the column lists remain for this report.
										OriginSearchPanel.PaneHeaderVisibility = Visibility.Collapsed;
										OriginSearchGrid.Visibility = Visibility.Collapsed;
										MainSplitContainer.Width = 0;
										SummaryPane.RemoveFromParent();

										if (restoreToDefault)
										{
											SettingsHelper.CurrentProjectSettings.CableReportSettings = new ReportSettings();

											CurrentReportSettings.ReportColumns.Clear();
										}

										CurrentReportSettings = SettingsHelper.CurrentProjectSettings.CableReportSettings;
										CableColumns cableColumns = new CableColumns();
										AvailableColumns = cableColumns.AvailableColumns;

										if (!CurrentReportSettings.ReportColumns.Any())
										{
											foreach (var col in AvailableColumns.Where(w => w.IsDefault).OrderBy(o => o.DefaultListDisplayColumnOrder))
											{
												CurrentReportSettings.ReportColumns.Add(col);
											}
										}

										foreach (var col in CurrentReportSettings.ReportColumns)
										{
											var matchingItems = AvailableColumns.Where(w => w.ColumnName == col.ColumnName).ToList();

											foreach (var item in matchingItems)
											{
												AvailableColumns.Remove(item);
											}
										}

										CollectionViewSource availableColumnsViewSourceCable = new CollectionViewSource { Source = AvailableColumns };
										availableColumnsViewSourceCable.SortDescriptions.Add(new SortDescription("ColumnName", ListSortDirection.Ascending));

										AvailableColumnsListBox.ItemsSource = availableColumnsViewSourceCable.View;

										CollectionViewSource currentReportSettingsViewSourceCable = new CollectionViewSource { Source = CurrentReportSettings.ReportColumns };
										ColumnsSelectedListBox.ItemsSource = currentReportSettingsViewSourceCable.View;

										currentReportSettingsViewSourceCable.View.CurrentChanged += ReportColumns_CurrentChanged;
										break;
									}
							}

							// For a value with no case above, such as ConduitFillSchedule,
							// SpeakerSummary or PTPSummary, the list is still empty and the tree
							// shows nothing.
							OriginTreeView.ItemsSource = list;

							// Expanding every origin shows all circuit rows at once after each
							// load.
							OriginTreeView.ExpandAll();
						}
					}
					finally
					{
						// Runs on success and on failure before the outer catch, so the progress
						// dialog is closed before any error message box opens.
						progress.Close();
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception from the load lands here and is shown only as its message.
				// Controls changed before the failure keep their new state.
				System.Windows.MessageBox.Show(ex.Message, "Get circuits list", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void ReportColumns_CurrentChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Appends one unchecked origin per collected child after all own origins, sorted by
		/// PanelName, with "[Child] " prefixed and IsChildOriginReference set. Circuit rows come
		/// from the matching EntitiesTable in the local cache, so EntitiesTables must already be
		/// loaded. When no match is found, the child is still added with no circuit rows. filter
		/// picks that table's circuits; when it is null, only circuits with a CircuitId are listed.
		/// </summary>
		private void ShowChildReferenceOrigins(Dictionary<string, ChildOriginInfo> childOrigins, ObservableItemCollection<OriginSelectionClass> list, WorkingDbModel db, Func<jalnenex.workingdb.Circuit, bool> filter)
		{
			foreach (var child in childOrigins.Values.OrderBy(o => o.PanelName))
			{
				// Matches on the same DrawingId and EntityHandle pair that formed the
				// deduplication key.
				var refOrigin =
					db.EntitiesTables.Local
					.FirstOrDefault(f => (f.DrawingId == child.DrawingId) && (f.EntityHandle == child.EntityHandle));

				OriginSelectionClass childOriginSelectionClass = new OriginSelectionClass
				{
					BlockImage = child.BlockImage,
					DrawingId = child.DrawingId,
					EntityHandle = child.EntityHandle,
					PanelName = $"[Child] {child.PanelName}",
					PartNo = child.PartNo,
					IsChildOriginReference = true,
					IsChecked = false
				};

				if (refOrigin != null)
				{
					// When a filter is given it alone decides, so a circuit passing it is listed
					// even without a CircuitId.
					var circuits = filter != null ? refOrigin.Circuits.Where(filter).ToList() : refOrigin.Circuits.Where(w => w.CircuitId != null).ToList();

					// Child circuits are flat, all at HierarchyLevel 0, and ordered by
					// CircuitName.
					foreach (var circuit in circuits.OrderBy(o => o.CircuitName))
					{
						CircuitSelectionClass circuitSelectionClass = new CircuitSelectionClass
						{
							CircuitId = circuit.CircuitId,
							DisplayName = circuit.DisplayNameWithQty,
							HierarchyLevel = 0,
							IsChecked = false
						};

						childOriginSelectionClass.CircuitSelectionClasses.Add(circuitSelectionClass);
					}
				}

				list.Add(childOriginSelectionClass);
			}
		}

		private void CheckAllButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only the top-level origins are assigned; circuit rows are not touched by this
				// loop. ItemsSource is null before the first load and in the designer, and the
				// cast with the null check turns that into no action.
				var origins = OriginTreeView.ItemsSource as ObservableItemCollection<OriginSelectionClass>;
				if (origins != null)
				{
					foreach (var origin in origins)
					{
						origin.IsChecked = true;
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		private void UncheckAllButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Mirror of CheckAllButton_Click, clearing IsChecked on the origins only.
				var origins = OriginTreeView.ItemsSource as ObservableItemCollection<OriginSelectionClass>;
				if (origins != null)
				{
					foreach (var origin in origins)
					{
						origin.IsChecked = false;
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		private void ExpandAllButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				OriginTreeView.ExpandAll();
			}
			catch (Exception ex)
			{

			}
		}

		private void CollapseAllButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				OriginTreeView.CollapseAll();
			}
			catch (Exception ex)
			{

			}
		}

		private void ButtonCancel_Click(object sender, RoutedEventArgs e)
		{
		}

		// All circuits of the listed origins
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<CircuitSelectionClass> _SelectedCircuits = new List<CircuitSelectionClass>();
		/// <summary>
		/// Replaced with a new list on each OK press. Until then it is the empty list created here.
		/// </summary>
		public List<CircuitSelectionClass> SelectedCircuits
		{
			get
			{
				return _SelectedCircuits;
			}
			set
			{
				_SelectedCircuits = value;
			}
		}

		// The origins that are checked in the tree view
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<OriginSelectionClass> _SelectedPanels = new List<OriginSelectionClass>();
		/// <summary>
		/// Replaced with a new list on each OK press, like SelectedCircuits.
		/// </summary>
		public List<OriginSelectionClass> SelectedPanels
		{
			get
			{
				return _SelectedPanels;
			}
			set
			{
				_SelectedPanels = value;
			}
		}

		/// <summary>
		/// Builds the results the caller reads after the window closes, saves the project settings,
		/// and closes the host only if the save succeeds.
		/// </summary>
		private void ButtonOk_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Fresh lists on each press mean a second press after a failed save does not
				// duplicate entries. Circuit rows are taken from every origin, checked or not, and
				// include the child origins' rows. Only origins whose IsChecked equals true count
				// as selected panels. The save that follows writes the CurrentProjectSettings
				// object that the report settings, column lists and radio buttons were editing.
				SelectedPanels = new List<OriginSelectionClass>();
				SelectedCircuits = new List<CircuitSelectionClass>();

				var treeView = OriginTreeView.ItemsSource as ObservableItemCollection<OriginSelectionClass>;
				if (treeView != null)
				{
					// Collect the circuits of every origin
					foreach (var item in treeView.SelectMany(s => s.CircuitSelectionClasses))
					{
						SelectedCircuits.Add(item);
					}

					// Collect the checked origins
					foreach (var panel in treeView.Where(w => w.IsChecked == true))
					{
						SelectedPanels.Add(panel);
					}
				}

				// Save project settings
				SettingsHelper.SaveProjectSettings(SettingsHelper.CurrentProjectSettings);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, "Save project settings", MessageBoxButton.OK, MessageBoxImage.Error);
				// A failed save shows its message and returns before DialogResult is set, so the
				// window stays open with the user's choices intact.
				return;
			}
			// Close the dialog with success result
			Host.DialogResult = true;
			// Host must have been set by the opener. DialogResult true followed by Close signals
			// success to the code that showed the window.
			Host.Close();
		}

		private void AddColumnsButton_Click(object sender, RoutedEventArgs e)
		{
			// The selection is copied first because removing an item from AvailableColumns also
			// removes it from the list box's SelectedItems, which would change that collection
			// during the loop. Each column object moves as is and is appended at the end of the
			// selected list, so it becomes the last report column.
			List<ReportColumn> datasource = AvailableColumnsListBox.SelectedItems.Cast<ReportColumn>().ToList();

			foreach (var item in datasource)
			{
				AvailableColumns.Remove(item);
				CurrentReportSettings.ReportColumns.Add(item);
			}
		}

		private void RemoveColumnsButton_Click(object sender, RoutedEventArgs e)
		{
			// Copied for the same reason as in AddColumnsButton_Click. Columns return to
			// AvailableColumns, where the sorted view shows them by name, and leave ReportColumns.
			List<ReportColumn> datasource = ColumnsSelectedListBox.SelectedItems.Cast<ReportColumn>().ToList();

			foreach (var item in datasource)
			{
				AvailableColumns.Add(item);
				CurrentReportSettings.ReportColumns.Remove(item);
			}
		}

		private void ResetOverallReportWidth(object sender, RoutedEventArgs e)
		{
			// Clears the overall width on whichever settings object the current report type put
			// into CurrentReportSettings.
			CurrentReportSettings.OverallReportWidthUnits = null;
		}

		private void AutoPopulateButton_Click(object sender, RoutedEventArgs e)
		{
			// Reruns the full load with defaults, including the database reads. The report's
			// settings object is replaced, and because the new selection is empty, the catalogue's
			// default columns are chosen again.
			SelectCircuits_Loaded(true);
		}

		private void CalcDropDropRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// ProjectSettings is assigned only in the load routine, so a Checked event raised
			// before that is ignored.
			if (ProjectSettings != null)
			{
				ProjectSettings.UsePointToPointCalcInPanelSummary = true;
			}
		}

		private void FlatCalcRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (ProjectSettings != null)
			{
				ProjectSettings.UsePointToPointCalcInPanelSummary = false;
			}
		}

		/// <summary>
		/// The load routine's switch matches on numeric value, so each alias below enters the case
		/// of the member it equals. Example: PointToPoint is 1, the value of VoltageDrop, and takes
		/// the VoltageDrop branch. ConduitFillSchedule, SpeakerSummary and PTPSummary have no case
		/// there.
		/// </summary>
		[Flags]
		public enum ReportType : int
		{
			All = 0,
			VoltageDrop = 1,
			DeviceSchedule = 2,
			SpeakerSchedule = 3,
			BatteryCalc = 4,
			Legend = 5,
			Bom = 6,
			CableAndWire = 7,
			LumpSumVoltageDrop = 8,
			LumpSumDbLoss = 9,
			ConduitFillSchedule = 10,
			PanelSummary = 11,
			SpeakerSummary = 12,
			PTPSummary = 13,
			// Names the export commands open the window under: the same filters as Bom and BatteryCalc.
			ExportBomCsv = Bom,
			ExportBatteryCalculations = BatteryCalc,
			// Names the point-to-point and lump-sum report commands open the window under.
			PointToPoint = VoltageDrop,
			LumpSum = LumpSumVoltageDrop,
			// Names the in-drawing report and export commands open the window under.
			BOMReport = Bom,
			DecibelCalculations = LumpSumDbLoss,
			DbLoss = LumpSumDbLoss,
			Schedule = DeviceSchedule,
			Device = DeviceSchedule,
			CableLegend = CableAndWire,
			BatteryCalculations = BatteryCalc,
			LegendSchedule = Legend,
			Speaker = SpeakerSchedule,
			Standard = VoltageDrop,
			TroubleshootingLumpSum = LumpSumVoltageDrop,
		}
	}
}

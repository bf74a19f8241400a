/*
 * Builds the main window's code-behind, which sets up a colour palette and bindable dependency
 * properties, wires the window's lifetime events, and checks an Entity Framework data context for
 * unsaved changes. The constructor fills the brushes and colour models, loads the markup, then
 * hooks ContentRendered so that LoadServerConnection runs only after the first render. It also
 * registers ApplyConnectionChange through AddConnectionChangedHandler, so connection changes are
 * marshalled onto the window's dispatcher. Closing runs ConfirmClose, which commits pending edits
 * and asks whether to save tracked changes. LoadFilters and RefreshView also commit pending edits
 * before they rebuild or refresh collection views that they find by resource key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using jalnenex.master.Classes;
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;

namespace App
{
	public sealed partial class MainWindow : Window, IComponentConnector, IStyleConnector
	{
		/// <summary>
		/// Static, so this one delegate field is shared by every MainWindow instance rather than
		/// held per window.
		/// </summary>
		private static ConnectionChangedHandler connectionChangedHandlers;

		private ServerDataMdfContext dataContext;

		/// <summary>
		/// Readonly and assigned once, as the very last step of the constructor, with this window
		/// passed in. Everything else in the constructor is already set when it is created.
		/// </summary>
		private readonly WindowController configuration;

		private bool filterEnabled;

		private Guid selectedId;

		/// <summary>
		/// The registered name comes from ResourceLookup.bd, and bindings and styles refer to the
		/// property by that name. The default is null, so BlockOrientations reads null until a list
		/// is assigned.
		/// </summary>
		public static readonly DependencyProperty BlockOrientationsProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903434), typeof(List<BlockOrientation>), typeof(MainWindow), new PropertyMetadata((object)null));

		/// <summary>
		/// Assigning a new list raises a property change for bindings. Adding to or removing from
		/// the current list raises nothing, because List&lt;T&gt; sends no collection
		/// notifications.
		/// </summary>
		public List<BlockOrientation> BlockOrientations
		{
			get
			{
				return (List<BlockOrientation>)GetValue(BlockOrientationsProperty);
			}
			set
			{
				SetValue(BlockOrientationsProperty, value);
			}
		}

		/// <summary>
		/// Follows the same pattern as BlockOrientations: the name is resolved through
		/// ResourceLookup.bd and the default value is null.
		/// </summary>
		public static readonly DependencyProperty PartTypesProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903474), typeof(List<PartType>), typeof(MainWindow), new PropertyMetadata((object)null));

		public List<PartType> PartTypes
		{
			get
			{
				return (List<PartType>)GetValue(PartTypesProperty);
			}
			set
			{
				SetValue(PartTypesProperty, value);
			}
		}

		public static readonly DependencyProperty FlagOneProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903458), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

		/// <summary>
		/// Registered without metadata, so its default is still false, the default of bool, the
		/// same as FlagOne and FlagThree, which state it explicitly.
		/// </summary>
		public static readonly DependencyProperty FlagTwoProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903389), typeof(bool), typeof(MainWindow));

		/// <summary>
		/// Null by default. The constructor replaces it with a collection holding one entry, and
		/// because the collection is observable, later adds and removes reach bound controls
		/// without reassigning the property.
		/// </summary>
		public static readonly DependencyProperty ColorModelsProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903375), typeof(ObservableCollection<ColorModel>), typeof(MainWindow), new PropertyMetadata((object)null));

		/// <summary>
		/// TitleInfo and ServerName stay null until the constructor sets them, which happens after
		/// InitializeComponent.
		/// </summary>
		public static readonly DependencyProperty TitleInfoProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903409), typeof(string), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty ServerNameProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903393), typeof(string), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty FlagThreeProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903572), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

		/// <summary>
		/// These brush properties all default to null. The constructor assigns brushes built from
		/// GreenPalette through properties such as AccentHighBrush, MarkerBrush and MainBrush.
		/// </summary>
		public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903555), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903596), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty AccentHighBrushProperty2 = DependencyProperty.Register(ResourceLookup.bd(-2065903520), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty AccentLowBrushProperty2 = DependencyProperty.Register(ResourceLookup.bd(-2065903494), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065903529), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065902683), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065902667), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register(ResourceLookup.bd(-2065902720), typeof(SolidColorBrush), typeof(MainWindow), new PropertyMetadata((object)null));

		/// <summary>
		/// The internal fields from here through TreeView hold named elements of the window's
		/// markup, and InitializeComponent connects them through IComponentConnector. They stay
		/// null until InitializeComponent has run, so code in the constructor must not touch them
		/// before that call. RootWindow has this window's own type.
		/// </summary>
		internal MainWindow RootWindow;

		internal Telerik.Windows.Controls.RadBusyIndicator BusyIndicator;

		internal Telerik.Windows.Controls.RadRibbonView RibbonView;

		internal Telerik.Windows.Controls.RadRibbonBackstageItem BackstageItem1;

		internal Telerik.Windows.Controls.RadRibbonBackstageItem BackstageItem2;

		internal Telerik.Windows.Controls.RadRibbonBackstageItem BackstageItem3;

		internal Telerik.Windows.Controls.RadRibbonBackstageItem BackstageItem4;

		internal Telerik.Windows.Controls.RadRibbonTab RibbonTab;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton1;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton2;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton3;

		internal Telerik.Windows.Controls.RadComboBox ComboBox;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton4;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton5;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton6;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton7;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton8;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton9;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton10;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton11;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton12;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton13;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton14;

		internal Telerik.Windows.Controls.RadRibbonButton RibbonButton15;

		/// <summary>
		/// The docking host that contains the grids and their button groups declared below. Each
		/// RadGridView field is followed by its columns and the buttons that belong to it.
		/// </summary>
		internal Telerik.Windows.Controls.RadDocking Docking;

		internal Telerik.Windows.Controls.RadGridView GridView1;

		internal Telerik.Windows.Controls.RadButton Button1;

		internal Telerik.Windows.Controls.RadButton Button2;

		internal Telerik.Windows.Controls.RadButton Button3;

		internal Telerik.Windows.Controls.RadGridView GridView2;

		internal Telerik.Windows.Controls.RadButton Button4;

		internal Telerik.Windows.Controls.RadButton Button5;

		internal Telerik.Windows.Controls.RadGridView DeviceTablesGrid;

		internal Telerik.Windows.Controls.GridViewComboBoxColumn ComboBoxColumn1;

		internal Telerik.Windows.Controls.GridViewComboBoxColumn ComboBoxColumn2;

		internal Telerik.Windows.Controls.GridViewComboBoxColumn ComboBoxColumn3;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn1;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn2;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn3;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn4;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn5;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn6;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn7;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn8;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn9;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn10;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn11;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn12;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn13;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn14;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn15;

		/// <summary>
		/// The only check-box column in the device table grid. Every other column in that grid is a
		/// plain data or combo-box column.
		/// </summary>
		internal Telerik.Windows.Controls.GridViewCheckBoxColumn CheckBoxColumn;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn16;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn17;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn18;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn19;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn20;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn21;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn22;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn23;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn24;

		internal Telerik.Windows.Controls.RadButton Button6;

		internal Telerik.Windows.Controls.RadButton Button7;

		internal Telerik.Windows.Controls.RadButton Button8;

		internal Telerik.Windows.Controls.RadGridView CableGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn25;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn26;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn27;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn28;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn29;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn30;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn31;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn32;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn33;

		internal Telerik.Windows.Controls.RadButton Button9;

		internal Telerik.Windows.Controls.RadButton Button10;

		internal Telerik.Windows.Controls.RadButton Button11;

		internal Telerik.Windows.Controls.RadGridView ConduitsGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn34;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn35;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn36;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn37;

		internal Telerik.Windows.Controls.RadButton Button12;

		internal Telerik.Windows.Controls.RadButton Button13;

		internal Telerik.Windows.Controls.RadButton Button14;

		internal Telerik.Windows.Controls.RadGridView BlockDefinitionGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn38;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn39;

		internal Telerik.Windows.Controls.RadButton Button15;

		internal Telerik.Windows.Controls.RadGridView GridView7;

		internal Telerik.Windows.Controls.RadButton Button16;

		internal Telerik.Windows.Controls.RadButton Button17;

		internal Telerik.Windows.Controls.RadGridView GridView8;

		internal Telerik.Windows.Controls.RadButton Button18;

		internal Telerik.Windows.Controls.RadButton Button19;

		internal Telerik.Windows.Controls.RadGridView CategoryGrid;

		internal Telerik.Windows.Controls.RadButton Button20;

		internal Telerik.Windows.Controls.RadButton Button21;

		internal Telerik.Windows.Controls.RadGridView GridView10;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn40;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn41;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn42;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn43;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn44;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn45;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn46;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn47;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn48;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn49;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn50;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn51;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn52;

		internal Telerik.Windows.Controls.RadButton Button22;

		internal Telerik.Windows.Controls.RadButton Button23;

		internal Telerik.Windows.Controls.RadGridView GridView11;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn53;

		internal Telerik.Windows.Controls.RadButton Button24;

		internal Telerik.Windows.Controls.RadButton Button25;

		internal Telerik.Windows.Controls.RadGridView GridView12;

		internal Telerik.Windows.Controls.RadButton Button26;

		internal Telerik.Windows.Controls.RadButton Button27;

		internal Telerik.Windows.Controls.RadButton Button28;

		internal Telerik.Windows.Controls.RadGridView DeviceGrid;

		internal Telerik.Windows.Controls.RadButton Button29;

		internal Telerik.Windows.Controls.RadButton Button30;

		internal Telerik.Windows.Controls.RadGridView DeviceTemplateGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn54;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn55;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn56;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn57;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn58;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn59;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn60;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn61;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn62;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn63;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn64;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn65;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn66;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn67;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn68;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn69;

		internal Telerik.Windows.Controls.RadButton Button31;

		internal Telerik.Windows.Controls.RadButton Button32;

		internal Telerik.Windows.Controls.RadButton Button33;

		internal Telerik.Windows.Controls.RadGridView CircuitGroupGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn70;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn71;

		internal Telerik.Windows.Controls.RadButton Button34;

		internal Telerik.Windows.Controls.RadButton Button35;

		internal Telerik.Windows.Controls.RadButton Button36;

		internal Telerik.Windows.Controls.RadGridView CircuitDeviceGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn72;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn73;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn74;

		internal Telerik.Windows.Controls.RadButton Button37;

		internal Telerik.Windows.Controls.RadButton Button38;

		internal Telerik.Windows.Controls.RadGridView CircuitGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn75;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn76;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn77;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn78;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn79;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn80;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn81;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn82;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn83;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn84;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn85;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn86;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn87;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn88;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn89;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn90;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn91;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn92;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn93;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn94;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn95;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn96;

		internal Telerik.Windows.Controls.RadButton Button39;

		internal Telerik.Windows.Controls.RadButton Button40;

		internal Telerik.Windows.Controls.RadButton Button41;

		internal Telerik.Windows.Controls.RadGridView CircuitLimitGrid;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn97;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn98;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn99;

		internal Telerik.Windows.Controls.GridViewDataColumn DataColumn100;

		internal Telerik.Windows.Controls.RadButton Button42;

		internal Telerik.Windows.Controls.RadButton Button43;

		internal Telerik.Windows.Controls.RadGridView GridView19;

		internal Telerik.Windows.Controls.RadGridView GridView20;

		internal Telerik.Windows.Controls.RadButton Button44;

		internal Telerik.Windows.Controls.RadButton Button45;

		internal Telerik.Windows.Controls.RadGridView GridView21;

		internal Telerik.Windows.Controls.RadButton Button46;

		internal Telerik.Windows.Controls.RadButton Button47;

		internal Telerik.Windows.Controls.RadGridView GridView22;

		internal Telerik.Windows.Controls.RadButton Button48;

		internal Telerik.Windows.Controls.RadButton Button49;

		internal Telerik.Windows.Controls.RadTreeView TreeView;

		private bool isComponentLoaded;

		public MainWindow()
		{
			// The light preset is loaded first so that every brush below is made from the light
			// colour variation. Each SolidColorBrush copies its Color value when it is
			// constructed, so later palette changes do not reach these brushes.
			GreenPalette.LoadPreset(GreenPalette.ColorVariation.Light);
			MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
			PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
			MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
			StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
			AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
			AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
			SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
			AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
			// The collection starts with a single ColorModel whose CustomColor has red 255, green
			// 99 and blue 255.
			ColorModels = new ObservableCollection<ColorModel>();
			ColorModels.Add(new ColorModel
			{
				CustomColor = Color.FromRgb(byte.MaxValue, 99, byte.MaxValue)
			});
			// Brushes and ColorModels are assigned before the markup loads, so bindings find
			// values on their first evaluation. TitleInfo and ServerName are set only after the
			// markup has loaded.
			InitializeComponent();
			TitleInfo = ResourceLookup.bd(-2065903295);
			ServerName = ResourceLookup.bd(-2065903343);
			// The server connection is not opened in the constructor. It waits for
			// ContentRendered, so the window is already drawn when LoadServerConnection starts.
			ContentRendered += new EventHandler(this.HandleContentRendered);
			// Busy state follows the connection state: every connection change is routed through
			// ApplyConnectionChange.
			AddConnectionChangedHandler(new ConnectionChangedHandler(this.ApplyConnectionChange));
			// HandleClosing can veto the close by setting e.Cancel, so closing depends on the
			// user's answer in ConfirmClose.
			Closing += new global::System.ComponentModel.CancelEventHandler(this.HandleClosing);
			// Created last, after the markup, the handlers and the title values are all in place,
			// with this window as its argument.
			configuration = new WindowController(this);
		}

		/// <summary>
		/// Example answers: no pending changes gives Yes, and the window closes. A No answer closes
		/// the window without saving. A failed save becomes Cancel, and the window stays open.
		/// Whenever the result is anything but Cancel, RaiseConnectionChanged(false) is called
		/// before the close proceeds.
		/// </summary>
		private void HandleClosing(object sender, CancelEventArgs e)
		{
			if (this.ConfirmClose() != MessageBoxResult.Cancel)
			{
				RaiseConnectionChanged(false);
				return;
			}
			// Setting Cancel is the only thing that keeps the window open. Because of the early
			// return above, RaiseConnectionChanged is not called in this case.
			e.Cancel = true;
		}

		/// <summary>
		/// The flag and this window are packed into a DispatchState, and its Invoke runs on the
		/// window's dispatcher. Dispatcher.Invoke is synchronous, so the caller waits until the UI
		/// thread has applied the state. This also lets a caller on another thread report a change
		/// without touching UI objects itself.
		/// </summary>
		private void ApplyConnectionChange(bool dataConnectionSetup)
		{
			DispatchState state = new DispatchState();
			state.dataConnectionSetup = dataConnectionSetup;
			state.ownerWindow = this;
			Dispatcher.Invoke(new Action(state.Invoke));
		}

		/// <summary>
		/// Has an event-handler signature, so it can be attached to any event. It commits pending
		/// grid edits before refreshing, so the view is not refreshed while a row is still being
		/// edited.
		/// </summary>
		private void RefreshView(object sender, EventArgs e)
		{
			CommitAllEdits();
			// FindResource throws if no resource has this key, and the cast throws if the resource
			// is not a CollectionViewSource.
			CollectionViewSource templateDevicesViewSource = (CollectionViewSource)FindResource(ResourceLookup.bd(-2065902690));
			// The null-conditional operators skip the refresh when the resource value or its View
			// is null, for example before any Source has been assigned.
			templateDevicesViewSource?.View?.Refresh();
		}

		private void HandleContentRendered(object sender, EventArgs e)
		{
			LoadServerConnection();
		}

		/// <summary>
		/// Example results: a null context or no tracked changes returns Yes without a prompt.
		/// Otherwise the user is asked, and Yes followed by a successful save returns Yes, while
		/// Yes followed by a failed save returns Cancel. A No or Cancel answer is returned
		/// unchanged.
		/// </summary>
		public MessageBoxResult ConfirmClose()
		{
			// Pending edits are committed first, so the HasChanges check below runs after them.
			CommitAllEdits();
			// GetDataContext is called twice here, and the cast to DbContext gives access to its
			// ChangeTracker.
			if (GetDataContext() != null && ((DbContext)GetDataContext()).ChangeTracker.HasChanges())
			{
				MessageBoxResult answer = MessageBox.Show(ResourceLookup.bd(-2065902607), ResourceLookup.bd(-2065902842), MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
				if (answer == MessageBoxResult.Yes)
				{
					// When TrySaveChanges returns false, the result becomes Cancel, so
					// HandleClosing keeps the window open and the unsaved data is not lost.
					if (!TrySaveChanges())
					{
						return MessageBoxResult.Cancel;
					}
					return MessageBoxResult.Yes;
				}
				return answer;
			}
			return MessageBoxResult.Yes;
		}

		/// <summary>
		/// Rebuilds the manufacturer filter list behind a CollectionViewSource found by resource
		/// key. The list is cleared when there is no data context and filled with four fixed
		/// entries when there is one.
		/// </summary>
		private void LoadFilters()
		{
			CommitAllEdits();
			// Any exception in this block, such as a missing key or a failed cast, is caught and
			// discarded. In that case the view source keeps whatever Source it had before.
			try
			{
				CollectionViewSource filtersViewSource = (CollectionViewSource)FindResource(ResourceLookup.bd(-2065902827));
				if (GetDataContext() == null)
				{
					// Without a data context, the source is cleared rather than left holding
					// filters from an earlier connection.
					filtersViewSource.Source = null;
				}
				else
				{
					// The four filters get Index values 0 to 3 in this fixed order, and their
					// display names are resolved through ResourceLookup.bd.
					List<ManufacturerFilter> filters = new List<ManufacturerFilter>
					{
						new ManufacturerFilter
						{
							Index = 0,
							FilterName = ResourceLookup.bd(-2065902740)
						},
						new ManufacturerFilter
						{
							Index = 1,
							FilterName = ResourceLookup.bd(-2065902763)
						},
						new ManufacturerFilter
						{
							Index = 2,
							FilterName = ResourceLookup.bd(-2065902923)
						},
						new ManufacturerFilter
						{
							Index = 3,
							FilterName = ResourceLookup.bd(-2065902958)
						}
					};
					// A new list is assigned on each call, so repeated calls replace the previous
					// entries rather than add to them.
					filtersViewSource.Source = filters;
					// The view is refreshed after the new Source is assigned, so the filter
					// entries appear at once.
					filtersViewSource.View.Refresh();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

/*
 * Backs a WPF dialog that edits label-formatting flags for a set of drawing devices and a few
 * project-wide options. On load it copies the current project settings and records their starting
 * values. It then reads the selected devices of one drawing from the working database and sets
 * each checkbox to the state those devices share, leaving the box undecided when they differ. The
 * OK handler writes each decided box back to every device and updates the option rows. It saves
 * the settings copy only when something project-wide differs from the recorded starting values.
 * SelectedDevices and DwgGuid together choose which device rows are read and written.
 */
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Window = System.Windows.Window;

namespace zalrora.UI
{
	/// <summary>
	/// FormatDeviceLabels.xaml 的交互逻辑
	/// </summary>
	public partial class FormatDeviceLabels : UserControl
	{
		/// <summary>Host window</summary>
		public RadWindow? Host { get; set; }

		/// <summary>
		/// Entity handles of the devices to format. A row is used only when its EntityHandle
		/// appears in this list, so a repeated handle has no extra effect.
		/// </summary>
		public List<string>? SelectedDevices { get; set; }
		/// <summary>
		/// Drawing id that limits both database queries to one drawing before the handle filter
		/// runs in memory.
		/// </summary>
		public Guid DwgGuid { get; set; }

		/// <summary>
		/// Set by OK to true when the single-line option or any tracked project setting differs
		/// from its starting value, so the caller can read it after the dialog closes.
		/// </summary>
		public bool GlobalOptionChanged { get; private set; }
		/// <summary>
		/// Single-line option read from the first option row at load. OK compares the box against
		/// it to decide whether the option rows need writing. It is null when no option row exists.
		/// </summary>
		private bool? ShowPropertiesOnSingeLine { get; set; }

		// 备份复选框状态
		private bool OriginalSplitRating { get; set; }

		// 备份复选框状态
		private bool OriginalCreateMultipleDeviceAttributes { get; set; }

		// 备份数组状态
		private string[] OriginalLabelOrderPatterns { get; set; }

		// 备份下拉列表状态
		private AddressRangeDisplayMode OriginalAddressRangeDisplay { get; set; }

		/// <summary>
		/// Sets the brush properties from the dark green palette before the markup is built, then
		/// defers all database reads to the Loaded event.
		/// </summary>
		public FormatDeviceLabels()
		{
			Telerik.Windows.Controls.GreenPalette.LoadPreset(Telerik.Windows.Controls.GreenPalette.ColorVariation.Dark);
			MarkerBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor);
			PrimaryBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.PrimaryColor);
			MainBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MainColor);
			StrongBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.StrongColor);
			AccentLowBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentLowColor);
			AccentHighBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AccentHighColor);
			SelectedBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.SelectedColor);
			AlternativeBrush = new System.Windows.Media.SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
			InitializeComponent();
			this.Loaded += FormatDeviceLabels_Loaded;
		}
		/// <summary>
		/// Dependency properties back the brushes and the settings copy so the markup can bind to
		/// them. Each defaults to null until the constructor or Loaded assigns it.
		/// </summary>
		public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register(ar.ys(-2141146386), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for SelectedBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SelectedBrushProperty = DependencyProperty.Register(ar.ys(-2141146489), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for ProjectSettings.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ProjectSettingsProperty = DependencyProperty.Register(ar.ys(-2141126271), typeof(ProjectSettings), typeof(FormatDeviceLabels), new PropertyMetadata(null));
		public SolidColorBrush AlternativeBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.AlternativeBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.AlternativeBrushProperty, value);
			}
		}

		public SolidColorBrush SelectedBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.SelectedBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.SelectedBrushProperty, value);
			}
		}

		/// <summary>
		/// Working copy of the project settings. Edits made here, including the pattern editor's
		/// result, reach the saved settings only through OK.
		/// </summary>
		public ProjectSettings ProjectSettings
		{
			get
			{
				return (ProjectSettings)this.GetValue(FormatDeviceLabels.ProjectSettingsProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.ProjectSettingsProperty, value);
			}
		}
		/// <summary>
		/// Fills the boxes from the database. A box is undecided where the selected devices
		/// disagree, and boxes phrased as hiding or disabling hold the inverse of the stored flag.
		/// </summary>
		private void FormatDeviceLabels_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// In design mode nothing is loaded and the boxes keep their markup values.
				if (!DesignerProperties.GetIsInDesignMode(this))
				{
					// A deep copy keeps edits away from CurrentProjectSettings until OK saves
					// them, so closing without OK discards them.
					ProjectSettings = SettingsHelper.CurrentProjectSettings.DeepCopy();

					OriginalCreateMultipleDeviceAttributes = ProjectSettings.CreateMultipleDeviceAttributes;
					OriginalSplitRating = ProjectSettings.SplitRatingsAroundAddress;
					// Copies the patterns into a new array so the baseline is separate from the
					// live list. Null becomes an empty array, so OK's sequence comparison treats
					// null and empty alike.
					OriginalLabelOrderPatterns = ProjectSettings.CircuitLabelOrderPatterns?.ToArray() ?? Array.Empty<string>();
					OriginalAddressRangeDisplay = ProjectSettings.AddressRangeDisplay;

					// The combo box item order must match the enum's numeric values, because the
					// index is simply the enum cast to int.
					this.addressRangeDisplay.SelectedIndex = (int)ProjectSettings.AddressRangeDisplay;

					using var db = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
					// Uses the select-level timeout for these reads; OK uses the short timeout for
					// its write.
					jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.Select);

					var query = from a in db.EntitiesTables
								where a.DrawingId == this.DwgGuid
								select a;

					// The drawing's rows are fetched first and then filtered by handle in memory,
					// so the handle list is never part of the database query.
					var res = query.ToList().Where(a => SelectedDevices.Contains(a.EntityHandle));

					List<Option> attributeOptions = db.Options.ToList();

					List<bool> flags = res.Select(a => a.SplitRatingsAroundAddress).ToList();
					// Collapses the flags to true when every device is true, false when every
					// device is false, and null otherwise. For example, [true, false, true] gives
					// null. With no matching devices, All returns true for the empty list, so the
					// result is true.
					bool? splitRatings = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.ShowCircuitAttributes).ToList();
					bool? showCircuit = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.CreateMultipleDeviceAttributes).ToList();
					bool? createMultiple = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.ShowDeviceAttributes).ToList();
					bool? showDevice = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;

					flags = res.Select(a => a.ShowRatingAttributes).ToList();
					bool? showRating = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.ShowAddressAttributes).ToList();
					bool? showAddress = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.ForceShowDeviceAttributes).ToList();
					bool? forceShowDevice = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.OrderedCircuitLabel).ToList();
					bool? orderedLabel = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.ShowRatingsInBlockAttributeForTL).ToList();
					bool? ratingsInBlock = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;
					flags = res.Select(a => a.DisplayLocationInBlock).ToList();
					bool? locationInBlock = flags.All(a => a == true) ? true : flags.All(a => a == false) ? false : null;

					// Only the first option row is read here, while OK writes a changed value to
					// every option row.
					bool? ShowPropertiesOnSingleLine = attributeOptions.FirstOrDefault()?.ShowPropertiesOnSingleLine;
					this.ShowPropertiesOnSingeLine = ShowPropertiesOnSingleLine;
					// The hide and disable boxes show the inverse of the stored flag. A null stays
					// null, so the box stays undecided.
					this.hideDeviceAttributes.IsChecked = showDevice.HasValue ? !showDevice.Value : (bool?)null;
					this.hideRatingAttributes.IsChecked = showRating.HasValue ? !showRating.Value : (bool?)null;
					this.disabledMultipleDeviceAttributes.IsChecked = createMultiple.HasValue ? !createMultiple.Value : (bool?)null;
					// The force-show, ordered-label and ratings-in-block boxes take the stored
					// flag directly, without inversion.
					this.ForceShowDeviceAttributes.IsChecked = forceShowDevice;
					this.hideCircuitAttributes.IsChecked = showCircuit.HasValue ? !showCircuit.Value : (bool?)null;
					this.disabledSplitRating.IsChecked = splitRatings.HasValue ? !splitRatings.Value : (bool?)null;
					this.hideAddressAttributes.IsChecked = showAddress.HasValue ? !showAddress.Value : (bool?)null;
					this.OrderedCircuitLabel.IsChecked = orderedLabel;
					// A ticked box means the location is not in the block, so it holds the inverse
					// of DisplayLocationInBlock.
					this.DisplayLocationUn_Block.IsChecked = locationInBlock.HasValue ? !locationInBlock.Value : (bool?)null;
					this.ShowRatingsInBlockAttributeForTL.IsChecked = ratingsInBlock;
					this.OtherFriendlySettings.IsChecked = ShowPropertiesOnSingleLine;
				}
			}
			catch (Exception ex)
			{
				// Any failure, including a database error, is shown with the full exception text.
				// Boxes already set before the failure keep their values.
				WindowHelper.ShowMessageBox(ex.ToString(), nameof(FormatDeviceLabels), MessageBoxButton.OK, MessageBoxImage.Error);
			}


		}

		// Using a DependencyProperty as the backing store for AccentHighBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(ar.ys(-2141146437), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for AccentLowBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(ar.ys(-2141146451), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for MarkerBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(ar.ys(-2141146560), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for MainBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(ar.ys(-2141146506), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for PrimaryBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(ar.ys(-2141146522), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));

		// Using a DependencyProperty as the backing store for StrongBrush.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register(ar.ys(-2141146597), typeof(SolidColorBrush), typeof(FormatDeviceLabels), new PropertyMetadata(null));
		public SolidColorBrush AccentHighBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.AccentHighBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.AccentHighBrushProperty, value);
			}
		}

		public SolidColorBrush AccentLowBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.AccentLowBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.AccentLowBrushProperty, value);
			}
		}

		public SolidColorBrush MarkerBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.MarkerBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.MarkerBrushProperty, value);
			}
		}

		public SolidColorBrush MainBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.MainBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.MainBrushProperty, value);
			}
		}

		public SolidColorBrush PrimaryBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.PrimaryBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.PrimaryBrushProperty, value);
			}
		}

		public SolidColorBrush StrongBrush
		{
			get
			{
				return (SolidColorBrush)this.GetValue(FormatDeviceLabels.StrongBrushProperty);
			}
			set
			{
				this.SetValue(FormatDeviceLabels.StrongBrushProperty, value);
			}
		}
		private void RadButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Writes the ticked flags back to the selected devices (an undecided box leaves each
		/// device as it was, a "hide", "do not" or "outside block" box stores the opposite flag),
		/// then saves the project-wide options and closes the dialog as accepted.
		/// </summary>
		private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// When no settings copy exists, as in design mode, nothing is written, but the
				// host's DialogResult is still set below.
				if (ProjectSettings != null)
				{
					using var db = new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
					jalnenex.Data.DatabaseTimeoutConfig.SetContextTimeout(db, jalnenex.Data.TimeoutType.Short);

					// Reads the devices again in this context instead of reusing the rows from
					// load, so the edits tracked here are what SaveChanges writes. A null handle
					// list selects no devices.
					var devices = db.EntitiesTables.Where(a => a.DrawingId == this.DwgGuid).ToList()
						.Where(a => SelectedDevices != null && SelectedDevices.Contains(a.EntityHandle)).ToList();
					foreach (var device in devices)
					{
						// An undecided box leaves its field untouched, so devices that differed at
						// load keep their own values.
						if (disabledSplitRating.IsChecked.HasValue) device.SplitRatingsAroundAddress = !disabledSplitRating.IsChecked.Value;
						if (hideCircuitAttributes.IsChecked.HasValue) device.ShowCircuitAttributes = !hideCircuitAttributes.IsChecked.Value;
						if (disabledMultipleDeviceAttributes.IsChecked.HasValue) device.CreateMultipleDeviceAttributes = !disabledMultipleDeviceAttributes.IsChecked.Value;
						if (hideDeviceAttributes.IsChecked.HasValue) device.ShowDeviceAttributes = !hideDeviceAttributes.IsChecked.Value;
						if (hideRatingAttributes.IsChecked.HasValue) device.ShowRatingAttributes = !hideRatingAttributes.IsChecked.Value;
						if (hideAddressAttributes.IsChecked.HasValue) device.ShowAddressAttributes = !hideAddressAttributes.IsChecked.Value;
						if (ForceShowDeviceAttributes.IsChecked.HasValue) device.ForceShowDeviceAttributes = ForceShowDeviceAttributes.IsChecked.Value;
						if (OrderedCircuitLabel.IsChecked.HasValue) device.OrderedCircuitLabel = OrderedCircuitLabel.IsChecked.Value;
						if (ShowRatingsInBlockAttributeForTL.IsChecked.HasValue) device.ShowRatingsInBlockAttributeForTL = ShowRatingsInBlockAttributeForTL.IsChecked.Value;
						if (DisplayLocationUn_Block.IsChecked.HasValue) device.DisplayLocationInBlock = !DisplayLocationUn_Block.IsChecked.Value;
					}

					// Counts as changed only when the box is decided and differs from the loaded
					// value. For example, a loaded null with a ticked box is a change, so every
					// option row is set to true.
					bool singleLineChanged = OtherFriendlySettings.IsChecked.HasValue && OtherFriendlySettings.IsChecked != ShowPropertiesOnSingeLine;
					if (singleLineChanged)
					{
						foreach (var option in db.Options.ToList())
							option.ShowPropertiesOnSingleLine = OtherFriendlySettings.IsChecked;
					}
					// One SaveChanges call commits the device edits and the option edits together.
					db.SaveChanges();

					// An index of -1 means nothing is selected, which keeps the existing mode
					// instead of casting an invalid value to the enum.
					if (addressRangeDisplay.SelectedIndex >= 0)
						ProjectSettings.AddressRangeDisplay = (AddressRangeDisplayMode)addressRangeDisplay.SelectedIndex;

					// Compares the settings copy against the baselines recorded at load. Patterns
					// are compared element by element in order, with null treated as empty, so
					// confirming the editor without edits counts as no change.
					GlobalOptionChanged = singleLineChanged
						|| ProjectSettings.SplitRatingsAroundAddress != OriginalSplitRating
						|| ProjectSettings.CreateMultipleDeviceAttributes != OriginalCreateMultipleDeviceAttributes
						|| ProjectSettings.AddressRangeDisplay != OriginalAddressRangeDisplay
						|| !(ProjectSettings.CircuitLabelOrderPatterns ?? Array.Empty<string>()).SequenceEqual(OriginalLabelOrderPatterns ?? Array.Empty<string>());
					// Project settings are saved only when a global option changed; the device
					// flags were already saved above in either case.
					if (GlobalOptionChanged)
						SettingsHelper.SaveProjectSettings(ProjectSettings);
				}
				// Marks the host dialog as accepted. This is reached whether or not a settings
				// copy existed.
				if (Host != null)
					Host.DialogResult = true;
			}
			catch (Exception ex)
			{
				// An error skips the DialogResult assignment, so the host is not marked as
				// accepted.
				WindowHelper.ShowMessageBox(ex.ToString(), ar.ys(-2141126213), MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Opens the pattern editor modally over this control's window, seeded with the current
		/// patterns. It replaces the patterns in the settings copy only when the editor returns
		/// accepted, and that change reaches the saved settings only through OK.
		/// </summary>
		private void SetCircuitLabelPatterns(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				CircuitLabelOrderEditor editor = new CircuitLabelOrderEditor(ProjectSettings.CircuitLabelOrderPatterns);
				RadWindow hostWindow = new RadWindow
				{
					Content = editor,
					Header = ar.ys(-2141126213),
					Width = 440,
					Height = 440,
					ResizeMode = System.Windows.ResizeMode.CanResize,
					WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
					Owner = Window.GetWindow(this)
				};
				// The editor receives its host window here, and the DialogResult read below comes
				// from that window.
				editor.Host = hostWindow;
				// 显示为模态对话框
				hostWindow.ShowDialog();

				// 读取用户是否确认
				if (hostWindow.DialogResult == true)
				{
					// ToArray stores a new array, so the settings copy does not share the editor's
					// collection.
					ProjectSettings.CircuitLabelOrderPatterns = editor.Patterns.ToArray();
				}
			}
			catch (Exception ex)
			{
				WindowHelper.ShowMessageBox(ex.ToString(), ar.ys(-2141126213), MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
	}
}

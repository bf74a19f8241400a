/*
 * A WPF user control around a Telerik property grid named AutoGrade. The constructor loads the
 * light Green palette, turns its colors into brush dependency properties for the XAML to bind, and
 * configures the grid for grouped display. It subscribes to two static application events and to
 * its own Loaded event, and every path ends in Refresh, which reloads the grid, expands its groups
 * and clears HasChanges. The last constructed grid is kept in a static Instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace zalrora.UI
{
	public partial class PropertiesGrid : UserControl
	{
		/// <summary>
		/// The seven brush properties default to null and get their values only in the constructor.
		/// </summary>
		public static readonly DependencyProperty AlternativeBrushProperty = DependencyProperty.Register(
			nameof(AlternativeBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty AccentHighBrushProperty = DependencyProperty.Register(
			nameof(AccentHighBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty AccentLowBrushProperty = DependencyProperty.Register(
			nameof(AccentLowBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register(
			nameof(MarkerBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty MainBrushProperty = DependencyProperty.Register(
			nameof(MainBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty PrimaryBrushProperty = DependencyProperty.Register(
			nameof(PrimaryBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		public static readonly DependencyProperty StrongBrushProperty = DependencyProperty.Register(
			nameof(StrongBrush), typeof(SolidColorBrush), typeof(PropertiesGrid), new PropertyMetadata(default(SolidColorBrush)));
		/// <summary>
		/// The selection the grid is bound to; a control update request resets it to a new empty
		/// instance.
		/// </summary>
		public static readonly DependencyProperty EntityPropertySelectionProperty = DependencyProperty.Register(
			nameof(EntityPropertySelection), typeof(EntityPropertySelection), typeof(PropertiesGrid), new PropertyMetadata(default(EntityPropertySelection)));
		/// <summary>
		/// Every Refresh clears this flag; nothing in this class sets it to true.
		/// </summary>
		public static readonly DependencyProperty HasChangesProperty = DependencyProperty.Register(
			nameof(HasChanges), typeof(bool), typeof(PropertiesGrid), new PropertyMetadata(default(bool)));

		/// <summary>
		/// Overwritten by each constructor call, so it refers to the most recently created grid.
		/// </summary>
		public static PropertiesGrid Instance { get; set; }

		public PropertiesGrid()
		{
			InitializeComponent();
			// The preset must be loaded before the brushes are built, because each brush copies a
			// palette color once and later palette changes do not reach it.
			GreenPalette.LoadPreset(GreenPalette.ColorVariation.Light);
			MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
			PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
			MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
			StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
			AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
			AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
			AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
			InitializeComponent();
			// The update event carries no name, so the handler always gets null and therefore
			// resets the selection before refreshing.
			Events.EventsHelper.ControlUpdateRequiredEvent += () => EventsHelper_ControlUpdateRequiredEvent(null);
			Events.EventsHelper.ProjectStatusChangeEvent += _ => EventsHelper_ProjectStatusChangeEvent();
			// Loaded can fire again when the control re-enters the visual tree, and each time it
			// triggers a full Refresh.
			Loaded += EventsHelper_ProjectStatusChangeEvent;
			// Groups open automatically and labels size to their content, with the description
			// panel shown under the grid.
			AutoGrade.AutoExpandGroups = true;
			AutoGrade.LabelColumnWidth = GridLength.Auto;
			AutoGrade.DescriptionPanelVisibility = Visibility.Visible;
			AutoGrade.IsGrouped = true;
			Instance = this;
		}

		private void EventsHelper_ProjectStatusChangeEvent(object o, RoutedEventArgs routedEventArgs)
		{
			// Unlike the two static-event handlers, this one has no try/catch, so an exception
			// from Refresh reaches the Loaded event.
			this.Refresh();
		}

		public void Refresh()
		{
			// Groups are expanded after the reload so that the groups produced by the reload are
			// opened.
			AutoGrade.ReloadData();
			AutoGrade.ExpandAllGroups();
			HasChanges = false;
		}

		private void EventsHelper_ControlUpdateRequiredEvent(string name)
		{
			// Any exception is swallowed so it never propagates back to whatever raised the static
			// event.
			try
			{
				if (name == null)
					this.EntityPropertySelection = new EntityPropertySelection();
				this.Refresh();
			}
			catch (Exception)
			{
			}
		}

		private void EventsHelper_ProjectStatusChangeEvent()
		{
			try
			{
				this.Refresh();
			}
			catch (Exception)
			{
			}
		}

		public SolidColorBrush AlternativeBrush
		{
			get => (SolidColorBrush) GetValue(AlternativeBrushProperty);
			set => SetValue(AlternativeBrushProperty, value);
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

		public EntityPropertySelection EntityPropertySelection
		{
			get => (EntityPropertySelection) GetValue(EntityPropertySelectionProperty);
			set => SetValue(EntityPropertySelectionProperty, value);
		}

		public bool HasChanges
		{
			get => (bool)GetValue(HasChangesProperty);
			set => SetValue(HasChangesProperty, value);
		}

		private void ButtonReload_OnClick(object sender, RoutedEventArgs e)
		{
			// The button does not call Refresh itself; it raises the shared refresh event with
			// false, and this control subscribes only to the update-required and project-status
			// events.
			Events.EventsHelper.OnRefreshPropertyGridEvent(false);
		}
	}
}

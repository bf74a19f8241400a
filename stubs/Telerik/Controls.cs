// Stand-in for Telerik UI for WPF: the controls, each on the WPF control that does the same work.
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs()
        {
        }

        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadListBox : ListBox
    {
    }

    public class RadTabControl : TabControl
    {
    }

    public class RadTabItem : TabItem
    {
    }

    public class GroupBox : System.Windows.Controls.GroupBox
    {
    }

    public class RadWatermarkTextBox : TextBox
    {
        /// <summary>
        /// The watermark is stored but never drawn in this stub, whereas Telerik shows it while the
        /// box is empty.
        /// </summary>
        public object WatermarkContent { get; set; }
    }

    public enum AutoCompleteSelectionMode
    {
        Single,
        Multiple
    }

    /// <summary>An editable combo box: the typed text is the search text, and the chosen items are kept in SelectedItems.</summary>
    public class RadAutoCompleteBox : ComboBox
    {
        public RadAutoCompleteBox()
        {
            IsEditable = true;
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => SearchTextChanged?.Invoke(this, EventArgs.Empty)));
        }

        /// <summary>
        /// SelectionMode and TextSearchPath are stored but never read in this stub; in Telerik they
        /// choose between one and many chosen items and name the property the search text is
        /// matched against.
        /// </summary>
        public AutoCompleteSelectionMode SelectionMode { get; set; }

        public string TextSearchPath { get; set; }

        /// <summary>
        /// As on RadWatermarkTextBox, this watermark is never drawn in this stub.
        /// </summary>
        public object WatermarkContent { get; set; }

        /// <summary>
        /// Nothing in this stub fills SelectedItems when the user picks an item, unlike Telerik,
        /// where it holds the chosen items.
        /// </summary>
        public IEnumerable SelectedItems { get; set; }

        public string SearchText
        {
            get => Text;
            set => Text = value;
        }

        public event EventHandler SearchTextChanged;
    }

    public enum ValueFormat
    {
        Numeric,
        Currency,
        Percentage
    }

    /// <summary>A text box that holds a number: Value follows the text, rounded to NumberDecimalDigits and kept at or above Minimum.</summary>
    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadNumericUpDown)d).ShowValue()));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum { get; set; } = double.MinValue;

        public double Maximum { get; set; } = double.MaxValue;

        public int NumberDecimalDigits { get; set; } = 2;

        public bool IsEditable
        {
            get => !IsReadOnly;
            set => IsReadOnly = !value;
        }

        /// <summary>
        /// ShowButtons and ValueFormat are stored but never used here: this stub draws no up and
        /// down buttons and always formats with a plain fixed-point pattern, while Telerik shows
        /// spin buttons and formats Currency and Percentage values with their symbols.
        /// </summary>
        public bool ShowButtons { get; set; }

        public ValueFormat ValueFormat { get; set; }

        private void ShowValue()
        {
            string text = Value?.ToString("F" + NumberDecimalDigits, CultureInfo.CurrentCulture) ?? string.Empty;
            if (Text != text)
            {
                Text = text;
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (string.IsNullOrWhiteSpace(Text))
            {
                Value = null;
            }
            else if (double.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentCulture, out double value))
            {
                Value = Math.Round(Math.Min(Maximum, Math.Max(Minimum, value)), NumberDecimalDigits);
            }
            ShowValue();
        }
    }

    /// <summary>Holds content that is disabled and shows a wait cursor while IsBusy is true.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false, (d, e) =>
            {
                var indicator = (RadBusyIndicator)d;
                bool busy = (bool)e.NewValue;
                indicator.Cursor = busy ? Cursors.Wait : null;
                indicator.IsHitTestVisible = !busy;
            }));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        /// <summary>
        /// BusyContent and AnimationStyle are never shown in this stub, which only swaps the cursor
        /// and blocks input, whereas Telerik lays a busy overlay showing BusyContent over the
        /// content.
        /// </summary>
        public object BusyContent { get; set; }

        public string AnimationStyle { get; set; }
    }

    /// <summary>Converts true to Visible and false to Collapsed.</summary>
    public class VisibilityBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility visibility && visibility == Visibility.Visible;
    }

    /// <summary>A tree view whose nodes are RadTreeViewItems; it raises ItemDoubleClick, Selected, SelectionChanged and, when IsLoadOnDemandEnabled, LoadOnDemand as a node expands.</summary>
    public class RadTreeView : TreeView
    {
        public static readonly RoutedEvent ItemDoubleClickEvent = EventManager.RegisterRoutedEvent("ItemDoubleClick", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));

        public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent("LoadOnDemand", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));

        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        public RadTreeView()
        {
            AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is RadTreeViewItem item && item.IsLoadOnDemandEnabled)
                {
                    RaiseEvent(new RadRoutedEventArgs(LoadOnDemandEvent, item));
                }
            }));
            AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler((_, e) => RaiseEvent(new RadRoutedEventArgs(SelectedEvent, e.OriginalSource))));
        }

        public bool IsLoadOnDemandEnabled { get; set; }

        public void ExpandAll() => SetExpanded(this, true);

        public void CollapseAll() => SetExpanded(this, false);

        private static void SetExpanded(ItemsControl parent, bool expanded)
        {
            foreach (object item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    container.IsExpanded = expanded;
                    container.UpdateLayout();
                    SetExpanded(container, expanded);
                }
            }
        }

        public event EventHandler<RadRoutedEventArgs> ItemDoubleClick
        {
            add => AddHandler(ItemDoubleClickEvent, value);
            remove => RemoveHandler(ItemDoubleClickEvent, value);
        }

        public event EventHandler<RadRoutedEventArgs> LoadOnDemand
        {
            add => AddHandler(LoadOnDemandEvent, value);
            remove => RemoveHandler(LoadOnDemandEvent, value);
        }

        public event EventHandler<RadRoutedEventArgs> Selected
        {
            add => AddHandler(SelectedEvent, value);
            remove => RemoveHandler(SelectedEvent, value);
        }

        public event SelectionChangedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem { IsLoadOnDemandEnabled = IsLoadOnDemandEnabled };

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent,
                e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue },
                e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue }));
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var element = e.OriginalSource as DependencyObject;
            while (element != null && element is not RadTreeViewItem)
            {
                element = element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            var item = element as RadTreeViewItem;
            if (item != null)
            {
                RaiseEvent(new RadRoutedEventArgs(ItemDoubleClickEvent, item));
            }
        }
    }

    /// <summary>A tree node; while IsLoadOnDemandEnabled it shows its expander before it has children, so expanding it can load them.</summary>
    public class RadTreeViewItem : TreeViewItem
    {
        private bool isLoadOnDemandEnabled;

        public bool IsLoadOnDemandEnabled
        {
            get => isLoadOnDemandEnabled;
            set
            {
                isLoadOnDemandEnabled = value;
                ShowExpander();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ShowExpander();
        }

        /// <summary>The template hides the expander ("Expander") of a node without children; a local value overrides that.</summary>
        private void ShowExpander()
        {
            if (GetTemplateChild("Expander") is UIElement expander)
            {
                if (isLoadOnDemandEnabled)
                {
                    expander.Visibility = Visibility.Visible;
                }
                else
                {
                    expander.ClearValue(VisibilityProperty);
                }
            }
        }

        /// <summary>The node that holds this one, or null for a top-level node.</summary>
        public RadTreeViewItem ParentItem => ItemsControl.ItemsControlFromItemContainer(this) as RadTreeViewItem;

        /// <summary>The data item this node shows.</summary>
        public object Item => ItemsControl.ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this);

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem { IsLoadOnDemandEnabled = IsLoadOnDemandEnabled };

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;
    }
}

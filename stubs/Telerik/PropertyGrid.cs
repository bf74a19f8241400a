// Stand-in for Telerik UI for WPF: the property grid, a content control that shows the object it is given.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadPropertyGrid : ContentControl
    {
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
            nameof(Item), typeof(object), typeof(RadPropertyGrid), new PropertyMetadata(null, (d, e) => ((RadPropertyGrid)d).Content = e.NewValue));

        public object Item
        {
            get => GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public bool AutoExpandGroups { get; set; }

        public GridLength LabelColumnWidth { get; set; }

        public Visibility DescriptionPanelVisibility { get; set; }

        public bool IsGrouped { get; set; }

        /// <summary>Shows the item again, so changed values are read anew.</summary>
        public void ReloadData()
        {
            Content = null;
            Content = Item;
        }

        public void ExpandAllGroups()
        {
        }
    }
}

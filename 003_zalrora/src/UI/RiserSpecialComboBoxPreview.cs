/*
 * Attaches image previews of a tree layout setting's choices to a WPF element through the
 * RiserPreview.For attached property, whose value names a public property of TreeLayoutSettings.
 * When the property is set, OnChanged lists that setting's choices by reflection and keeps those
 * with a matching PNG among the assembly's compiled resources. ComboBox elements then get an item
 * template with a picture per item, and the element gets a tooltip of preview cards. The resource
 * map is built once and cached in a static field, while the tooltip content is rebuilt each time
 * it opens, reading the current value from the nearest RiserOptions ancestor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using zalrora.Settings;

namespace zalrora.UI
{
    /// <summary>
    /// Shows image previews for the choices of a tree layout setting, both as a
    /// tooltip and as pictures inside the combo box items.
    /// </summary>
    public static class RiserPreview
    {
        /// <summary>
        /// Lookup from a preview name, with the assets folder and .png extension removed, to its
        /// full resource key; it stays null until Resources() first runs, after which the same
        /// dictionary is reused even if empty.
        /// </summary>
        private static Dictionary<string, string> _previewResources;

        /// <summary>
        /// Attached string property; OnChanged runs each time it receives a new value, including
        /// the first assignment from XAML.
        /// </summary>
        public static readonly DependencyProperty ForProperty =
            DependencyProperty.RegisterAttached("For", typeof(string), typeof(RiserPreview),
                new PropertyMetadata(null, OnChanged));

        public static string GetFor(DependencyObject element) => (string)element.GetValue(ForProperty);
        public static void SetFor(DependencyObject element, string value) => element.SetValue(ForProperty, value);

        private static Dictionary<string, string> Resources()
        {
            if (_previewResources != null) return _previewResources;
            // Case-insensitive, so setting and choice names match the resource keys whatever their
            // letter case.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Assembly assembly = typeof(RiserPreview).Assembly;
                // The .g.resources stream holds the files compiled into the assembly as WPF
                // resources; when the stream is absent the map stays empty.
                using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources");
                if (stream != null)
                    using (var reader = new ResourceReader(stream))
                        foreach (System.Collections.DictionaryEntry row in reader)
                        {
                            string key = (string)row.Key;
                            if (!key.StartsWith("riser_preview_assets/", StringComparison.OrdinalIgnoreCase) ||
                                !key.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                            // Strips the 21-character 'riser_preview_assets/' prefix and the
                            // 4-character '.png' suffix, so 'riser_preview_assets/name.png'
                            // becomes 'name'.
                            map[key.Substring(21, key.Length - 21 - 4)] = key;
                        }
            }
            catch
            {
            }
            // A failure while reading keeps whatever entries were added so far, and the result is
            // cached either way, so a failed read is not retried.
            return _previewResources = map;
        }

        /// <summary>
        /// Lists the values a setting can take, looked up by property name on TreeLayoutSettings. A
        /// bool gives True/Yes and False/No, and an enum gives its member names with a null label.
        /// An unknown or other-typed property gives an empty list.
        /// </summary>
        internal static List<(string Value, string Label)> Choices(string key)
        {
            Type type = typeof(TreeLayoutSettings).GetProperty(key,
                BindingFlags.Instance | BindingFlags.Public)?.PropertyType;
            // Unwraps nullable types, so bool? and nullable enums are handled like their
            // underlying type.
            type = type == null ? null : Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(bool))
                return new List<(string, string)> { ("True", "Yes"), ("False", "No") };
            if (type == null || !type.IsEnum)
                return new List<(string, string)>();

            return Enum.GetNames(type)
                .Select(value => (value, (string)null))
                .ToList();
        }

        private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the property or giving a blank key does nothing; only a FrameworkElement
            // can carry the tooltip and template.
            if (sender is not FrameworkElement element ||
                e.NewValue is not string key || string.IsNullOrWhiteSpace(key)) return;

            var choices = Choices(key).Where(c => Resources().ContainsKey(key + "\u001f" + c.Value)).ToList();
            if (choices.Count == 0) return;

            if (element is ComboBox combo)
            {
                EnsureImageItems(combo, key);
                // A combo with no tooltip of its own, inside a parent marked with the same key,
                // returns here, so the preview tooltip is added only to the parent and not twice.
                if (combo.ToolTip == null && combo.Parent is FrameworkElement parent && GetFor(parent) == key) return;
            }

            // An existing string tooltip is kept and shown as text under the cards.
            string oldTip = element.ToolTip as string;
            ToolTip tip = new() { MaxWidth = 1000 };
            // The content is rebuilt on every open, so the '(current)' marker follows the
            // setting's value at that moment.
            tip.Opened += (_, _) => tip.Content = PreviewCards(element, key, choices, oldTip);
            element.ToolTip = tip;
            // Two minutes (120000 ms), which leaves time to compare the large preview cards.
            ToolTipService.SetShowDuration(element, 120000);
        }

        private static ImageSource ImageFor(string key, string value)
        {
            // Returns null when there is no value or no matching resource, which leaves the Image
            // empty.
            if (value == null || !Resources().TryGetValue(key + "\u001f" + value, out string resourceKey)) return null;
            // Pack URI into this assembly's component resources, built from the full key found in
            // the map.
            return new BitmapImage(new Uri("pack://application:,,,/" +
                typeof(RiserPreview).Assembly.GetName().Name +
                ";component/" + resourceKey, UriKind.Absolute));
        }

        private static void EnsureImageItems(ComboBox combo, string key)
        {
            // A combo that already defines how its items look is left alone; this check also keeps
            // the template from being built twice.
            if (combo.ItemTemplate != null || !string.IsNullOrEmpty(combo.DisplayMemberPath)) return;

            FrameworkElementFactory stack = new(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory border = new(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 8, 2));
            // When a row's border loads while it is under the mouse, or while its row is
            // highlighted or selected, the owning ComboBox's SelectedItem is set to that row's
            // Content; BeginInvoke queues the assignment so it runs after the Loaded handling
            // returns.
            border.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Border item || item.DataContext is not ComboBoxItem row) return;
                if (!item.IsMouseOver && !row.IsHighlighted && !row.IsSelected) return;
                item.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ((ComboBox)ItemsControl.ItemsControlFromItemContainer(row)).SelectedItem = row.Content;
                }));
            }));

            FrameworkElementFactory image = new(typeof(System.Windows.Controls.Image));
            // A binding without a path passes the item itself, which the converter turns into the
            // preview image through its string form.
            image.SetBinding(System.Windows.Controls.Image.SourceProperty,
                new Binding { Converter = new ComboImageConverter(key) });
            image.SetValue(FrameworkElement.WidthProperty, 132d);
            image.SetValue(FrameworkElement.HeightProperty, 94d);
            image.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
            image.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            border.AppendChild(image);
            stack.AppendChild(border);

            FrameworkElementFactory text = new(typeof(TextBlock));
            // The label shows the item itself as text, beside the 132 by 94 picture.
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(text);
            combo.ItemTemplate = new DataTemplate { VisualTree = stack };
        }

        private static object PreviewCards(FrameworkElement owner, string key,
            List<(string Value, string Label)> choices, string toolTip)
        {
            // Convert.ToString of null gives an empty string, so when no settings are found no
            // card is marked current.
            string current = Convert.ToString(Value(owner, key));
            WrapPanel cards = new()
            {
                Orientation = Orientation.Horizontal,
                MaxWidth = 980
            };

            foreach ((string value, string label) in choices)
            {
                // For example, a bool setting whose value is True matches the 'True' choice and
                // shows 'Yes (current)' inside a border 2 wide. Enum choices have null labels, so
                // their text is empty or just ' (current)'.
                bool selected = string.Equals(value, current, StringComparison.OrdinalIgnoreCase);
                System.Windows.Controls.Image image = new()
                {
                    Source = ImageFor(key, value),
                    Stretch = Stretch.Uniform,
                    MaxWidth = 300,
                    MaxHeight = 215
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

                StackPanel card = new() { Margin = new Thickness(4) };
                card.Children.Add(new Border
                {
                    BorderBrush = selected ? SystemColors.HighlightBrush : Brushes.LightGray,
                    BorderThickness = new Thickness(selected ? 2 : 1),
                    Background = Brushes.White,
                    Padding = new Thickness(3),
                    Child = image
                });
                card.Children.Add(new TextBlock
                {
                    Text = selected ? label + " (current)" : label,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                cards.Children.Add(card);
            }

            StackPanel panel = new();
            panel.Children.Add(cards);
            if (!string.IsNullOrWhiteSpace(toolTip))
                panel.Children.Add(new TextBlock
                {
                    Text = toolTip,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 960,
                    Margin = new Thickness(4, 6, 4, 2)
                });
            return panel;
        }

        private static object Value(FrameworkElement owner, string key)
        {
            // Walks up the logical tree, falling back to the visual tree where there is no logical
            // parent, and reads the setting only from the first RiserOptions it meets; if none is
            // found the result is null.
            for (DependencyObject p = owner; p != null; p = LogicalTreeHelper.GetParent(p) ?? VisualTreeHelper.GetParent(p))
            {
                if (p is not RiserOptions o) continue;
                TreeLayoutSettings settings = o.ProjectSettings?.TreeLayoutSettings;
                return settings == null ? null : typeof(TreeLayoutSettings).GetProperty(key)?.GetValue(settings);
            }
            return null;
        }

        /// <summary>
        /// One-way converter from a combo item to its preview image for the setting key given at
        /// construction; edits never flow back.
        /// </summary>
        private sealed class ComboImageConverter : IValueConverter
        {
            private readonly string _key;

            public ComboImageConverter(string key)
            {
                _key = key;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ImageFor(_key, value?.ToString());
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }
}

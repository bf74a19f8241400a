using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using zalrora.Helpers;

namespace zalrora.UI
{
    /// <summary>
    /// Modal picker dialog for choosing an AutoCAD ACI color.
    /// </summary>
    public partial class AutoCadColorPicker : Window
    {
        /// <summary>
        /// Selected AutoCAD color index. Defaults to 256. Updated by swatch clicks.
        /// </summary>
        public int SelectedColorIndex { get; private set; }

        /// <summary>
        /// Construct the picker with an optional initial color index.
        /// </summary>
        public AutoCadColorPicker(int initialColorIndex = 256)
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            // Set before PopulateColors and RefreshPreview so the preview shows the initial index
            // as soon as the window opens.
            SelectedColorIndex = initialColorIndex;
            PopulateColors();
            RefreshPreview();
        }

        /// <summary>
        /// Populate the palette with the AutoCAD color swatches.
        /// Indices 0 and 256 are skipped.
        /// </summary>
        private void PopulateColors()
        {
            var items = new ObservableCollection<ColorItem>();
            var all = AutoCadColorHelper.GetAllColors();
            // Indices 0 and 256 are skipped, so they get no swatch, but they can still be the
            // initial value or the fallback value.
            foreach (var (index, color, name) in all)
            {
                // Skip non-pickable indices 0 and 256.
                if (index == 0 || index == 256) continue;

                items.Add(new ColorItem
                {
                    Index = index,
                    Color = color,
                    Name = name
                });
            }

            ColorPalette.ItemsSource = items;
        }

        /// <summary>
        /// Click handler for swatch buttons. Reads the tag (int or string parse fallback),
        /// updates SelectedColorIndex, and refreshes the preview text + swatch.
        /// </summary>
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // If the tag is neither an int nor a numeric string, the selection falls back to
                // 256.
                int newIndex = 256;

                object tagValue = button.Tag;
                // The tag can arrive as a boxed int or as text, depending on how the markup binds
                // it, so both forms are accepted.
                if (tagValue is int directIndex)
                {
                    newIndex = directIndex;
                }
                else if (tagValue is string tagString && int.TryParse(tagString, out int parsedIndex))
                {
                    newIndex = parsedIndex;
                }

                SelectedColorIndex = newIndex;
                RefreshPreview();
            }
        }

        /// <summary>
        /// Update the preview rectangle fill, the "Selected Color: ..." name text,
        /// and the text-on-preview foreground (black on light, white on dark via
        /// perceived brightness, BT.601 luma formula).
        /// </summary>
        private void RefreshPreview()
        {
            var color = AutoCadColorHelper.GetColor(SelectedColorIndex);
            string colorName = AutoCadColorHelper.GetColorName(SelectedColorIndex);

            SelectedColorPreview.Fill = new SolidColorBrush(color);
            SelectedColorText.Text = "Selected Color: " + colorName;

            // Perceived-brightness luma (BT.601) -> black text on light swatches,
            // white text on dark swatches.
            double brightness = (color.R * 0.299) + (color.G * 0.587) + (color.B * 0.114);
            // A brightness of exactly 128 still counts as dark and gets white text.
            SelectedColorText.Foreground = brightness > 128
                ? System.Windows.Media.Brushes.Black
                : System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// OK button handler. Sets DialogResult = true so ShowDialog() returns true.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel button handler. Sets DialogResult = false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Item view model for the palette swatches.
        /// </summary>
        public class ColorItem
        {
            public int Index { get; set; }
            public Color Color { get; set; }
            public string Name { get; set; }
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            WindowHelper.DisableMinimize(this);
        }
    }
}

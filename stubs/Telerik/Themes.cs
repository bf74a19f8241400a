// Stand-in for Telerik UI for WPF: themes and the Green palette. A theme here is a name; the
// palette holds the colours the windows build their brushes from.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    [TypeConverter(typeof(ThemeConverter))]
    public class Theme
    {
        public Theme(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class GreenTheme : Theme
    {
        public GreenTheme() : base("Green")
        {
        }
    }

    /// <summary>Turns a theme name written in XAML (e.g. "Fluent") into a Theme.</summary>
    public class ThemeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string name ? (name == "Green" ? new GreenTheme() : new Theme(name)) : base.ConvertFrom(context, culture, value);
    }

    public static class StyleManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(Theme), typeof(StyleManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        // Kept apart from ThemeProperty, so the application's theme is set and read without WPF's
        // property system.
        public static Theme ApplicationTheme { get => Applied.Theme; set => Applied.Theme = value; }

        private static class Applied
        {
            internal static Theme Theme;
        }

        public static Theme GetTheme(DependencyObject element) => (Theme)element.GetValue(ThemeProperty);

        public static void SetTheme(DependencyObject element, Theme value) => element.SetValue(ThemeProperty, value);
    }

    /// <summary>The colours of the Green theme, in a light and a dark variation.</summary>
    public class GreenPalette
    {
        public enum ColorVariation
        {
            Light,
            Dark
        }

        public static GreenPalette Palette { get; } = new GreenPalette();

        public Color MainColor { get; set; }

        public Color StrongColor { get; set; }

        public Color PrimaryColor { get; set; }

        public Color MarkerColor { get; set; }

        public Color AlternativeColor { get; set; }

        public Color AccentLowColor { get; set; }

        public Color AccentHighColor { get; set; }

        public Color SelectedColor { get; set; }

        public static void LoadPreset(ColorVariation variation)
        {
            bool dark = variation == ColorVariation.Dark;
            Palette.MainColor = dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xFF, 0xFF, 0xFF);
            Palette.PrimaryColor = dark ? Color.FromRgb(0x3C, 0x3C, 0x3C) : Color.FromRgb(0xF2, 0xF2, 0xF2);
            Palette.AlternativeColor = dark ? Color.FromRgb(0x33, 0x33, 0x33) : Color.FromRgb(0xF7, 0xF7, 0xF7);
            Palette.StrongColor = dark ? Color.FromRgb(0xD0, 0xD0, 0xD0) : Color.FromRgb(0x40, 0x40, 0x40);
            Palette.MarkerColor = dark ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0x1E, 0x1E, 0x1E);
            Palette.AccentLowColor = dark ? Color.FromRgb(0x2E, 0x7D, 0x32) : Color.FromRgb(0x66, 0xBB, 0x6A);
            Palette.AccentHighColor = dark ? Color.FromRgb(0x43, 0xA0, 0x47) : Color.FromRgb(0x38, 0x8E, 0x3C);
            Palette.SelectedColor = dark ? Color.FromRgb(0x1B, 0x5E, 0x20) : Color.FromRgb(0xC8, 0xE6, 0xC9);
        }
    }
}

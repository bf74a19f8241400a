using System.Windows;
using System.Windows.Media;

namespace zalrora.UI;

/// <summary>The palette's standard colours: brushes from hex codes, and the dark or light window brushes.</summary>
public static class StandardColours
{
    public static SolidColorBrush FromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>Sets the window brushes that the control's XAML reads through the system brush keys.</summary>
    public static void ApplyTo(FrameworkElement element)
    {
        bool dark = zalrora.Settings.ApplicationSettings.CurrentApplicationSettingsInstance?.IsDarkMode ?? false;
        element.Resources[SystemColors.WindowBrushKey] = FromHex(dark ? "#2B2F36" : "#FFFFFF");
        element.Resources[SystemColors.WindowTextBrushKey] = FromHex(dark ? "#E6E6E6" : "#000000");
    }
}

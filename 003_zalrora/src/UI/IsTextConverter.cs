// FILE: jalnenex_ui/UI/IsTextConverter.cs
using System;
using System.Globalization;
using System.Windows.Data;

namespace zalrora.UI;

/// <summary>
///     Returns true when the bound value is a string.
/// </summary>
public sealed class IsTextConverter : IValueConverter
{
    /// <summary>
    /// Shared instance so bindings can reference one converter without creating new copies.
    /// </summary>
    public static readonly IsTextConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is string;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only; the target value is never pushed back to the source.
        return Binding.DoNothing;
    }
}

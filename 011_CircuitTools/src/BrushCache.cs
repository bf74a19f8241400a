/*
 * Holds five static read-only WPF brushes for shared use.
 */
using System.Windows.Media;

internal static class BrushCache
{
    private static readonly Brush Brush1;
    private static readonly Brush Brush2;
    private static readonly Brush Brush3;
    private static readonly Brush Brush4;
    private static readonly Brush Brush5;
}
